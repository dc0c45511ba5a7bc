/*
 * Pays an order by method with optional cash received and returns a fiscalized payment result.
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
