/*
 * Marks a batch of items as sent, saves that state, and then pushes one pending-item notification
 * per item to KDS clients.
 */
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsPreparationNotificationService
{
    public static async Task MarkSentAndNotifyAsync(
        RestaurantDbContext database,
        Order order,
        IEnumerable<OrderItem> items,
        string areaName,
        IKdsNotifier notifier)
    {
        var batch = items.ToList();
        foreach (var item in batch)
        {
            item.SendState = SendState.Sent;
        }

        // Saving comes before notifying, so a screen is only told about items already stored as
        // Sent; if the save throws, no notification goes out.
        await database.SaveChangesAsync();

        foreach (var item in batch)
        {
            // Each notification failure is swallowed, so one failed push doesn't stop the
            // remaining items and the saved Sent state stays.
            try
            {
                await notifier.NotifyOrderAdded(KdsOrderItemDtoFactory.CreatePending(order, item, areaName));
            }
            catch
            {
            }
        }
    }
}
