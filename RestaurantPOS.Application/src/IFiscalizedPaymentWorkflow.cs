/*
 * Takes payment for an order by method, with an optional cash amount, and returns the fiscalized
 * payment result.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IFiscalizedPaymentWorkflow
{
    Task<FiscalizedPaymentResult> ProcessAsync(
        Guid orderId,
        PaymentMethod method,
        decimal? cashReceived = null,
        CancellationToken cancellationToken = default);
}
