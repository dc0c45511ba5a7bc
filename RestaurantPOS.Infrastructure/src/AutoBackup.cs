using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using global::Microsoft.EntityFrameworkCore;
using global::Microsoft.Data.Sqlite;
using System.Threading;
using System.Threading.Tasks;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Daily automatic backup of the POS database. A backup is due once per calendar
/// day, writes a validated copy into a folder the owner picks, and keeps the
/// newest <see cref="KeepFiles"/> copies there.
///
/// The settings live outside the database on purpose: they are a local machine
/// preference. They must survive a restore and must never travel inside a
/// restored database.
/// </summary>
public sealed record AutoBackupSettings(
    bool Enabled = true,
    string? Folder = null,   // null = use the built-in default folder
    DateTime? LastSuccessUtc = null,
    string? LastError = null,
    string? LastFile = null);

public static class AutoBackup
{
    /// <summary>Copies kept in the backup folder; the oldest are removed afterwards.</summary>
    public const int KeepFiles = 14;

    /// <summary>Fixed filename prefix, so the pruning never touches foreign files.</summary>
    public const string FilePrefix = "Bozo.18.21_Auto_";

    /// <summary>Once the newest copy is at least this many days old, the status reports its age.</summary>
    public const int StaleAfterDays = 3;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // One cycle at a time per process.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Where the settings file lives.</summary>
    private static string SettingsFolder
        => Environment.GetEnvironmentVariable("RESTAURANTPOS_BACKUP_SETTINGS_DIR")
           is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestaurantPOS");

    public static string SettingsPath => Path.Combine(SettingsFolder, "backup-settings.json");

    /// <summary>Default backup folder, used while the owner has not chosen one.</summary>
    public static string DefaultFolder => Path.Combine(SettingsFolder, "Backups");

    public static string FolderOf(AutoBackupSettings settings)
        => string.IsNullOrWhiteSpace(settings.Folder) ? DefaultFolder : settings.Folder!;

