using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>The provider's answer to a start: its reference for the new transaction.</summary>
public sealed record FiscalTransactionStarted(string Provider, string TransactionReference, DateTime StartedAtUtc);

public sealed record FiscalTransactionFinishRequest(
    string TransactionReference,
    decimal Amount,
    string CurrencyCode,
    DateTime RequestedAtUtc);

/// <summary>A finished or cancelled transaction with the signature data the provider returned.</summary>
public sealed record FiscalTransactionCompleted(
    FiscalTransactionStatus Status,
    string Provider,
    string TransactionReference,
    string? TransactionNumber,
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    string? SignatureCounter,
    string? SignatureValue,
    string? RecordingSystemSerialNumber,
    string? TseSerialNumber);

/// <summary>The state a provider reports for a transaction looked up by its reference.</summary>
public enum FiscalProviderTransactionStatus { Unknown, NotFound, Started, Finished, Cancelled }

/// <summary>
/// What the provider reported; CompletedTransaction carries the completion when the status is
/// Finished or Cancelled.
/// </summary>
public sealed record FiscalTransactionLookupResult(
    string Provider,
    string TransactionReference,
    FiscalProviderTransactionStatus Status,
    FiscalTransactionCompleted? CompletedTransaction);

public enum FiscalRecoveryAction { QueryProvider, RetryStart, RetryFinish, RetryCancel, ManualIntervention }
