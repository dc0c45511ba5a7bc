/*
 * Produces recovery recommendations for open fiscal transactions, either all of a restaurant's or
 * the one for an order, without changing any data. Both paths first require a production-ready
 * provider and then load open transactions. Each transaction is paired with its order, restaurant
 * ownership is checked, and the service asks whether a payment exists. DetermineAction maps order
 * status and payment presence to an action, deferring to FiscalRecoveryPolicy for paid or
 * cancelled orders. A missing order or a restaurant mismatch yields ManualIntervention
 * immediately, without a payment lookup.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// When the order could not be loaded, OrderStatus holds Open as a placeholder. HasPayment is false
/// whenever no payment lookup was made, so false does not always mean a payment was checked and
/// absent.
/// </summary>
public sealed record FiscalRecoveryAssessment(
    FiscalTransaction FiscalTransaction,
    OrderStatus OrderStatus,
    bool HasPayment,
    FiscalRecoveryAction RecommendedAction);

public sealed class FiscalRecoveryAssessmentService
    : IFiscalRecoveryAssessmentService
{
    private readonly IFiscalTransactionStore _fiscalTransactionStore;
    private readonly IOrderService _orderService;
    private readonly IPaymentService _paymentService;

    public FiscalRecoveryAssessmentService(
        IFiscalTransactionStore fiscalTransactionStore,
        IOrderService orderService,
        IPaymentService paymentService)
    {
        _fiscalTransactionStore =
            fiscalTransactionStore
            ?? throw new ArgumentNullException(nameof(fiscalTransactionStore));

        _orderService =
            orderService
            ?? throw new ArgumentNullException(nameof(orderService));

        _paymentService =
            paymentService
            ?? throw new ArgumentNullException(nameof(paymentService));
    }

    /// <summary>
    /// Returns an empty array when nothing is open. Otherwise it returns one assessment per open
    /// transaction, in store order, including transactions that need manual handling.
    /// </summary>
    public async Task<IReadOnlyList<FiscalRecoveryAssessment>> AssessOpenTransactionsAsync(
        Guid restaurantId,
        FiscalProviderCapabilities capabilities,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (restaurantId == Guid.Empty)
        {
            throw new ArgumentException(
                "Restaurant id is required.",
                nameof(restaurantId));
        }

        // The readiness check throws before any store read, so a non-production provider never
        // gets an assessment, even an empty one.
        FiscalProviderReadiness.EnsureProductionReady(capabilities);

        IReadOnlyList<FiscalTransaction> openTransactions =
            await _fiscalTransactionStore
                .GetOpenByRestaurantIdAsync(restaurantId, cancellationToken);

        if (openTransactions.Count == 0)
        {
            return Array.Empty<FiscalRecoveryAssessment>();
        }

        // Distinct lets several open transactions for the same order share one fetched order, and
        // the order service is queried once for the whole batch.
        Guid[] orderIds =
            openTransactions
                .Select(transaction => transaction.OrderId)
                .Distinct()
                .ToArray();

        IEnumerable<Order> orders =
            await _orderService.GetByIdsAsync(orderIds);

        Dictionary<Guid, Order> ordersById =
            orders.ToDictionary(order => order.Id);

        List<FiscalRecoveryAssessment> assessments =
            new(openTransactions.Count);

        foreach (FiscalTransaction transaction in openTransactions)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An open transaction whose order is not returned by the order service is still
            // reported, flagged for manual intervention.
            if (!ordersById.TryGetValue(transaction.OrderId, out Order? order))
            {
                assessments.Add(
                    new FiscalRecoveryAssessment(
                        FiscalTransaction: transaction,
                        OrderStatus: OrderStatus.Open,
                        HasPayment: false,
                        RecommendedAction: FiscalRecoveryAction.ManualIntervention));

                continue;
            }

            // Both the order and the transaction must match the requested restaurant. A
            // transaction for another restaurant surfaced by the store is flagged, not assessed.
            if (order.RestaurantId != restaurantId ||
                transaction.RestaurantId != restaurantId)
            {
                assessments.Add(
                    new FiscalRecoveryAssessment(
                        FiscalTransaction: transaction,
                        OrderStatus: order.Status,
                        HasPayment: false,
                        RecommendedAction: FiscalRecoveryAction.ManualIntervention));

                continue;
            }

            // Payments are looked up one transaction at a time, and the payment service receives
            // no cancellation token. The loop's token check sits between lookups.
            bool hasPayment =
                await _paymentService.GetLatestByOrderIdAsync(order.Id) is not null;

            FiscalRecoveryAction action =
                DetermineAction(
                    order.Status,
                    hasPayment,
                    capabilities);

            assessments.Add(
                new FiscalRecoveryAssessment(
                    FiscalTransaction: transaction,
                    OrderStatus: order.Status,
                    HasPayment: hasPayment,
                    RecommendedAction: action));
        }

        return assessments;
    }

    /// <summary>
    /// Returns null when the order has no open fiscal transaction. Unlike the bulk path, there is
    /// no restaurant id to check against.
    /// </summary>
    public async Task<FiscalRecoveryAssessment?> AssessOpenTransactionAsync(
        Guid orderId,
        FiscalProviderCapabilities capabilities,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (orderId == Guid.Empty)
        {
            throw new ArgumentException(
                "Order id is required.",
                nameof(orderId));
        }

        FiscalProviderReadiness.EnsureProductionReady(capabilities);

        FiscalTransaction? transaction =
            await _fiscalTransactionStore
                .GetOpenByOrderIdAsync(orderId, cancellationToken);

        if (transaction is null)
        {
            return null;
        }

        Order? order = await _orderService.GetByIdAsync(orderId);

        if (order is null)
        {
            return new FiscalRecoveryAssessment(
                FiscalTransaction: transaction,
                OrderStatus: OrderStatus.Open,
                HasPayment: false,
                RecommendedAction: FiscalRecoveryAction.ManualIntervention);
        }

        // Ownership is checked by comparing the order's restaurant with the transaction's
        // restaurant directly.
        if (order.RestaurantId != transaction.RestaurantId)
        {
            return new FiscalRecoveryAssessment(
                FiscalTransaction: transaction,
                OrderStatus: order.Status,
                HasPayment: false,
                RecommendedAction: FiscalRecoveryAction.ManualIntervention);
        }

        cancellationToken.ThrowIfCancellationRequested();

        bool hasPayment =
            await _paymentService.GetLatestByOrderIdAsync(orderId) is not null;

        FiscalRecoveryAction action =
            DetermineAction(
                order.Status,
                hasPayment,
                capabilities);

        return new FiscalRecoveryAssessment(
            FiscalTransaction: transaction,
            OrderStatus: order.Status,
            HasPayment: hasPayment,
            RecommendedAction: action);
    }

    /// <summary>
    /// Paid with a payment record gives the policy's finish action, and Cancelled gives its cancel
    /// action whether or not a payment exists. Paid without a payment, Open or any other status
    /// falls through to ManualIntervention.
    /// </summary>
    private static FiscalRecoveryAction DetermineAction(
        OrderStatus orderStatus,
        bool hasPayment,
        FiscalProviderCapabilities capabilities)
    {
        if (orderStatus == OrderStatus.Paid && hasPayment)
        {
            return FiscalRecoveryPolicy.GetFinishRecoveryAction(capabilities);
        }

        if (orderStatus == OrderStatus.Cancelled)
        {
            return FiscalRecoveryPolicy.GetCancelRecoveryAction(capabilities);
        }

        return FiscalRecoveryAction.ManualIntervention;
    }
}