    /// <summary>Missing or unreadable settings fall back to "on" + the default folder.</summary>
    public static AutoBackupSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new AutoBackupSettings();
            }
            var parsed = JsonSerializer.Deserialize<AutoBackupSettings>(File.ReadAllText(SettingsPath));
            return parsed ?? new AutoBackupSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AutoBackupSettings();
        }
    }

    public static void Save(AutoBackupSettings settings)
    {
        Directory.CreateDirectory(SettingsFolder);
        // Write beside the target and swap, so a crash mid-write keeps the previous
        // settings intact instead of leaving a truncated file behind.
        var pending = SettingsPath + ".tmp";
        File.WriteAllText(pending, JsonSerializer.Serialize(settings, Json));
        File.Move(pending, SettingsPath, overwrite: true);
    }

    /// <summary>The disk file behind a context's database.</summary>
    public static string? DatabasePathOf(Microsoft.EntityFrameworkCore.DbContext context)
    {
        return context.Database.GetDbConnection() is SqliteConnection connection
               && connection.DataSource is { Length: > 0 }
            ? connection.DataSource
            : null;
    }

    /// <summary>Pure, clock-based rule - no UI, no file system. Testable.</summary>
    public static bool IsDue(AutoBackupSettings settings, DateTime nowLocal)
    {
        if (!settings.Enabled)
        {
            return false;
        }
        if (settings.LastSuccessUtc is not { } last)
        {
            return true;
        }
        // A success recorded today means later today is a no-op.
        return last.ToLocalTime().Date != nowLocal.Date;
    }

    /// <summary>Stale = Enabled and the last success is at least <see cref="StaleAfterDays"/> calendar days ago.</summary>
    public static (int? DaysOld, string? LastError) Status(AutoBackupSettings settings, DateTime nowLocal)
    {
        if (!settings.Enabled)
        {
            return (null, null);
        }
        int? daysOld = null;
        if (settings.LastSuccessUtc is { } last)
        {
            // Whole calendar days, not elapsed hours: a success yesterday at 23:59 is one day old
            // at 00:01 today, and with StaleAfterDays = 3 the age is first reported on the third
            // day.
            var age = (nowLocal.Date - last.ToLocalTime().Date).Days;
            if (age >= StaleAfterDays)
            {
                daysOld = age;
            }
        }
        return (daysOld, settings.LastError);
    }

    /// <summary>
    /// Top-level entry. Backup failures are recorded, never thrown.
    /// </summary>
    public static async Task<AutoBackupOutcome> RunIfDueAsync(string databasePath, DateTime? nowLocal = null)
    {
        // Callers may pass a fixed local time so the once-per-day rule can be tested without the
        // real clock.
        var now = nowLocal ?? DateTime.Now;
        if (!IsDue(Load(), now))
        {
            return AutoBackupOutcome.NotDue;
        }
        var (ok, _) = await BackupNowAsync(databasePath);
        return ok ? AutoBackupOutcome.Done : AutoBackupOutcome.Failed;
    }

    /// <summary>
    /// Real work path: create a validated snapshot in the chosen backup folder
    /// (falling back to the default folder), and record the outcome
    /// (LastSuccessUtc on success, LastError on failure) regardless.
    /// </summary>
    public static async Task<(bool Success, string? Message)> BackupNowAsync(string databasePath)
    {
        // Manual and automatic backups share this gate, so two cycles never write or prune the
        // same folder at once.
        await Gate.WaitAsync();
        try
        {
            // Settings are re-read inside the gate so a cycle that waited sees the outcome the
            // previous cycle saved.
            var settings = Load();
            var wanted = FolderOf(settings);
            string? file = null;
            string? warning = null;

            try
            {
                file = await Task.Run(() => CreateBackupFile(databasePath, wanted));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException)
            {
                // A folder that has become unusable (drive removed, permissions, ...)
                // must never stop the day's backup from happening at all.
                if (string.Equals(wanted, DefaultFolder, StringComparison.OrdinalIgnoreCase))
                {
                    return Record(settings, null, ex.Message);
                }
                try
                {
                    file = await Task.Run(() => CreateBackupFile(databasePath, DefaultFolder));
                    warning = $"The backup folder \"{wanted}\" could not be used ({ex.Message}). The copy was saved in {DefaultFolder}.";
                }
                catch (Exception fallbackError) when (fallbackError is IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException)
                {
                    return Record(settings, null, fallbackError.Message);
                }
            }
            return Record(settings, file, warning);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static (bool Success, string? Message) Record(AutoBackupSettings settings, string? file, string? message)
    {
        // A failure keeps the previous LastSuccessUtc and LastFile, so the stale warning still
        // counts from the last good copy; a success with a fallback warning records both the time
        // and the warning.
        var recorded = file is null
            ? settings with { LastError = message }
            : settings with { LastSuccessUtc = DateTime.UtcNow, LastFile = file, LastError = message };
        try
        {
            Save(recorded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The backup itself is what matters; a failed settings write is not fatal.
        }
        return (file is not null, message);
    }

    /// <summary>Snapshot <paramref name="databasePath"/> into <paramref name="folder"/>, validate it, prune old copies.</summary>
    private static string CreateBackupFile(string databasePath, string folder)
    {
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException("The database file was not found.", databasePath);
        }
        Directory.CreateDirectory(folder);

        // Second resolution in local time; two backups in the same second share a name, and the
        // later one overwrites the earlier.
        var destination = Path.Combine(folder, $"{FilePrefix}{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.db");
        var temporary = destination + ".tmp";
        try
        {
            // Pooling=False: both handles must really close, or the copy cannot be deleted/replaced afterwards.
            using (var source = new SqliteConnection($"Data Source={databasePath};Pooling=False"))
            using (var target = new SqliteConnection($"Data Source={temporary};Pooling=False"))
            {
                source.Open();
                target.Open();
                // The online backup API copies a consistent snapshot even while the source is open
                // elsewhere, unlike a raw file copy.
                source.BackupDatabase(target);

                using var command = target.CreateCommand();
                command.CommandText = "PRAGMA integrity_check;";
                var result = command.ExecuteScalar()?.ToString();
                // integrity_check returns the single row "ok" only when no problem is found; any
                // other first row, or no row, counts as failure.
                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The backup copy did not pass the integrity check.");
                }
            }
            // The temporary file only takes the final name after it passes the check, so a file
            // with the final name has always been validated.
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                // A leftover temporary file that cannot be deleted must not turn the outcome into a different failure.
                try { File.Delete(temporary); } catch (IOException) { }
            }
        }

        // Pruning runs only after a validated copy exists, so a failed backup never deletes older
        // good copies.
        Prune(folder);
        return destination;
    }

    /// <summary>Keep the newest <see cref="KeepFiles"/> copies (by file name, which is the backup timestamp) and delete the rest.</summary>
    private static void Prune(string folder)
    {
        try
        {
            // The timestamp format sorts chronologically as text, so ordinal descending order puts
            // the newest first; the fourteen newest are skipped and the rest deleted.
            var extras = Directory.GetFiles(folder, $"{FilePrefix}*.db")
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                .Skip(KeepFiles);
            foreach (var stale in extras)
            {
                // Only ever inspect/remove files with the fixed prefix.
                File.Delete(stale);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
