/*
 * States of an offline outbox entry: pending or synced.
 */
namespace RestaurantPOS.Client.Helpers;

public enum OfflineOutboxStatus
{
    Pending,
    Synced
}
