/*
 * Applies a kitchen-display change to one order line, either deleting it or marking it served,
 * then recomputes the owning order's totals and returns the new figures. Both public methods run
 * the same steps in order: find the item by item id and order id, save the change, recalculate
 * totals with the caller's promotion discount function, and read the order back. A null result
 * means the item was not found in that order, or the order could not be reloaded.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsOrderItemStateService
{
    public static async Task<KdsOrderItemStateResult?> RemoveAsync(
        RestaurantDbContext database,
        int orderId,
        int itemId,
        Func<List<OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionsDiscount)
    {
        // Matching on both ids stops an item id from a different order from being changed through
        // this order.
        var item = await database.OrderItems.FirstOrDefaultAsync(value => value.Id == itemId && value.OrderId == orderId);
        if (item is null)
        {
            return null;
        }

        database.OrderItems.Remove(item);
        // The delete is saved first, so the recalculation reloads the order's items from the
        // committed state.
        await database.SaveChangesAsync();
        await KdsOrderTotalsService.RecalculateAsync(database, orderId, calculatePromotionsDiscount);
        return await GetResultAsync(database, orderId, itemId);
    }

    public static async Task<KdsOrderItemStateResult?> MarkServedAsync(
        RestaurantDbContext database,
        int orderId,
        int itemId,
        Func<List<OrderItem>, RestaurantDbContext, Task<decimal>> calculatePromotionsDiscount)
    {
        var item = await database.OrderItems.FirstOrDefaultAsync(value => value.Id == itemId && value.OrderId == orderId);
        if (item is null)
        {
            return null;
        }

        // A served line still counts toward the totals, because the recalculation leaves out only
        // cancelled lines.
        item.Status = ItemStatus.Served;
        await database.SaveChangesAsync();
        await KdsOrderTotalsService.RecalculateAsync(database, orderId, calculatePromotionsDiscount);
        return await GetResultAsync(database, orderId, itemId);
    }

    private static async Task<KdsOrderItemStateResult?> GetResultAsync(RestaurantDbContext database, int orderId, int itemId)
    {
        // Untracked read of the subtotal, tax and total that the recalculation has just saved.
        var order = await database.Orders.AsNoTracking().FirstOrDefaultAsync(value => value.Id == orderId);
        return order is null
            ? null
            : new KdsOrderItemStateResult(itemId, orderId, order.Subtotal, order.Tax, order.Total);
    }
}

/// <summary>
/// Returns the recalculated amounts for the order together with the ids of the affected item.
/// </summary>
public sealed record KdsOrderItemStateResult(int ItemId, int OrderId, decimal Subtotal, decimal Tax, decimal Total);
