/*
 * Loads and saves the product column count for the order window as indented JSON in the
 * application data folder. Values are clamped to 2–8 on every read and save.
 */
using System.IO;
using System.Text.Json;

namespace RestaurantPOS.Client.Helpers;

public sealed class OrderWindowSettings
{
    public int ProductColumnCount { get; set; } = 4;
}

public sealed class OrderWindowSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _settingsPath;
    private OrderWindowSettings? _cached;

    public OrderWindowSettingsService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "order-window-settings.json");
    }

    public OrderWindowSettings GetSettings()
    {
        // Once loaded, the cached object is kept for this instance's lifetime, so later edits to
        // the file are not seen.
        if (_cached is not null)
            return Normalize(_cached);

        if (File.Exists(_settingsPath))
        {
            try
            {
                var json = File.ReadAllText(_settingsPath);
                var settings = JsonSerializer.Deserialize<OrderWindowSettings>(json);
                if (settings is not null)
                {
                    _cached = Normalize(settings);
                    return _cached;
                }
            }
            catch
            {
                // Ignore invalid local settings and fallback to defaults.
            }
        }

        // A missing or unparsable file gives the default of 4 columns.
        _cached = new OrderWindowSettings();
        return _cached;
    }

    public void SaveSettings(OrderWindowSettings settings)
    {
        // Normalizing before serializing means the file always holds the clamped value.
        _cached = Normalize(settings);
        var json = JsonSerializer.Serialize(_cached, JsonOptions);
        File.WriteAllText(_settingsPath, json);
    }

    private static OrderWindowSettings Normalize(OrderWindowSettings settings)
    {
        // Example: 10 becomes 8, 1 becomes 2, and 5 stays 5. The passed instance is changed in
        // place.
        settings.ProductColumnCount = Math.Clamp(settings.ProductColumnCount, 2, 8);
        return settings;
    }
}
