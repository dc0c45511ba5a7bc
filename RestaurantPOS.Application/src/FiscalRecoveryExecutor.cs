/*
 * Carries out one recovery action, chosen earlier, for a fiscal transaction that is still open,
 * after re-checking the transaction and the provider capabilities. ExecuteAsync validates its
 * input and then dispatches on the recommended action. A provider query reconciles a
 * provider-confirmed completion into the local store, and finish and cancel retries go through the
 * transaction coordinator. Start retry and manual intervention return an unresolved result without
 * calling any dependency. On every path the checks finish before a service is asked to change
 * anything, so a failed check ends in an exception rather than a partial change. The class has no
 * mutable state beyond the four services set in the constructor.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Executes a previously assessed fiscal recovery action for an open fiscal transaction.
/// </summary>
/// <remarks>
/// This service depends only on recovery-specific fiscal operations so that it remains decoupled
/// from the production checkout and point-of-sale payment flow.
/// </remarks>
public sealed class FiscalRecoveryExecutor : IFiscalRecoveryExecutor
{
    /// <summary>
    /// Persists a provider-confirmed completion; only the provider-query path uses it.
    /// </summary>
    private readonly IFiscalTransactionStore _transactionStore;
    /// <summary>
    /// Performs the finish and cancel retries; the status of the transaction it returns decides
    /// IsResolved.
    /// </summary>
    private readonly IFiscalTransactionCoordinator _coordinator;
    /// <summary>
    /// Asks the provider for the current state of a transaction by its stored reference.
    /// </summary>
    private readonly IFiscalTransactionLookupService _lookupService;
    /// <summary>
    /// Supplies the latest payment for an order, which the finish retry hands to the coordinator.
    /// </summary>
    private readonly IPaymentService _paymentService;

    /// <summary>
    /// Each dependency is required and a null argument throws ArgumentNullException naming it, so
    /// the recovery methods never check these fields for null.
    /// </summary>
    public FiscalRecoveryExecutor(
        IFiscalTransactionStore transactionStore,
        IFiscalTransactionCoordinator coordinator,
        IFiscalTransactionLookupService lookupService,
        IPaymentService paymentService
    )
    {
        _transactionStore =
            transactionStore
            ?? throw new ArgumentNullException(nameof(transactionStore));

        _coordinator =
            coordinator
            ?? throw new ArgumentNullException(nameof(coordinator));

        _lookupService =
            lookupService
            ?? throw new ArgumentNullException(nameof(lookupService));

        _paymentService =
            paymentService
            ?? throw new ArgumentNullException(nameof(paymentService));
    }

    /// <summary>
    /// Executes the recovery action recommended by <paramref name="assessment" />.
    /// </summary>
    public async Task<FiscalRecoveryExecutionResult>
        ExecuteAsync(
            FiscalRecoveryAssessment assessment,
            FiscalProviderCapabilities capabilities,
            CancellationToken cancellationToken =
                default
        )
    {
        // Cancellation is honoured before any validation, and every check below completes before a
        // service is called.
        cancellationToken
            .ThrowIfCancellationRequested();

        ArgumentNullException
            .ThrowIfNull(
                assessment,
                nameof(assessment)
            );

        // Readiness is checked before the transaction is inspected, so an unready provider is
        // refused even for a well-formed assessment.
        FiscalProviderReadiness
            .EnsureProductionReady(
                capabilities
            );

        var transaction =
            assessment.FiscalTransaction
            ??
            throw new ArgumentException(
                "A fiscal transaction is required.",
                nameof(assessment)
            );

        // An empty Guid in any identifier is rejected because the finish and cancel paths load the
        // payment or cancel by OrderId.
        if (transaction.Id == Guid.Empty ||
            transaction.OrderId == Guid.Empty ||
            transaction.RestaurantId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "The fiscal recovery transaction is invalid."
            );
        }

        // Only Started transactions are recoverable; a Finished or Cancelled transaction is
        // refused even when the assessment still recommends an action.
        if (transaction.Status !=
            FiscalTransactionStatus.Started)
        {
            throw new InvalidOperationException(
                "Only open fiscal transactions can be recovered."
            );
        }

        // Provider and reference must both be non-blank, because the query path looks the
        // transaction up by reference and every identity check compares against these stored
        // values.
        if (string.IsNullOrWhiteSpace(
                transaction.Provider
            ) ||
            string.IsNullOrWhiteSpace(
                transaction.TransactionReference
            ))
        {
            throw new InvalidOperationException(
                "The fiscal transaction provider information is incomplete."
            );
        }

        // Both sides are trimmed and compared ignoring case, so "ProviderA " matches "providera";
        // a null ProviderName never matches and throws.
        if (!string.Equals(
                transaction.Provider.Trim(),
                capabilities.ProviderName?.Trim(),
                StringComparison.OrdinalIgnoreCase
            ))
        {
            throw new InvalidOperationException(
                "The fiscal provider capabilities do not match the stored transaction provider."
            );
        }

        // The executor never picks an action itself; it runs the one the assessment recommends.
        // RetryStart and ManualIntervention only report the transaction back as unresolved, and an
        // action value outside the five listed throws.
        return assessment.RecommendedAction switch
        {
            FiscalRecoveryAction.QueryProvider =>
                await QueryProviderAsync(
                    assessment,
                    capabilities,
                    cancellationToken
                ),

            FiscalRecoveryAction.RetryFinish =>
                await RetryFinishAsync(
                    assessment,
                    capabilities,
                    cancellationToken
                ),

            FiscalRecoveryAction.RetryCancel =>
                await RetryCancelAsync(
                    assessment,
                    capabilities,
                    cancellationToken
                ),

            FiscalRecoveryAction.RetryStart =>
                ManualResult(
                    transaction,
                    assessment.RecommendedAction,
                    "Automatic start recovery is intentionally disabled."
                ),

            FiscalRecoveryAction.ManualIntervention =>
                ManualResult(
                    transaction,
                    assessment.RecommendedAction,
                    "Manual fiscal recovery is required."
                ),

            _ =>
                throw new InvalidOperationException(
                    "Unsupported fiscal recovery action."
                )
        };
    }

    /// <summary>
    /// Resolves the transaction from the provider's own record. Only a Finished or Cancelled lookup
    /// with matching completion data changes local state; open, missing or unknown results leave
    /// the stored transaction as it is and report IsResolved false.
    /// </summary>
    private async Task<FiscalRecoveryExecutionResult>
        QueryProviderAsync(
            FiscalRecoveryAssessment assessment,
            FiscalProviderCapabilities capabilities,
            CancellationToken cancellationToken
        )
    {
        var transaction =
            assessment.FiscalTransaction;

        // Refused before the lookup is attempted, so a provider without lookup support is never
        // queried.
        if (!capabilities.SupportsTransactionLookup)
        {
            throw new InvalidOperationException(
                "The fiscal provider does not support transaction lookup."
            );
        }

        var lookup =
            await _lookupService
                .LookupAsync(
                    transaction.TransactionReference,
                    cancellationToken
                );

        // A null lookup result throws instead of being treated as NotFound.
        ArgumentNullException
            .ThrowIfNull(
                lookup,
                nameof(lookup)
            );

        // The lookup must name the same provider and reference before its status is trusted.
        EnsureLookupIdentity(
            transaction,
            lookup
        );

        switch (lookup.Status)
        {
            case FiscalProviderTransactionStatus.Finished:
            case FiscalProviderTransactionStatus.Cancelled:
            {
                // A completed status without completion data is refused, since there would be
                // nothing to save.
                var completion =
                    lookup.CompletedTransaction
                    ??
                    throw new InvalidOperationException(
                        "The provider reported a completed transaction without completion data."
                    );

                // The completion is checked against the stored transaction first and then the
                // provider status against the local order; for example a provider Finished result
                // for an order whose status is Cancelled throws, and nothing is saved.
                EnsureCompletionMatches(
                    transaction,
                    lookup.Status,
                    completion
                );

                EnsureProviderCompletionMatchesOrderState(
                    assessment,
                    lookup.Status
                );

                // Saved with CancellationToken.None so that, once the completion has passed every
                // check, a cancellation request cannot interrupt the local save; the result
                // carries the transaction the store returns.
                var resolved =
                    await _transactionStore
                        .SaveCompletedAsync(
                            completion,
                            CancellationToken.None
                        );

                return new FiscalRecoveryExecutionResult(
                    FiscalRecoveryAction.QueryProvider,
                    resolved,
                    true,
                    lookup.Status,
                    "Provider completion was reconciled locally."
                );
            }

            // Open, missing and unknown states keep the original transaction and report IsResolved
            // false, passing the provider status through for the caller.
            case FiscalProviderTransactionStatus.Started:
                return new FiscalRecoveryExecutionResult(
                    FiscalRecoveryAction.QueryProvider,
                    transaction,
                    false,
                    lookup.Status,
                    "The provider transaction is still open."
                );

            case FiscalProviderTransactionStatus.NotFound:
                return new FiscalRecoveryExecutionResult(
                    FiscalRecoveryAction.QueryProvider,
                    transaction,
                    false,
                    lookup.Status,
                    "The provider transaction was not found."
                );

            case FiscalProviderTransactionStatus.Unknown:
                return new FiscalRecoveryExecutionResult(
                    FiscalRecoveryAction.QueryProvider,
                    transaction,
                    false,
                    lookup.Status,
                    "The provider transaction state is unknown."
                );

            // Any other provider status value throws instead of being reported as unresolved.
            default:
                throw new InvalidOperationException(
                    "Unsupported provider transaction status."
                );
        }
    }

    /// <summary>
    /// Re-sends the finish for a paid order through the coordinator, which relies on the provider
    /// accepting a repeated finish.
    /// </summary>
    private async Task<FiscalRecoveryExecutionResult>
        RetryFinishAsync(
            FiscalRecoveryAssessment assessment,
            FiscalProviderCapabilities capabilities,
            CancellationToken cancellationToken
        )
    {
        var transaction =
            assessment.FiscalTransaction;

        if (!capabilities.SupportsIdempotentFinish)
        {
            throw new InvalidOperationException(
                "The fiscal provider does not support idempotent finish."
            );
        }

        // The assessment must show a paid order with a payment; otherwise this throws before the
        // payment service is called.
        if (assessment.OrderStatus !=
                OrderStatus.Paid ||
            !assessment.HasPayment)
        {
            throw new InvalidOperationException(
                "Finish recovery requires a paid order with a payment."
            );
        }

        var payment =
            await _paymentService
                .GetLatestByOrderIdAsync(
                    transaction.OrderId
                );

        if (payment is null)
        {
            throw new InvalidOperationException(
                "The payment required for fiscal finish recovery was not found."
            );
        }

        // The payment is loaded by the transaction's OrderId and then checked to belong to that
        // order, so a payment for another order is never used to finish this transaction.
        if (payment.OrderId != transaction.OrderId)
        {
            throw new InvalidOperationException(
                "The recovery payment does not belong to the fiscal transaction order."
            );
        }

        var resolved =
            await _coordinator
                .FinishAsync(
                    payment,
                    DateTime.UtcNow,
                    cancellationToken
                );

        // Resolved only when the coordinator returns a Finished transaction; any other status,
        // such as still Started, gives false. ProviderStatus is null because the provider was not
        // queried.
        return new FiscalRecoveryExecutionResult(
            FiscalRecoveryAction.RetryFinish,
            resolved,
            resolved.Status ==
                FiscalTransactionStatus.Finished,
            null,
            "Idempotent fiscal finish retry completed."
        );
    }

    /// <summary>
    /// Mirrors the finish retry for cancellations. It requires idempotent cancel support and a
    /// Cancelled order, cancels by OrderId without a payment, and counts as resolved only when the
    /// returned transaction is Cancelled.
    /// </summary>
    private async Task<FiscalRecoveryExecutionResult>
        RetryCancelAsync(
            FiscalRecoveryAssessment assessment,
            FiscalProviderCapabilities capabilities,
            CancellationToken cancellationToken
        )
    {
        var transaction =
            assessment.FiscalTransaction;

        if (!capabilities.SupportsIdempotentCancel)
        {
            throw new InvalidOperationException(
                "The fiscal provider does not support idempotent cancellation."
            );
        }

        if (assessment.OrderStatus !=
            OrderStatus.Cancelled)
        {
            throw new InvalidOperationException(
                "Cancel recovery requires a cancelled order."
            );
        }

        var resolved =
            await _coordinator
                .CancelAsync(
                    transaction.OrderId,
                    DateTime.UtcNow,
                    cancellationToken
                );

        return new FiscalRecoveryExecutionResult(
            FiscalRecoveryAction.RetryCancel,
            resolved,
            resolved.Status ==
                FiscalTransactionStatus.Cancelled,
            null,
            "Idempotent fiscal cancellation retry completed."
        );
    }

    /// <summary>
    /// Builds the unresolved result for actions the executor does not perform automatically; there
    /// is no provider status because nothing was queried.
    /// </summary>
    private static FiscalRecoveryExecutionResult
        ManualResult(
            FiscalTransaction transaction,
            FiscalRecoveryAction action,
            string message
        )
    {
        return new FiscalRecoveryExecutionResult(
            action,
            transaction,
            false,
            null,
            message
        );
    }

    /// <summary>
    /// Stored values are compared as stored, while the lookup's values are trimmed. Provider names
    /// ignore case, but references must match exactly, so "abc" and "ABC" count as different
    /// transactions; a null lookup value never matches.
    /// </summary>
    private static void EnsureLookupIdentity(
        FiscalTransaction transaction,
        FiscalTransactionLookupResult lookup
    )
    {
        if (!string.Equals(
                transaction.Provider,
                lookup.Provider?.Trim(),
                StringComparison.OrdinalIgnoreCase
            ))
        {
            throw new InvalidOperationException(
                "The provider lookup result does not match the stored fiscal provider."
            );
        }

        if (!string.Equals(
                transaction.TransactionReference,
                lookup.TransactionReference?.Trim(),
                StringComparison.Ordinal
            ))
        {
            throw new InvalidOperationException(
                "The provider lookup transaction reference does not match the stored transaction."
            );
        }
    }

    /// <summary>
    /// Cross-checks the provider's completion against the local order: Finished needs a paid order
    /// with a payment, and Cancelled needs a cancelled order. Any other status throws, though the
    /// query path only calls this with those two.
    /// </summary>
    private static void
        EnsureProviderCompletionMatchesOrderState(
            FiscalRecoveryAssessment assessment,
            FiscalProviderTransactionStatus providerStatus
        )
    {
        switch (providerStatus)
        {
            case FiscalProviderTransactionStatus.Finished:
                if (assessment.OrderStatus !=
                        OrderStatus.Paid ||
                    !assessment.HasPayment)
                {
                    throw new InvalidOperationException(
                        "A finished fiscal transaction requires a paid order with a payment."
                    );
                }

                return;

            case FiscalProviderTransactionStatus.Cancelled:
                if (assessment.OrderStatus !=
                    OrderStatus.Cancelled)
                {
                    throw new InvalidOperationException(
                        "A cancelled fiscal transaction requires a cancelled order."
                    );
                }

                return;

            default:
                throw new InvalidOperationException(
                    "The provider completion state cannot be reconciled with the order."
                );
        }
    }

    /// <summary>
    /// Verifies the completion record before it is saved. The expected local status comes from the
    /// provider status: Finished maps to Finished and any other value to Cancelled, and only those
    /// two reach this method.
    /// </summary>
    private static void EnsureCompletionMatches(
        FiscalTransaction transaction,
        FiscalProviderTransactionStatus providerStatus,
        FiscalTransactionCompleted completion
    )
    {
        var expectedStatus =
            providerStatus ==
            FiscalProviderTransactionStatus.Finished
                ? FiscalTransactionStatus.Finished
                : FiscalTransactionStatus.Cancelled;

        if (completion.Status != expectedStatus)
        {
            throw new InvalidOperationException(
                "The provider completion status does not match the lookup status."
            );
        }

        if (!string.Equals(
                transaction.Provider,
                completion.Provider?.Trim(),
                StringComparison.OrdinalIgnoreCase
            ))
        {
            throw new InvalidOperationException(
                "The provider completion does not match the stored fiscal provider."
            );
        }

        if (!string.Equals(
                transaction.TransactionReference,
                completion.TransactionReference?.Trim(),
                StringComparison.Ordinal
            ))
        {
            throw new InvalidOperationException(
                "The provider completion transaction reference does not match the stored transaction."
            );
        }

        // The start time must equal the stored one exactly, so a completion for a different start
        // under the same reference is refused.
        if (completion.StartedAtUtc !=
            transaction.StartedAtUtc)
        {
            throw new InvalidOperationException(
                "The provider completion start time does not match the stored transaction."
            );
        }

        // A completion time equal to the start time is accepted; only a completion time earlier
        // than the start throws.
        if (completion.CompletedAtUtc <
            completion.StartedAtUtc)
        {
            throw new InvalidOperationException(
                "The provider completion time is invalid."
            );
        }
    }
}
