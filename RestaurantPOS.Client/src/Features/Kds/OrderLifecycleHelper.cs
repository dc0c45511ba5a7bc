using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class OrderLifecycleHelper
{
    /// <summary>
    /// Frees the table when no open order sits on it any more (by its TableId or an active link);
    /// a free table that still has one becomes occupied, any other status is kept. Saves at once.
    /// </summary>
    public static async Task RecalculateTableStatusAsync(RestaurantDbContext db, int? tableId)
    {
        if (tableId is null)
        {
            return;
        }

        var table = await db.Tables.FindAsync(tableId.Value);
        if (table is null)
        {
            return;
        }

        var hasOpenOrder = await db.Orders.AnyAsync(order =>
            order.MergedIntoOrderId == null
            && order.Status != OrderStatus.Paid
            && order.Status != OrderStatus.Cancelled
            && (order.TableId == tableId
                || db.OrderTableLinks.Any(link => link.OrderId == order.Id && link.TableId == tableId && link.IsActive)));

        if (!hasOpenOrder)
        {
            table.Status = TableStatus.Free;
        }
        else if (table.Status == TableStatus.Free)
        {
            table.Status = TableStatus.Occupied;
        }

        await db.SaveChangesAsync();
    }
}
