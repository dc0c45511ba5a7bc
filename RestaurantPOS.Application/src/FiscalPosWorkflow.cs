/*
 * Runs order creation, payment and cancellation together with a fiscal transaction coordinator.
 * Each operation loads or creates the order and calls StartAsync with the current UTC time.
 * Payment and cancellation then perform the business change and close the fiscal transaction with
 * FinishAsync or CancelAsync. Failures before the business change propagate. Failures when closing
 * the fiscal transaction are caught and returned in the result, because by then the payment or
 * cancellation has already been carried out.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed class FiscalPosWorkflow : IFiscalPosWorkflow
{
    private readonly IOrderService _orderService;
    private readonly IPaymentService _paymentService;
    private readonly IFiscalTransactionCoordinator _fiscalCoordinator;

    public FiscalPosWorkflow(
        IOrderService orderService,
        IPaymentService paymentService,
        IFiscalTransactionCoordinator fiscalCoordinator)
    {
        _orderService =
            orderService ?? throw new ArgumentNullException(nameof(orderService));

        _paymentService =
            paymentService ?? throw new ArgumentNullException(nameof(paymentService));

        _fiscalCoordinator =
            fiscalCoordinator ?? throw new ArgumentNullException(nameof(fiscalCoordinator));
    }

    /// <summary>
    /// The order is persisted first and then reloaded by id, so the fiscal start sees the stored
    /// order. If the start throws, the order remains created without a fiscal start.
    /// </summary>
    public async Task<Order> CreateOrderWithFirstItemAsync(
        Order order,
        OrderItem firstItem,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(firstItem);

        await _orderService.CreateOrderWithFirstItemAsync(
            order,
            firstItem);

        // A cancellation observed here happens after the order exists, so the caller gets an
        // exception for an order that was already created.
        cancellationToken.ThrowIfCancellationRequested();

        Order? storedOrder =
            await _orderService.GetByIdAsync(order.Id);

        if (storedOrder is null)
        {
            throw new InvalidOperationException(
                "The created order could not be reloaded.");
        }

        await _fiscalCoordinator.StartAsync(
            storedOrder,
            DateTime.UtcNow,
            cancellationToken);

        return storedOrder;
    }

    /// <summary>
    /// The result carries the payment and either the finished fiscal transaction or the exception
    /// that FinishAsync raised, never both.
    /// </summary>
    public async Task<FiscalPaymentWorkflowResult> ProcessPaymentAsync(
        Guid orderId,
        PaymentMethod method,
        decimal? cashReceived = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (orderId == Guid.Empty)
        {
            throw new ArgumentException("Order id is required.", nameof(orderId));
        }

        Order? order = await _orderService.GetByIdAsync(orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        // The fiscal start precedes the payment, so if StartAsync throws, no payment is processed.
        await _fiscalCoordinator.StartAsync(
            order,
            DateTime.UtcNow,
            cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        Payment payment = await _paymentService.ProcessPaymentAsync(
            orderId,
            method,
            cashReceived);

        // From here a payment exists, so a finish failure is reported in the result's exception
        // field with a null fiscal transaction instead of being thrown. CancellationToken.None
        // keeps a late cancellation from abandoning the finish.
        try
        {
            FiscalTransaction fiscal =
                await _fiscalCoordinator.FinishAsync(
                    payment,
                    DateTime.UtcNow,
                    CancellationToken.None);

            return new FiscalPaymentWorkflowResult(payment, fiscal, null);
        }
        catch (Exception exception)
        {
            return new FiscalPaymentWorkflowResult(payment, null, exception);
        }
    }

    /// <summary>
    /// Mirrors ProcessPaymentAsync: fiscal start, order cancellation, then fiscal cancel, with any
    /// fiscal-cancel failure returned instead of thrown.
    /// </summary>
    public async Task<FiscalCancellationWorkflowResult> CancelOrderAsync(
        Guid orderId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (orderId == Guid.Empty)
        {
            throw new ArgumentException("Order id is required.", nameof(orderId));
        }

        Order? order = await _orderService.GetByIdAsync(orderId);

        if (order is null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        await _fiscalCoordinator.StartAsync(
            order,
            DateTime.UtcNow,
            cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        await _orderService.CancelOrderAsync(orderId);

        // The order is already cancelled at this point, so CancelAsync errors are returned
        // alongside the order id, and the caller's token is not forwarded.
        try
        {
            FiscalTransaction fiscal =
                await _fiscalCoordinator.CancelAsync(
                    orderId,
                    DateTime.UtcNow,
                    CancellationToken.None);

            return new FiscalCancellationWorkflowResult(orderId, fiscal, null);
        }
        catch (Exception exception)
        {
            return new FiscalCancellationWorkflowResult(orderId, null, exception);
        }
    }
}
