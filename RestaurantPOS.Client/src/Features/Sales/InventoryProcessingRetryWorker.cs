using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Retries the stock deductions that failed after a payment. Checkout leaves an
/// InventoryProcessingJob behind for each such order; this worker takes the jobs that are due,
/// deducts the stock again and removes the job, or pushes it back with the same backoff checkout
/// uses (2, 4, 8, 16, then 30 minutes).
/// </summary>
public sealed class InventoryProcessingRetryWorker
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
    private readonly IServiceScopeFactory _scopeFactory;

    public InventoryProcessingRetryWorker(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>Runs until cancelled; a failing pass is retried at the next interval.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await ProcessDueJobsAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                // The database may be briefly unavailable; the jobs stay queued for the next pass.
            }

            try
            {
                await Task.Delay(PollInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task ProcessDueJobsAsync(CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
        var inventory = scope.ServiceProvider.GetRequiredService<PaidOrderInventoryService>();
        var now = DateTime.Now;
        var jobs = await context.InventoryProcessingJobs
            .Include(job => job.Order)
            .Where(job => job.NextAttemptAt <= now)
            .OrderBy(job => job.NextAttemptAt)
            .ToListAsync(cancellationToken);

        foreach (var job in jobs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await inventory.ProcessAsync(job.Order, cancellationToken);
            if (result.Succeeded)
            {
                context.InventoryProcessingJobs.Remove(job);
            }
            else
            {
                job.Attempts++;
                job.LastError = result.Exception?.Message ?? "Error no identificado al descontar inventario.";
                job.NextAttemptAt = DateTime.Now.AddMinutes(Math.Min(30, Math.Pow(2, Math.Min(job.Attempts, 5))));
            }

            await context.SaveChangesAsync(cancellationToken);
        }
    }
}
