/*
 * Runs an action on a new single-threaded-apartment thread and blocks the caller until it
 * finishes.
 */
namespace RestaurantPOS.Client.Features.Kds;

public static class KdsPrintExecutionService
{
    public static void RunOnSta(Action action)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The exception is captured on the worker and rethrown on the calling thread after
                // Join, so callers see the failure as if the action had run inline.
                error = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        if (error != null)
        {
            throw error;
        }
    }
}
