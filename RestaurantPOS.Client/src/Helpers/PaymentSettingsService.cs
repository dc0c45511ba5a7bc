/*
 * Loads and saves two payment rules, reference-folio required and open shift required, as indented
 * JSON in the application data folder. The first successful read is cached for the lifetime of the
 * instance.
 */
using System.IO;
using System.Text.Json;

namespace RestaurantPOS.Client.Helpers;

public sealed class PaymentSettings
{
    public bool RequireReferenceFolio { get; set; }
    public bool RequireOpenShiftForSales { get; set; }
}

public sealed class PaymentSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _settingsPath;
    private PaymentSettings? _cached;

    public PaymentSettingsService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "payment-settings.json");
    }

    public PaymentSettings GetSettings()
    {
        // After the first load the file is never reread, so changes made outside SaveSettings are
        // not seen by this instance.
        if (_cached is not null)
            return _cached;

        if (File.Exists(_settingsPath))
        {
            try
            {
                var json = File.ReadAllText(_settingsPath);
                var settings = JsonSerializer.Deserialize<PaymentSettings>(json);
                if (settings is not null)
                {
                    _cached = settings;
                    return settings;
                }
            }
            catch
            {
                // Ignore invalid local settings and return defaults.
            }
        }

        // Defaults leave both rules off.
        _cached = new PaymentSettings();
        return _cached;
    }

    public void SaveSettings(PaymentSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsPath, json);
        // The cache is updated only after the write succeeds, so a failed write leaves the
        // previous settings in effect.
        _cached = settings;
    }
}
