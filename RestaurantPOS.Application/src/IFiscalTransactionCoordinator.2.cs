/*
 * Coordinates three phases of a fiscal transaction: start from an order, finish from a payment,
 * and cancel by order id. Each takes a request time, and all three return a nullable transaction.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IFiscalTransactionCoordinator
{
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
