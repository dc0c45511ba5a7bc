/*
 * Drives an order's fiscal transaction through start, finish and cancel, each stamped with the
 * time of the request.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IFiscalTransactionCoordinator
{
    /// <summary>
    /// Each step returns the stored transaction or null, so callers must handle a missing result.
    /// </summary>
    Task<FiscalTransaction?> StartAsync(
        Order order,
        DateTime requestedAtUtc,
        CancellationToken cancellationToken = default);

    Task<FiscalTransaction?> FinishAsync(
        Payment payment,
        DateTime requestedAtUtc,
        CancellationToken cancellationToken = default);

    Task<FiscalTransaction?> CancelAsync(
        Guid orderId,
        DateTime requestedAtUtc,
        CancellationToken cancellationToken = default);
}
