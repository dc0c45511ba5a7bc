/*
 * Runs the POS steps that involve fiscal recording: creating an order together with its first
 * item, taking a payment for an order, and cancelling an order, each returning its own workflow
 * result.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IFiscalPosWorkflow
{
    Task<Order> CreateOrderWithFirstItemAsync(
        Order order,
        OrderItem firstItem,
        CancellationToken cancellationToken = default);

    Task<FiscalPaymentWorkflowResult> ProcessPaymentAsync(
        Guid orderId,
        PaymentMethod method,
        decimal? cashReceived = null,
        CancellationToken cancellationToken = default);

    Task<FiscalCancellationWorkflowResult> CancelOrderAsync(
        Guid orderId,
        CancellationToken cancellationToken = default);
}
