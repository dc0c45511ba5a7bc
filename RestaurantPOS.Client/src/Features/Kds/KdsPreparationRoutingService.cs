/*
 * Decides which preparation area an order item belongs to and maps area names to device roles;
 * "Barra" and "Cocina", compared ignoring case, are the fixed bar and kitchen areas.
 */
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsPreparationRoutingService
{
    /// <summary>
    /// A non-blank RedirectAreaName wins over the product's CustomAreaName, and both are trimmed,
    /// so " barra " yields "barra". The result is null when Product is null or neither name is set.
    /// </summary>
    public static string? ResolveArea(OrderItem item)
    {
        return string.IsNullOrWhiteSpace(item.RedirectAreaName)
            ? item.Product?.CustomAreaName?.Trim()
            : item.RedirectAreaName.Trim();
    }

    public static DeviceRole ResolveRole(OrderItem item, string areaName)
    {
        if (string.Equals(areaName, "Barra", StringComparison.OrdinalIgnoreCase))
        {
            return DeviceRole.Bar;
        }

        if (string.Equals(areaName, "Cocina", StringComparison.OrdinalIgnoreCase))
        {
            return DeviceRole.Kitchen;
        }

        // Any other area name defers to the product, so Product must not be null here.
        return KitchenAreaHelper.GetDeviceRole(item.Product!);
    }

    public static string? ResolveCustomArea(string areaName)
    {
        // Returns null for the two fixed areas and the name unchanged, untrimmed, otherwise.
        return string.Equals(areaName, "Barra", StringComparison.OrdinalIgnoreCase)
            || string.Equals(areaName, "Cocina", StringComparison.OrdinalIgnoreCase)
                ? null
                : areaName;
    }
}
