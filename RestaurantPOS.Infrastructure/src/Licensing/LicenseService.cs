using System.IO;
using System.Text.Json;
using MelsaRix.Licensing;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace RestaurantPOS.Infrastructure.Licensing;

/// <summary>
/// Decides, once a minute at most, what the licence state is. The whole licence logic lives in
/// <see cref="LicenseEvaluator"/>; this class only gathers the facts: the stored first-run and
/// last-seen dates, the copy of them kept in the restaurant's own database, and the saved key.
/// </summary>
/// <remarks>
/// Reading the database copy is best effort. Errors on this path are caught and ignored, so the
/// worst case is that the copy stays missing and the licence carries on without it.
/// </remarks>
public static class LicenseService
{
    /// <summary>
    /// Compared with LicenseProducts.Of on every key read, so a key issued for another product is
    /// refused even when its signature holds.
    /// </summary>
    private const string RestaurantProduct = "restaurant";
    /// <summary>
    /// Days a key still counts after its ValidUntil date. A key ending on the 1st can still be
    /// saved up to the 11th.
    /// </summary>
    private const int GraceDays = 10;

    /// <summary>
    /// Guards _cached and _cachedAt together, so a status is never paired with the time of a
    /// different evaluation.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);
    private static LicenseStatus? _cached;
    private static DateTime _cachedAt;

    /// <summary>
    /// The same key checks licence keys here and, through VendorPublicKey, the signed update list.
    /// </summary>
    private static byte[] PublicKey => VendorPublicKey;
    /// <summary>
    /// Decoded again on every access, so each caller gets its own array.
    /// </summary>
    internal static byte[] VendorPublicKey => Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE66dlyDHgxB0GG1G7942+UwYf0CZ6o70vRa2P0RVdgXIs+9M1iZfctJ6Tgzq1EYQuugjXbtW4PN8CKo4yWa3rHQ==");

    public static bool Enforced { get; set; }

    /// <summary>
    /// Read access to the copy kept in the restaurant's own database. Returns the two dates, or
    /// (null, null) when they are not available.
    /// </summary>
    public static Func<(DateTime? FirstRunUtc, DateTime? LastSeenUtc)>? DatabaseDates { get; set; }

    /// <summary>
    /// When this is set and not empty, the key file and the state JSON file both live in this
    /// folder instead of LocalAppData and the registry.
    /// </summary>
    private static string? TestFolder =>
        Environment.GetEnvironmentVariable("RESTAURANTPOS_LICENSE_DIR") is { Length: > 0 } value ? value : null;

    /// <summary>Where the licence key is kept. %LocalAppData% survives normal reinstalls.</summary>
    private static string LicenseFile
    {
        get
        {
            var folder = TestFolder
                         ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestaurantPOS");
            // The folder is created on every read, so the write in Activate cannot fail because
            // the folder is missing.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "license.key");
        }
    }

