/*
 * Picks the location text shown for an order by checking, in a fixed order, external sale, a
 * custom account label, bar account, takeaway, and finally the table's display name. The fallback
 * is used when there is no order or no table name.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Helpers;

public static class OrderLocationDisplay
{
    public static string Get(Order? order, string? fallback = null)
    {
        if (order is null)
            return fallback ?? "Cuenta";

        if (order.IsExternalSale || order.ServiceMode == OrderServiceMode.External)
            return "VENTA EXTERNA";

        // A non-blank account label overrides the bar, takeaway and table texts and is returned
        // trimmed.
        if (!string.IsNullOrWhiteSpace(order.AccountLabel))
            return order.AccountLabel.Trim();

        if (order.ServiceMode == OrderServiceMode.BarAccount)
            return $"Cuenta de bar #{order.Id}";

        if (order.ServiceMode == OrderServiceMode.Takeaway)
            return "PARA LLEVAR";

        var displayName = TableDisplayHelper.GetDisplayName(order.Table);
        return string.IsNullOrEmpty(displayName) ? fallback ?? "Cuenta sin mesa" : displayName;
    }
}
