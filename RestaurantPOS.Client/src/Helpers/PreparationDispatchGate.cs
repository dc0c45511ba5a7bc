/*
 * Runs async actions one at a time per order id, using a single-slot semaphore kept per order,
 * while actions for different orders run concurrently.
 */
using System.Collections.Concurrent;

namespace RestaurantPOS.Client.Helpers;

public static class PreparationDispatchGate
{
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> Gates = new();

    public static async Task RunAsync(int orderId, Func<Task> action)
    {
        // Ids of zero or less skip the gate entirely and run without serialization.
        if (orderId <= 0)
        {
            await action();
            return;
        }

        var gate = Gates.GetOrAdd(orderId, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            await action();
        }
        finally
        {
            // Releasing in finally means an action that throws does not block later callers for
            // the same order.
            gate.Release();
        }
    }
}
