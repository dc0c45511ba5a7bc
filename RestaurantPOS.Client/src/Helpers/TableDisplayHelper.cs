/*
 * Turns a table into the label shown to staff. The two internal table names map to fixed labels,
 * and tables in a blank or "Principal" salon show their bare name. Other tables get the salon as a
 * prefix: salon "Terraza " with table "5" gives "Terraza - 5".
 */
using System;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Helpers;

public static class TableDisplayHelper
{
    public static string GetDisplayName(Table? table)
    {
        var name = table?.Name ?? string.Empty;
        if (string.Equals(name, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase))
            return "EN MOSTRADOR";

        if (string.Equals(name, "PEDIDOS_INTERNAL", StringComparison.OrdinalIgnoreCase))
            return "PEDIDO";

        var salonName = table?.SalonName;
        if (string.IsNullOrWhiteSpace(salonName) || string.Equals(salonName, "Principal", StringComparison.OrdinalIgnoreCase))
            return name;

        return $"{salonName.Trim()} - {name}";
    }
}
