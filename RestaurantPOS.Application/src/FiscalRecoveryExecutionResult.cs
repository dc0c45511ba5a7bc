using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Represents the result returned after executing a fiscal recovery action.
/// </summary>
/// <param name="Action">
/// The recovery action that was executed.
/// </param>
/// <param name="FiscalTransaction">
/// The fiscal transaction affected by the recovery action.
/// </param>
/// <param name="IsResolved">
/// Indicates whether the fiscal recovery action completed successfully and the transaction was resolved.
/// </param>
/// <param name="ProviderStatus">
/// The transaction status reported by the fiscal provider, when available.
/// </param>
/// <param name="Message">
/// Additional human-readable information about the recovery execution result.
/// </param>
public sealed record FiscalRecoveryExecutionResult(
    FiscalRecoveryAction Action,
    FiscalTransaction FiscalTransaction,
    bool IsResolved,
    FiscalProviderTransactionStatus? ProviderStatus,
    string Message
);
