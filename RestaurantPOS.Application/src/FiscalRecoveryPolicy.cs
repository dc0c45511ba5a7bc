namespace RestaurantPOS.Application;

/// <summary>
/// Determines the safest recovery action for an open fiscal transaction.
///
/// The policy intentionally does not execute recovery. It only decides whether
/// a provider query or an idempotent retry is appropriate.
/// </summary>
public static class FiscalRecoveryPolicy
{
    /// <summary>
    /// Determines the recovery action for an open fiscal transaction started
    /// while a payment was being recorded.
    /// </summary>
    public static FiscalRecoveryAction GetStartRecoveryAction(
        FiscalProviderCapabilities capabilities
    )
    {
        // Every decision first requires non-null capabilities that are ready for production.
        EnsureCapabilities(capabilities);

        // Lookup is preferred over any retry because asking the provider cannot change fiscal
        // state, while a retry can.
        if (capabilities.SupportsTransactionLookup)
        {
            return FiscalRecoveryAction.QueryProvider;
        }

        // RetryStart can be recommended here, but the executor never runs it automatically and
        // returns it as unresolved.
        if (capabilities.SupportsIdempotentStart)
        {
            return FiscalRecoveryAction.RetryStart;
        }

        // Without lookup or an idempotent retry, no automatic step is considered safe.
        return FiscalRecoveryAction.ManualIntervention;
    }

    /// <summary>
    /// Determines the recovery action for an open fiscal transaction after a
    /// paid order suffered an unknown finish outcome.
    /// </summary>
    public static FiscalRecoveryAction GetFinishRecoveryAction(
        FiscalProviderCapabilities capabilities
    )
    {
        EnsureCapabilities(capabilities);

        if (capabilities.SupportsTransactionLookup)
        {
            return FiscalRecoveryAction.QueryProvider;
        }

        // A finish is retried only when repeating it cannot produce a second fiscal completion.
        if (capabilities.SupportsIdempotentFinish)
        {
            return FiscalRecoveryAction.RetryFinish;
        }

        return FiscalRecoveryAction.ManualIntervention;
    }

    /// <summary>
    /// Determines the recovery action for an open fiscal transaction after a
    /// cancelled order suffered an unknown cancellation outcome.
    /// </summary>
    public static FiscalRecoveryAction GetCancelRecoveryAction(
        FiscalProviderCapabilities capabilities
    )
    {
        EnsureCapabilities(capabilities);

        if (capabilities.SupportsTransactionLookup)
        {
            return FiscalRecoveryAction.QueryProvider;
        }

        // A cancel is retried only when repeating it cannot produce a second fiscal completion.
        if (capabilities.SupportsIdempotentCancel)
        {
            return FiscalRecoveryAction.RetryCancel;
        }

        return FiscalRecoveryAction.ManualIntervention;
    }

    private static void EnsureCapabilities(
        FiscalProviderCapabilities capabilities
    )
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        FiscalProviderReadiness
            .EnsureProductionReady(capabilities);
    }
}
