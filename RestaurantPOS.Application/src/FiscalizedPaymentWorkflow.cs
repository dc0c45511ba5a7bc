/*
 * Takes a payment for an existing order and then fiscalizes it, returning the payment together
 * with the fiscalization outcome. The order is loaded first, so a missing order stops the flow
 * before any money is taken. The fiscalization request combines the order's identity with the
 * amount, currency and time recorded on the payment.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed class FiscalizedPaymentWorkflow : IFiscalizedPaymentWorkflow
{
    private readonly IPaymentService _paymentService;
    private readonly IOrderService _orderService;
    private readonly IFiscalizationService _fiscalizationService;

    public FiscalizedPaymentWorkflow(
        IPaymentService paymentService,
        IOrderService orderService,
        IFiscalizationService fiscalizationService)
    {
        _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
        _orderService = orderService ?? throw new ArgumentNullException(nameof(orderService));
        _fiscalizationService = fiscalizationService ?? throw new ArgumentNullException(nameof(fiscalizationService));
    }

    public async Task<FiscalizedPaymentResult> ProcessAsync(
        Guid orderId,
        PaymentMethod method,
        decimal? cashReceived = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var order = await _orderService.GetByIdAsync(orderId);
        if (order == null)
        {
            // Thrown before the payment service is called, so an unknown order never gets a
            // payment.
            throw new InvalidOperationException("Order was not found.");
        }

        var payment = await _paymentService.ProcessPaymentAsync(orderId, method, cashReceived);

        // Once the payment is taken, cancellation is no longer honoured so that it is always
        // registered.
        cancellationToken = CancellationToken.None;

        // Amount, currency and time come from the payment rather than the order, so the fiscal
        // record matches what was charged.
        var fiscalizationRequest = new FiscalizationRequest(
            order.Id,
            order.OrderNumber,
            order.RestaurantId,
            payment.Amount,
            payment.CurrencyCode,
            payment.PaidAt);

        var fiscalization = await _fiscalizationService.FiscalizeAsync(
            fiscalizationRequest,
            cancellationToken);

        // An exception from the fiscalization call propagates after the payment already exists.
        return new FiscalizedPaymentResult(payment, fiscalization);
    }
}
