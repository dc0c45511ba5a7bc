/*
 * Maps a product's kitchen area to a numeric area code and to a device role; a custom area name
 * affects only the code.
 */
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Helpers;

public static class KitchenAreaHelper
{
    public static int GetAreaCode(Product p)
    {
        // Codes: 3 for a non-blank custom area name, otherwise 2 for Both, 1 for Bar, 0 for any
        // other area.
        if (!string.IsNullOrWhiteSpace(p.CustomAreaName))
            return 3;
        return p.KitchenArea switch
        {
            KitchenArea.Both => 2,
            KitchenArea.Bar => 1,
            _ => 0
        };
    }

    public static DeviceRole GetDeviceRole(Product p) =>
        p.KitchenArea switch
        {
            KitchenArea.Both => DeviceRole.Both,
            KitchenArea.Bar => DeviceRole.Bar,
            _ => DeviceRole.Kitchen
        };
}
