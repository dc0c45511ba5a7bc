/*
 * Loads and saves operational toggles and print-poll timings as indented JSON in a per-user
 * application data folder. GetSettings caches the parsed object with the file's last-write time
 * and reparses only when that time changes, so edits made on disk outside this class are picked up
 * on the next call. A missing or unparsable file yields defaults. SaveSettings writes the file,
 * then records the new timestamp so the next read does not parse it again.
 */
using System.IO;
using System.Text.Json;

namespace RestaurantPOS.Client.Helpers;

public sealed class OperationSettings
{
    public bool AutoCompletePreparationOnTableRelease { get; set; }
    public bool CounterRequirePaymentBeforeKitchen { get; set; } = true;
    public bool CounterAutoSendToKitchenAfterPayment { get; set; } = true;
    public bool WarnWhenPreparationPrinterMissing { get; set; } = true;
    public bool AllowZeroOpeningCashFund { get; set; } = true;
    public bool ShowWaiterNameOnPreparationTicket { get; set; } = true;
    public bool EnablePreparationKds { get; set; } = true;
    public int PrintStatusPollIntervalMs { get; set; } = 1000;
    public int PrintStatusPollAttempts { get; set; } = 10;
    public int PrintJobStaleAfterMinutes { get; set; } = 5;
}

public sealed class OperationSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _settingsPath;
    private OperationSettings? _cached;
    /// <summary>
    /// Set to DateTime.MinValue when the file is absent, so cached defaults stay valid until a file
    /// appears.
    /// </summary>
    private DateTime _cachedLastWriteUtc;

    public OperationSettingsService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "operation-settings.json");
    }

    public OperationSettings GetSettings()
    {
        // Reading the timestamp on every call keeps the cache in step with the disk.
        var currentWriteUtc = File.Exists(_settingsPath) ? File.GetLastWriteTimeUtc(_settingsPath) : DateTime.MinValue;
        if (_cached is not null && currentWriteUtc == _cachedLastWriteUtc)
            return _cached;

        if (File.Exists(_settingsPath))
        {
            try
            {
                var json = File.ReadAllText(_settingsPath);
                // Default serializer options are used, so property names in the file must match
                // exactly, for example AllowZeroOpeningCashFund.
                var settings = JsonSerializer.Deserialize<OperationSettings>(json);
                if (settings is not null)
                {
                    _cached = settings;
                    _cachedLastWriteUtc = currentWriteUtc;
                    return settings;
                }
            }
            catch
            {
                // Ignore invalid local settings and fallback to defaults.
            }
        }

        // Defaults are cached with the current timestamp, so a broken file is not parsed again
        // until it changes.
        _cached = new OperationSettings();
        _cachedLastWriteUtc = currentWriteUtc;
        return _cached;
    }

    public void SaveSettings(OperationSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsPath, json);
        // The caller's own instance becomes the cache, so later changes it makes to that object
        // show up in GetSettings.
        _cached = settings;
        // The timestamp is read after the write so the next GetSettings call hits the cache.
        _cachedLastWriteUtc = File.GetLastWriteTimeUtc(_settingsPath);
    }
}
