/*
 * Loads the order lines a kitchen display should show, oldest first, with their order, table,
 * product and extras, then narrows them by where the order was placed.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsOrderQueryService
{
    public static async Task<List<OrderItem>> LoadVisibleOrdersAsync(
        RestaurantDbContext context,
        bool includeRecentlyServed,
        string sourceFilter)
    {
        // Served and cancelled lines stay visible only when they were created within the last two
        // hours of local time.
        var recentLimit = DateTime.Now.AddHours(-2);
        // A line is kept when it is still open (neither served nor cancelled), when it is
        // cancelled and its order is paid, or, if requested, when it was served. The last two
        // cases also need the two-hour window. Lines on the TAKEAWAY_INTERNAL table appear only
        // once their order is paid or the line has been sent.
        var orders = await context.OrderItems
            .Include(item => item.Order).ThenInclude(order => order.Table)
            .Include(item => item.Product)
            .Include(item => item.Extras).ThenInclude(extra => extra.Extra)
            .Where(item =>
                (includeRecentlyServed && item.Status == ItemStatus.Served && item.CreatedAt >= recentLimit)
                || (item.Status == ItemStatus.Cancelled && item.Order != null && item.Order.Status == OrderStatus.Paid && item.CreatedAt >= recentLimit)
                || (item.Status != ItemStatus.Served && item.Status != ItemStatus.Cancelled))
            .Where(item => item.Order != null && item.Product != null)
            .Where(item => item.Order!.Table.Name != "TAKEAWAY_INTERNAL" || item.Order.Status == OrderStatus.Paid || item.SendState == SendState.Sent)
            .OrderBy(item => item.CreatedAt)
            .ToListAsync();

        // "Salon" keeps lines off the takeaway table and "En mostrador" keeps only those,
        // comparing the name without regard to case. Any other filter value returns the full list.
        return sourceFilter switch
        {
            "Salon" => orders.Where(item => !string.Equals(item.Order?.Table?.Name, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase)).ToList(),
            "En mostrador" => orders.Where(item => string.Equals(item.Order?.Table?.Name, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase)).ToList(),
            _ => orders
        };
    }
}
