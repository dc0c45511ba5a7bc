using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Pass the same firstPeriodStartUtc to both methods so the payment list starts where the period
/// starts. For example, a lock at 22:00:00 UTC gives a period start of 22:00:01.
/// </summary>
public interface IOverviewService
{
    /// Start of the current cash register period — the (lock time +) 1 second
    /// just after the most recent period lock, or the register's first period
    /// start (or just after tx 0) if it has never been locked.
    Task<DateTime> GetCurrentPeriodStartUtcAsync(Guid restaurantId, Guid cashRegisterId, DateTime firstPeriodStartUtc);

    /// Every completed, non-superseded, non-voided order payment in the current
    /// cash register period (from GetCurrentPeriodStartUtcAsync up to toUtc),
    /// joined with its order, invoice, payment-method presentation, transaction
    /// log entry and (for DSFinV-K export) guest count — oldest first, for the
    /// Cash Register tab's per-payment expandable tiles.
    Task<IReadOnlyList<OverviewPayment>> GetCurrentPaymentsAsync(Guid restaurantId, Guid cashRegisterId, DateTime firstPeriodStartUtc, DateTime toUtc);
}