    /// <summary>
    /// The Windows machine GUID, with the computer name as a fallback.
    /// </summary>
    private static string MachineIdentity
    {
        get
        {
            string? guid = null;
            try
            {
                // The 64-bit view is opened explicitly so that a 32-bit process reads the same
                // MachineGuid as a 64-bit one instead of a redirected key.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = key?.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
            {
                // no registry access — fall back to the computer name
            }
            // With the fallback, the machine code depends on whether the registry could be read. A
            // key made for one of the two identities does not match the other.
            return guid ?? Environment.MachineName;
        }
    }

    public static string MachineCode => MelsaRix.Licensing.LicenseKey.RestaurantMachineCode(MachineIdentity);

    /// <summary>The current status. Cached for a minute.</summary>
    public static LicenseStatus GetStatus()
    {
        lock (Gate)
        {
            // Within 60 seconds the same object is returned without touching the files, the
            // registry or the database.
            if (_cached is not null && DateTime.UtcNow - _cachedAt < CacheFor)
                return _cached;

            _cached = Evaluate();
            _cachedAt = DateTime.UtcNow;
            return _cached;
        }
    }

    /// <summary>Drops the cached status, so the next call evaluates it again.</summary>
    public static void Refresh()
    {
        // Clearing _cached is enough. A null cache always forces a new evaluation, whatever
        // _cachedAt holds.
        lock (Gate) { _cached = null; }
    }

    /// <summary>Checks a pasted key and saves it. Returns null on success, or an error text key.</summary>
    public static string? Activate(string keyText)
    {
        // A null result from Read is reported as an invalid key.
        var info = MelsaRix.Licensing.LicenseKey.Read(keyText, PublicKey);
        if (info is null)
            return "License_KeyInvalid";
        if (LicenseProducts.Of(info) != RestaurantProduct)
            return "License_KeyOtherProduct";
        // Case is ignored, so a machine code written in a different case still matches.
        if (!string.Equals(info.MachineCode, MachineCode, StringComparison.OrdinalIgnoreCase))
            return "License_KeyOtherMachine";

        // An already expired key is pointless to save — it would not unlock anything.
        if (info.ValidUntil.AddDays(GraceDays) < DateOnly.FromDateTime(DateTime.Now))
            return "License_KeyExpired";

        // Trimmed so that whitespace picked up while pasting is not stored. Any earlier key file
        // is overwritten.
        File.WriteAllText(LicenseFile, keyText.Trim());
        // Without this, the old status could still be served for up to a minute after activation.
        Refresh();
        return null;
    }

    /// <summary>
    /// For the automatic download: keeps the new key only if it is valid, is for this computer, and
    /// runs longer than the one already kept — so a delayed or repeated download can never turn a
    /// good licence into a worse one.
    /// </summary>
    public static bool ActivateIfNewer(string keyText)
    {
        var info = MelsaRix.Licensing.LicenseKey.Read(keyText, PublicKey);
        if (info is null ||
            LicenseProducts.Of(info) != RestaurantProduct ||
            !string.Equals(info.MachineCode, MachineCode, StringComparison.OrdinalIgnoreCase))
            return false;

        var current = ReadLicenseFile();
        // Only a strictly later ValidUntil replaces the stored key. An equal date returns false
        // and keeps the file. Activate repeats the checks and adds the expiry test, so a longer
        // key that has already expired is still not saved.
        return (current is null || current.ValidUntil < info.ValidUntil) && Activate(keyText) is null;
    }

    private static LicenseInfo? ReadLicenseFile()
    {
        try
        {
            var file = LicenseFile;
            // A missing file means there is no key, not an error.
            if (!File.Exists(file)) return null;
            var text = File.ReadAllText(file);
            var info = MelsaRix.Licensing.LicenseKey.Read(text, PublicKey);
            // A stored key that no longer fits this product or machine code is treated the same as
            // having no key.
            return info is not null
                   && LicenseProducts.Of(info) == RestaurantProduct
                   && string.Equals(info.MachineCode, MachineCode, StringComparison.OrdinalIgnoreCase)
                ? info
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static LicenseStatus Evaluate()
    {
        var state = StateStore.Load();
        var (storedFirstRun, storedLastSeen) = ReadDatabaseDates();

        var evaluation = LicenseEvaluator.Evaluate(new LicenseFacts(
            LocalNow: DateTime.UtcNow,
            FirstRunUtc: state.FirstRunUtc,
            LastSeenUtc: state.LastSeenUtc,
            StoredFirstRunUtc: storedFirstRun,
            StoredLastSeenUtc: storedLastSeen,
            File: ReadLicenseFile()));

        // The state is written back on the first run, and whenever "last seen" has moved on by
        // more than an hour (or had no value before).
        var movedByAtLeast = evaluation.LastSeenUtc is not null &&
                             (state.LastSeenUtc is null ||
                              evaluation.LastSeenUtc > state.LastSeenUtc.Value.AddHours(1));
        // Example: the stored last-seen time is 10:00. An evaluation at 10:45 writes nothing, one
        // at 11:01 writes. This keeps the writes to about one an hour even though GetStatus
        // evaluates every minute.
        if (state.FirstRunUtc is null || movedByAtLeast)
            StateStore.Save(new LicenseStateData(evaluation.FirstRunUtc, evaluation.LastSeenUtc));

        return evaluation.Status;
    }

    /// <summary>Reads the two copies from the restaurant's own database. Best effort — see the class remark.</summary>
    private static (DateTime? FirstRunUtc, DateTime? LastSeenUtc) ReadDatabaseDates()
    {
        try
        {
            // With no DatabaseDates delegate set, both dates are null, the same result as a failed
            // read.
            return DatabaseDates?.Invoke() ?? (null, null);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            return (null, null);
        }
    }

    private record LicenseStateData(DateTime? FirstRunUtc, DateTime? LastSeenUtc);

    private static class StateStore
    {
        /// <summary>
        /// Under HKEY_CURRENT_USER, so each Windows user keeps separate dates, while the machine
        /// code is the same for the whole computer.
        /// </summary>
        private const string RegistryPath = @"Software\MeldevikRestaurant";

        private static string? TestFile => TestFolder is null ? null : Path.Combine(TestFolder, "license-state.json");

        public static LicenseStateData Load()
        {
            try
            {
                // In test mode the registry is never read or written.
                if (TestFile is { } file)
                    return File.Exists(file)
                        ? JsonSerializer.Deserialize<LicenseStateData>(File.ReadAllText(file))!
                        : new(null, null);

                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                // A missing registry key gives null for both dates, the same as a first run.
                return new(Read(key, "FirstRun"), Read(key, "LastSeen"));
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // An unreadable store counts as a first run, and Evaluate then writes it again.
                return new(null, null);
            }
        }

        public static void Save(LicenseStateData data)
        {
            try
            {
                if (TestFile is { } file)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    File.WriteAllText(file, JsonSerializer.Serialize(data));
                    return;
                }

                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                // A null date is skipped, not deleted, so a value stored earlier stays in place.
                if (data.FirstRunUtc is { } firstRun)
                    key.SetValue("FirstRun", firstRun.Ticks, RegistryValueKind.QWord);
                if (data.LastSeenUtc is { } lastSeen)
                    key.SetValue("LastSeen", lastSeen.Ticks, RegistryValueKind.QWord);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // The next start simply re-derives the state from the evidence that did survive.
            }
        }

        private static DateTime? Read(RegistryKey? key, string name) =>
            key?.GetValue(name) is long ticks ? new DateTime(ticks, DateTimeKind.Utc) : null;
    }
}
