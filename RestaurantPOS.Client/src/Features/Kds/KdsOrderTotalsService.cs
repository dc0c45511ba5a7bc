/*
 * Recomputes and saves an order's subtotal, tax and total from its non-cancelled lines, using a
 * promotion discount worked out by a function the caller supplies.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsOrderTotalsService
{
    public static async Task RecalculateAsync(
        RestaurantDbContext context,
        int orderId,
        Func<List<OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionDiscount)
    {
        var order = await context.Orders
            .Include(currentOrder => currentOrder.OrderItems)
            .ThenInclude(item => item.Extras)
            .FirstOrDefaultAsync(currentOrder => currentOrder.Id == orderId);
        // An unknown order id returns without saving anything.
        if (order is null)
        {
            return;
        }

        var activeItems = order.OrderItems.Where(item => item.Status != ItemStatus.Cancelled).ToList();
        // Each line adds unit price times quantity plus its extras. For example, 2 × 5.00 with one
        // extra at 1.50 gives 11.50.
        var subtotal = activeItems.Sum(item => (item.UnitPrice * item.Quantity) + item.Extras.Sum(extra => extra.UnitPrice * extra.Quantity));
        var promotionsDiscount = await calculatePromotionDiscount(activeItems, context);
        // Tax is set to zero, so the total is the subtotal minus the discount, floored at zero.
        // For example, 11.50 with a 15.00 discount gives 0.
        var taxableAmount = Math.Max(0m, subtotal - promotionsDiscount);
        order.Subtotal = subtotal;
        order.Tax = 0m;
        order.Total = taxableAmount;
        await context.SaveChangesAsync();
    }
}
