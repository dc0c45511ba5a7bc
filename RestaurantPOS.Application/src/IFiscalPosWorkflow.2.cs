/*
 * Declares the order steps that pass through fiscal handling: creating an order together with its
 * first item, paying an order by method with optional cash received, and cancelling an order. The
 * last two return workflow result objects.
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
