using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Drives one order's fiscal transaction through the configured provider and keeps each step in
/// the store: the intent is kept as a pending start before the provider is called, so a start
/// whose answer is lost can be reconciled by its operation id.
/// </summary>
public sealed class FiscalTransactionCoordinator : IFiscalTransactionCoordinator
{
    private readonly IFiscalTransactionService _provider;
    private readonly IFiscalProviderIdentity _identity;
    private readonly IFiscalTransactionStore _store;
    private readonly IFiscalStartIntentStore _intents;

    public FiscalTransactionCoordinator(
        IFiscalTransactionService provider,
        IFiscalProviderIdentity identity,
        IFiscalTransactionStore store,
        IFiscalStartIntentStore intents)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _intents = intents ?? throw new ArgumentNullException(nameof(intents));
    }

    /// <summary>
    /// An order that already has an open transaction keeps it; a pending start is retried under
    /// its own operation id, so the provider never opens a second transaction for one intent.
    /// </summary>
    public async Task<FiscalTransaction?> StartAsync(Order order, DateTime requestedAtUtc, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        var open = await _store.GetOpenByOrderIdAsync(order.Id, cancellationToken);
        if (open is not null)
            return open;

        var pending = await _intents.GetPendingStartByOrderIdAsync(order.Id, cancellationToken)
            ?? await _intents.CreatePendingStartAsync(order.Id, order.RestaurantId, _identity.ProviderName, Guid.NewGuid(), requestedAtUtc, cancellationToken);
        var operationId = pending.OperationId
            ?? throw new InvalidOperationException("The pending fiscal start has no operation id.");

        var started = await _provider.StartAsync(
            new FiscalTransactionStartRequest(order.Id, order.OrderNumber, order.RestaurantId, requestedAtUtc, operationId),
            cancellationToken);
        // The provider has opened the transaction: the local write is not cancelled any more.
        return await _intents.PromotePendingStartAsync(operationId, started, CancellationToken.None);
    }

    public async Task<FiscalTransaction?> FinishAsync(Payment payment, DateTime requestedAtUtc, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payment);
        var open = await RequireOpenAsync(payment.OrderId, cancellationToken);
        var completed = await _provider.FinishAsync(
            new FiscalTransactionFinishRequest(open.TransactionReference!, payment.Amount, payment.CurrencyCode, requestedAtUtc),
            cancellationToken);
        return await _store.SaveCompletedAsync(completed, CancellationToken.None);
    }

    public async Task<FiscalTransaction?> CancelAsync(Guid orderId, DateTime requestedAtUtc, CancellationToken cancellationToken = default)
    {
        var open = await RequireOpenAsync(orderId, cancellationToken);
        var completed = await _provider.CancelAsync(open.TransactionReference!, requestedAtUtc, cancellationToken);
        return await _store.SaveCompletedAsync(completed, CancellationToken.None);
    }

    private async Task<FiscalTransaction> RequireOpenAsync(Guid orderId, CancellationToken cancellationToken) =>
        await _store.GetOpenByOrderIdAsync(orderId, cancellationToken)
        ?? throw new InvalidOperationException("The order has no open fiscal transaction.");
}
