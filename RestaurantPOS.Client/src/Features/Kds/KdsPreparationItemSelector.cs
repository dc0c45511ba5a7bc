/*
 * Splits pending order items into preparation stations by area name. Every filter first drops
 * items without a Product and then asks KdsPreparationRoutingService.ResolveArea for the item's
 * explicit area. An explicit "Barra" or "Cocina" routes the item to bar or kitchen, and any other
 * non-blank name is a custom area. A blank name falls back to the product's KitchenArea value, so
 * an item with no explicit area and KitchenArea.Both lands in both the bar and kitchen lists.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsPreparationItemSelector
{
    public static List<OrderItem> SelectBarItems(IEnumerable<OrderItem> pendingItems)
    {
        return pendingItems.Where(item => item.Product != null)
            .Where(item => string.Equals(KdsPreparationRoutingService.ResolveArea(item), "Barra", StringComparison.OrdinalIgnoreCase)
                || (string.IsNullOrWhiteSpace(KdsPreparationRoutingService.ResolveArea(item))
                    && item.Product.KitchenArea is KitchenArea.Bar or KitchenArea.Both))
            .ToList();
    }

    public static List<OrderItem> SelectCustomAreaItems(IEnumerable<OrderItem> pendingItems, string areaName)
    {
        return pendingItems.Where(item => item.Product != null)
            .Where(item => string.Equals(KdsPreparationRoutingService.ResolveArea(item), areaName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Groups are keyed by the trimmed name as resolved, and GroupBy compares keys
    /// case-sensitively, so "Postres" and "postres" form separate groups even though the other
    /// selectors here compare names ignoring case.
    /// </summary>
    public static IEnumerable<IGrouping<string, OrderItem>> GroupCustomAreaItems(IEnumerable<OrderItem> pendingItems)
    {
        return pendingItems
            .Where(item => item.Product != null)
            .Where(item => !string.IsNullOrWhiteSpace(KdsPreparationRoutingService.ResolveArea(item)))
            .Where(item => !string.Equals(KdsPreparationRoutingService.ResolveArea(item), "Cocina", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(KdsPreparationRoutingService.ResolveArea(item), "Barra", StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => KdsPreparationRoutingService.ResolveArea(item)!);
    }

    public static List<OrderItem> SelectKitchenItems(IEnumerable<OrderItem> pendingItems)
    {
        return pendingItems.Where(item => item.Product != null)
            .Where(item => string.Equals(KdsPreparationRoutingService.ResolveArea(item), "Cocina", StringComparison.OrdinalIgnoreCase)
                || (string.IsNullOrWhiteSpace(KdsPreparationRoutingService.ResolveArea(item))
                    && item.Product.KitchenArea is KitchenArea.Kitchen or KitchenArea.Both))
            .ToList();
    }
}
