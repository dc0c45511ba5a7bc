/*
 * Reconciles an order's pending fiscal start with what the fiscal provider reports for that
 * start's operation id. RecoverAsync loads the pending record from the intent store and checks
 * that it is still PendingStart, has a non-empty operation id and belongs to the configured
 * provider. It then asks the lookup service whether the provider started a transaction under that
 * id. No pending record yields null, and no provider confirmation yields an unresolved result. A
 * confirmed start is validated and then promoted through the same intent store, and the promoted
 * transaction comes back as resolved.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed class FiscalPendingStartRecoveryService
{
    private readonly IFiscalStartIntentStore _startIntentStore;
    private readonly IFiscalStartOperationLookupService _operationLookup;
    private readonly IFiscalProviderIdentity _providerIdentity;

    public FiscalPendingStartRecoveryService(
        IFiscalStartIntentStore startIntentStore,
        IFiscalStartOperationLookupService operationLookup,
        IFiscalProviderIdentity providerIdentity)
    {
        _startIntentStore =
            startIntentStore
            ?? throw new ArgumentNullException(nameof(startIntentStore));

        _operationLookup =
            operationLookup
            ?? throw new ArgumentNullException(nameof(operationLookup));

        _providerIdentity =
            providerIdentity
            ?? throw new ArgumentNullException(nameof(providerIdentity));
    }

    /// <summary>
    /// Returns null when nothing is pending, an unresolved result when the provider cannot confirm
    /// the start, and a resolved result after promotion. Inconsistent data throws
    /// InvalidOperationException instead of producing a result.
    /// </summary>
    public async Task<FiscalPendingStartRecoveryResult?> RecoverAsync(
        Guid orderId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (orderId == Guid.Empty)
        {
            throw new ArgumentException(
                "Order id is required.",
                nameof(orderId));
        }

        FiscalTransaction? pending =
            await _startIntentStore
                .GetPendingStartByOrderIdAsync(orderId, cancellationToken);

        if (pending is null)
        {
            return null;
        }

        // The status is checked even though the record came from a pending-start query, so a
        // record in any other state stops recovery instead of being promoted.
        if (pending.Status != FiscalTransactionStatus.PendingStart)
        {
            throw new InvalidOperationException(
                "The fiscal start operation is not pending.");
        }

        if (pending.OperationId is null ||
            pending.OperationId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "The pending fiscal start operation does not have a valid operation id.");
        }

        // Both names pass through the same trim before an ordinal comparison, so " ProviderA "
        // matches "ProviderA", but "providera" does not.
        string providerName =
            NormalizeProvider(_providerIdentity.ProviderName);

        if (!string.Equals(
                NormalizeProvider(pending.Provider),
                providerName,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The pending fiscal start belongs to a different provider.");
        }

        Guid operationId =
            pending.OperationId.Value;

        FiscalTransactionStarted? observed =
            await _operationLookup
                .LookupStartedByOperationIdAsync(
                    operationId,
                    cancellationToken);

        // A missing provider record is not an error here: the pending transaction is returned
        // unchanged with IsResolved false, and the store is not touched.
        if (observed is null)
        {
            return new FiscalPendingStartRecoveryResult(
                Transaction: pending,
                IsResolved: false,
                Message:
                    "The provider could not confirm a started fiscal transaction. Manual recovery is required.");
        }

        // The observed start must belong to the same provider as the pending record before its
        // data can be used for promotion.
        if (!string.Equals(
                NormalizeProvider(observed.Provider),
                providerName,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The provider lookup result does not match the pending fiscal start provider.");
        }

        if (string.IsNullOrWhiteSpace(
                observed.TransactionReference))
        {
            throw new InvalidOperationException(
                "The provider lookup returned an invalid transaction reference.");
        }

        // Any Kind other than Utc is rejected, including Unspecified, so timestamps with ambiguous
        // offsets are never stored.
        if (observed.StartedAtUtc.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException(
                "The provider lookup returned a non-UTC start timestamp.");
        }

        // The caller's token is not passed on, so a cancellation request after the provider has
        // confirmed the start cannot interrupt the promotion partway.
        FiscalTransaction started =
            await _startIntentStore
                .PromotePendingStartAsync(
                    operationId,
                    observed,
                    CancellationToken.None);

        return new FiscalPendingStartRecoveryResult(
            Transaction: started,
            IsResolved: true,
            Message:
                "The pending fiscal start was reconciled with the provider.");
    }

    /// <summary>
    /// Throws instead of returning an empty string, so a blank name on the configured identity, the
    /// pending record or the observed result aborts recovery.
    /// </summary>
    private static string NormalizeProvider(string provider)
    {
        if (string.IsNullOrWhiteSpace(provider))
        {
            throw new InvalidOperationException(
                "Fiscal provider identity is missing.");
        }

        return provider.Trim();
    }
}
