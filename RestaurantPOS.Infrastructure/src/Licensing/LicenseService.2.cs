using MelsaRix.Licensing;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace RestaurantPOS.Infrastructure.Licensing;

/// <summary>
/// One verdict on whether the client may run. A signed key bound to this machine unlocks it; otherwise the
/// evaluator judges a trial from the dates kept in the registry (first run, last seen) and the two dates the
/// database supplies.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// Guards the cached verdict and its timestamp together, so one caller never sees a new status
    /// with an old time.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// A verdict is reused for up to 60 seconds, so a date change or a new key file takes up to a
    /// minute to show unless Refresh is called.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);
    private static LicenseStatus? _cached;
    private static DateTime _cachedAt;

    private static byte[] PublicKey => VendorPublicKey;

    internal static byte[] VendorPublicKey =>
        Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE66dlyDHgxB0GG1G7942+UwYf0CZ6o70vRa2P0RVdgXIs+9M1iZfctJ6Tgzq1EYQuugjXbtW4PN8CKo4yWa3rHQ==");

    public static bool Enforced { get; set; }

    /// <summary>Where the two database dates are read from. The service needs the dates, not how they are kept.</summary>
    public static Func<(DateTime? FirstRun, DateTime? LastTestRun)>? DatabaseDates { get; set; }

    /// <summary>
    /// A folder set through the environment, replacing both the key file's folder and the registry.
    /// </summary>
    private static string? TestFolder =>
        Environment.GetEnvironmentVariable("RESTAURANTPOS_LICENSE_DIR") is { Length: > 0 } folder ? folder : null;

    private static string LicenseFile
    {
        get
        {
            // The test folder, when set, also redirects the key file, so tests never touch the
            // real per-user folder.
            var folder = TestFolder
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestaurantPOS");
            // Created on every read, so the first Activate can write without checking that the
            // folder exists.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "license.key");
        }
    }

    /// <summary>
    /// A stable identity for this computer: Windows' MachineGuid, read through the 64-bit registry view.
    /// Where it cannot be read, the computer's name is used instead.
    /// </summary>
    private static string MachineIdentity
    {
        get
        {
            string? machineGuid = null;
            try
            {
                // The 64-bit view is asked for explicitly, so a 32-bit process reads the same
                // MachineGuid as a 64-bit one and the machine code does not change with the build.
                var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machineGuid = crypto?.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException
                                        or IOException
                                        or PlatformNotSupportedException)
            {
            }

            // If the guid cannot be read, the name is used instead, which gives a different
            // machine code; a key issued for one will not match the other.
            return machineGuid ?? Environment.MachineName;
        }
    }

    /// <summary>The restaurant's machine code, derived from the machine identity on every call.</summary>
    public static string MachineCode =>
        LicenseKey.RestaurantMachineCode(MachineIdentity);

    public static LicenseStatus GetStatus()
    {
        lock (Gate)
        {
            // The age is measured in UTC, so a local time-zone or daylight-saving change neither
            // extends nor cuts the cache.
            if (_cached is not null && DateTime.UtcNow - _cachedAt < CacheFor) return _cached;

            _cached = Evaluate();
            _cachedAt = DateTime.UtcNow;
            return _cached;
        }
    }

    public static void Refresh()
    {
        // Clearing the status alone is enough: the next GetStatus sees null and evaluates again,
        // whatever the stored time.
        lock (Gate) _cached = null;
    }

    /// <summary>
    /// Reads a key, verifies it and writes it where the next evaluation will look. The message is a translation
    /// key; null when the key was accepted.
    /// </summary>
    public static string? Activate(string keyText)
    {
        var license = LicenseKey.Read(keyText, PublicKey);
        if (license is null) return "License_KeyInvalid";
        // A key signed for another product is refused even though its signature checks out.
        if (LicenseProducts.Of(license) != "restaurant") return "License_KeyOtherProduct";

        if (!string.Equals(license.MachineCode, MachineCode, StringComparison.OrdinalIgnoreCase)) return "License_KeyOtherMachine";
        // Ten days of slack past ValidUntil, measured against the local date: a key that ended on
        // the 1st is still accepted up to the 11th.
        if (license.ValidUntil.AddDays(10) < DateOnly.FromDateTime(DateTime.Now)) return "License_KeyExpired";

        // Trimmed so stray whitespace from pasting or from an HTTP body is not kept in the file.
        File.WriteAllText(LicenseFile, keyText.Trim());
        // Drops the cached verdict so the new key counts at once, not after up to 60 seconds.
        Refresh();
        return null;
    }

    /// <summary>
    /// Installs a key only when it is valid for this machine and runs longer than the one installed.
    /// True when it was installed.
    /// </summary>
    public static bool ActivateIfNewer(string keyText)
    {
        var incoming = LicenseKey.Read(keyText, PublicKey);
        if (incoming is null || LicenseProducts.Of(incoming) != "restaurant"
            || !string.Equals(incoming.MachineCode, MachineCode, StringComparison.OrdinalIgnoreCase))
            return false;

        var installed = ReadLicenseFile();
        // An equal end date counts as not newer, so fetching the same key again neither rewrites
        // the file nor resets the cache.
        if (installed is not null && installed.ValidUntil >= incoming.ValidUntil) return false;

        // Activate checks again, including expiry, so an expired key that is newer than the
        // installed one is still refused.
        return Activate(keyText) is null;
    }

    private static LicenseInfo? ReadLicenseFile()
    {
        try
        {
            var file = LicenseFile;
            if (!File.Exists(file)) return null;

            var info = LicenseKey.Read(File.ReadAllText(file), PublicKey);
            // A key file copied from another machine or product is treated as no key at all, and
            // the trial rules apply.
            return info is not null && LicenseProducts.Of(info) == "restaurant"
                                    && string.Equals(info.MachineCode, MachineCode, StringComparison.OrdinalIgnoreCase)
                ? info
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static LicenseStatus Evaluate()
    {
        var stored = StateStore.Load();
        // The database is read before the evaluator runs; a missing or failing database gives
        // nulls instead of stopping the evaluation.
        var (dossierSince, referenceDate) = ReadDatabaseDates();
        var evaluation = LicenseEvaluator.Evaluate(new LicenseFacts(
            DateTime.UtcNow, stored.FirstRunUtc, stored.LastSeenUtc, dossierSince, referenceDate, ReadLicenseFile()));

        // Only a material change is written: a first run not yet stored, or last-seen moved forward by more than an hour.
        if (stored.FirstRunUtc is null
            || evaluation.LastSeenUtc is not null && stored.LastSeenUtc is null
                                                  || evaluation.LastSeenUtc is not null && stored.LastSeenUtc is not null
                                                  && evaluation.LastSeenUtc > stored.LastSeenUtc.Value.AddHours(1))
        {
            // Saving on every evaluation would mean a registry write at least once a minute; the
            // one-hour step limits writes, so a stored last-seen can be up to an hour behind.
            StateStore.Save(new LicenseStateData(evaluation.FirstRunUtc, evaluation.LastSeenUtc));
        }

        return evaluation.Status;
    }

    /// <summary>
    /// The database dates; when they are missing or cannot be read, both are null rather than an exception.
    /// </summary>
    private static (DateTime? DossierSince, DateTime? ReferenceDate) ReadDatabaseDates()
    {
        // Only SQLite and invalid-operation errors are swallowed; any other exception from the
        // delegate reaches GetStatus.
        try { return DatabaseDates?.Invoke() ?? (null, null); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { return (null, null); }
    }

    private record LicenseStateData(DateTime? FirstRunUtc, DateTime? LastSeenUtc);

    /// <summary>
    /// Where first run and last seen are kept: the current user's registry, or a JSON file in the test folder
    /// when one is set. A state that cannot be read counts as never run.
    /// </summary>
    private static class StateStore
    {
        private const string RegistryPath = @"Software\MeldevikRestaurant";
        private static string? TestFile => TestFolder is { } folder ? Path.Combine(folder, "license-state.json") : null;

        public static LicenseStateData Load()
        {
            try
            {
                var testFile = TestFile;
                if (testFile is not null)
                {
                    // With no state file, the state counts as never run, the same as in the
                    // registry case.
                    return File.Exists(testFile)
                        ? System.Text.Json.JsonSerializer.Deserialize<LicenseStateData>(File.ReadAllText(testFile))!
                        : new LicenseStateData(null, null);
                }

                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                return new LicenseStateData(Read(key, "FirstRun"), Read(key, "LastSeen"));
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                                          or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return new LicenseStateData(null, null);
            }
        }

        public static void Save(LicenseStateData data)
        {
            try
            {
                var testFile = TestFile;
                if (testFile is not null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(testFile)!);
                    File.WriteAllText(testFile, System.Text.Json.JsonSerializer.Serialize(data));
                    return;
                }

                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                // Stored as QWord ticks; Read accepts only a long, so a value of any other kind
                // reads back as null.
                if (data.FirstRunUtc is { } firstRun) key.SetValue("FirstRun", firstRun.Ticks, RegistryValueKind.QWord);
                if (data.LastSeenUtc is { } lastSeen) key.SetValue("LastSeen", lastSeen.Ticks, RegistryValueKind.QWord);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or System.Security.SecurityException)
            {
            }
        }

        /// <summary>
        /// Ticks are taken as UTC, matching the UtcNow values that Save writes.
        /// </summary>
        private static DateTime? Read(RegistryKey? key, string name) =>
            key?.GetValue(name) is long ticks ? new DateTime(ticks, DateTimeKind.Utc) : null;
    }
}
