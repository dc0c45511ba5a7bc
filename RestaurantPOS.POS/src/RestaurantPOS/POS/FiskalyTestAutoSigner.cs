/*
 * Signs pending fiscal transactions in the TEST profile. It finds payments of one restaurant whose
 * order has no finished fiscal transaction and signs up to three that the retry schedule marks as
 * due. It then returns a status line for display. The running flag blocks overlapping calls. The
 * errors map keeps the last failure message for each payment until that payment is signed or
 * leaves the pending list.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.POS.Views;

namespace RestaurantPOS.POS;

/// <summary>
/// TEST profile only. Signs paid orders of the current restaurant that have
/// no completed fiscal transaction yet, while the same user is signed in.
/// </summary>
internal sealed class FiskalyTestAutoSigner
{
    private readonly FiscalRetrySchedule retry = new(null);
    /// <summary>
    /// Holds the last failure message per payment id; GetError returns null for ids with no
    /// recorded failure.
    /// </summary>
    private readonly Dictionary<Guid, string> errors = [];
    /// <summary>
    /// Stays set across every await of ReconcileAsync, so a second call made meanwhile returns at
    /// once instead of signing the same payments again.
    /// </summary>
    private bool running;

    public string GetError(Guid paymentId) => errors.GetValueOrDefault(paymentId);

    public async Task<string> ReconcileAsync(
        Guid userId,
        Guid restaurantId,
        CancellationToken ct)
    {
        if (running)
            return "TEST · Signing in progress…";
        if (!FiskalyTestMode.Enabled || FiskalyTestMode.Client is null)
            return "TEST · Signing unavailable";

        running = true;
        try
        {
            using var scope = App.CreateScope();
            var validator = scope.ServiceProvider.GetRequiredService<ICurrentSessionValidator>();
            // A null result means the session for this user and restaurant could not be confirmed,
            // so nothing is queried or signed.
            var resolved = await validator.RefreshAsync(userId, restaurantId);
            if (resolved is null)
                return "TEST · Sign in to resume pending signatures";
            scope.ServiceProvider.GetRequiredService<IAuthorizationService>()
                .RequireRestaurant(restaurantId);

            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            FiskalyTestWorkspace.RequireTestDatabase(db);
            // Oldest payments come first, so the limit of three per call works through the backlog
            // in payment order.
            var pending = await db.Payments
                .AsNoTracking()
                .Where(p => db.Orders.Any(o => o.Id == p.OrderId &&
                        o.RestaurantId == restaurantId) &&
                    !db.FiscalTransactions.Any(f =>
                        f.OrderId == p.OrderId &&
                        f.Status == FiscalTransactionStatus.Finished))
                .OrderBy(p => p.PaidAt)
                .Select(p => p.Id)
                .ToListAsync(ct);
            // ToArray snapshots the stale keys so the dictionary can be changed while looping.
            foreach (var stale in errors.Keys.Except(pending).ToArray())
                errors.Remove(stale);
            var signed = 0;
            foreach (var paymentId in pending.Where(retry.IsDue).Take(3))
            {
                ct.ThrowIfCancellationRequested();
                // Session expiry or a change of user stops background
                // fiscal work immediately.
                if (CurrentUserSession.User?.Id != userId)
                    break;
                try
                {
                    using var work = App.CreateScope();
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // A 20-second timeout cancels only the linked token, so it falls to the
                    // general catch and is recorded as a retryable failure.
                    linked.CancelAfter(TimeSpan.FromSeconds(20));
                    await FiskalyTestWorkspace.SignPaymentAsync(
                        work.ServiceProvider.GetRequiredService<AppDbContext>(),
                        FiskalyTestMode.Client, paymentId, restaurantId, linked.Token);
                    retry.Succeeded(paymentId);
                    errors.Remove(paymentId);
                    signed++;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    retry.Failed(paymentId);
                    // Only InvalidOperationException messages starting with "TEST:" are shown as
                    // they are.
                    errors[paymentId] = ex is InvalidOperationException &&
                        ex.Message.StartsWith("TEST:", StringComparison.Ordinal)
                        ? ex.Message
                        : "TEST: connection or response not confirmed; the same transaction will be retried.";
                }
            }
            // Counts payments not signed in this call, including those not yet due or beyond the
            // three; 5 pending with 2 signed gives 3.
            var remaining = pending.Count - signed;
            return remaining == 0
                ? "TEST · All committed payments signed · No LIVE operations"
                : $"TEST · {remaining} signature(s) pending · {errors.Count} need retry/review · Open status for details";
        }
        finally { running = false; }
    }
}
