using System.IO;
using System.Text.Json;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Izin operasi modul garson mobile.
/// Disimpan lokal di Windows (%AppData%\TEKALRestaurant\mobile-waiter-permissions.json).
/// </summary>
public sealed class MobileWaiterPermissions
{
    /// <summary>Hanya tampilkan meja milik garson ini sendiri.</summary>
    public bool OnlyOwnTables { get; set; }

    /// <summary>Lakukan pembayaran di HP (false = hanya cetak/catat pesanan).</summary>
    public bool CanCharge { get; set; }

    /// <summary>Buka laci uang (pembayaran tunai).</summary>
    public bool CanOpenCashDrawer { get; set; }

    /// <summary>Bebaskan meja (free table).</summary>
    public bool CanFreeTable { get; set; }

    /// <summary>Cetak struk / print service ke printer.</summary>
    public bool CanPrintTicket { get; set; } = true;
}

/// <summary>
/// Reads and writes one permissions file under the RALDATIXRestaurant folder in the user's roaming
/// AppData.
/// </summary>
public sealed class MobileWaiterPermissionsService
{
    private readonly string _settingsPath;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public MobileWaiterPermissionsService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RALDATIXRestaurant");
        // Created here so SaveSettings can write without checking the folder first.
        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "mobile-waiter-permissions.json");
    }

    public MobileWaiterPermissions GetSettings()
    {
        // A missing, unreadable, malformed or "null" file all give default permissions: only
        // CanPrintTicket true.
        if (File.Exists(_settingsPath))
        {
            try
            {
                var json = File.ReadAllText(_settingsPath);
                var result = JsonSerializer.Deserialize<MobileWaiterPermissions>(json);
                if (result != null) return result;
            }
            catch { }
        }
        return new MobileWaiterPermissions();
    }

    public void SaveSettings(MobileWaiterPermissions settings)
    {
        // Overwrites the whole file; properties absent from later reads fall back to their
        // defaults.
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsPath, json);
    }
}
