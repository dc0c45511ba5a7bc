/*
 * Fiscal transaction provider that signs nothing and only tracks transactions in memory under the
 * provider name "NO-OP". StartAsync validates the request and issues a new reference, recording
 * the request's UTC time as the start time. A repeated start with the same operation id returns
 * the earlier reference and time. FinishAsync and CancelAsync validate their input, look up an
 * open reference, remove it and return a result whose status is Finished or Cancelled. The two
 * dictionaries are instance state, so a reference is known only to the instance that issued it.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed class NoOpFiscalTransactionService : IFiscalTransactionService, IFiscalProviderIdentity
{
    private const string ProviderNameValue = "NO-OP";

    /// <summary>
    /// Maps each start operation id to the reference it produced; finish and cancel do not remove
    /// entries here.
    /// </summary>
    private readonly Dictionary<Guid, string> _operationReferences = [];
    /// <summary>
    /// Open transactions keyed by reference, holding the UTC start time; finish and cancel remove
    /// the entry.
    /// </summary>
    private readonly Dictionary<string, DateTime> _transactions = [];

    public string ProviderName => ProviderNameValue;

    public Task<FiscalTransactionStarted> StartAsync(
        FiscalTransactionStartRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(request);

        if (request.OrderId == Guid.Empty)
            throw new ArgumentException("Order id is required.", nameof(request));

        if (request.OrderNumber <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "Order number must be greater than zero.");

        if (request.RestaurantId == Guid.Empty)
            throw new ArgumentException("Restaurant id is required.", nameof(request));

        EnsureUtc(request.RequestedAtUtc, nameof(request.RequestedAtUtc));

        if (request.OperationId == Guid.Empty)
            throw new ArgumentException("Operation id is required.", nameof(request));

        // Replay of an operation id returns the stored start time, not this request's timestamp.
        if (_operationReferences.TryGetValue(request.OperationId, out var existingReference))
        {
            var existingStartedAt = _transactions[existingReference];

            return Task.FromResult(new FiscalTransactionStarted(
                ProviderNameValue,
                existingReference,
                existingStartedAt));
        }

        // Format "N" gives 32 hex digits without hyphens.
        var transactionReference = Guid.NewGuid().ToString("N");
        _transactions.Add(transactionReference, request.RequestedAtUtc);
        _operationReferences.Add(request.OperationId, transactionReference);

        return Task.FromResult(new FiscalTransactionStarted(
            ProviderNameValue,
            transactionReference,
            request.RequestedAtUtc));
    }

    public Task<FiscalTransactionCompleted> FinishAsync(
        FiscalTransactionFinishRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(request);
        // Trimming lets " abc " match the stored "abc".
        var transactionReference = NormalizeReference(request.TransactionReference);

        if (request.Amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "Amount must be greater than zero.");

        // 12.345 rounds to 12.34 and differs, so it throws; 12.30 rounds to 12.30 and passes,
        // since decimal equality ignores trailing zeros.
        if (decimal.Round(request.Amount, 2, MidpointRounding.ToEven) != request.Amount)
            throw new ArgumentException("Amount cannot have more than two decimal places.", nameof(request));

        // Called only to validate; the normalized code is not used in the result.
        NormalizeCurrency(request.CurrencyCode);
        EnsureUtc(request.RequestedAtUtc, nameof(request.RequestedAtUtc));

        // An unknown reference and one already finished or cancelled both end up here.
        if (!_transactions.TryGetValue(transactionReference, out var startedAt))
            throw new InvalidOperationException("Fiscal transaction was not started.");

        // Removal closes the transaction, so a second finish or cancel on the same reference
        // throws.
        _transactions.Remove(transactionReference);

        // The start time comes from StartAsync and the completion time from this request; the
        // other optional fields are null.
        return Task.FromResult(new FiscalTransactionCompleted(
            FiscalTransactionStatus.Finished,
            ProviderNameValue,
            transactionReference,
            null,
            startedAt,
            request.RequestedAtUtc,
            null,
            null,
            null,
            null));
    }

    public Task<FiscalTransactionCompleted> CancelAsync(
        string transactionReference,
        DateTime requestedAtUtc,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var normalized = NormalizeReference(transactionReference);
        EnsureUtc(requestedAtUtc, nameof(requestedAtUtc));

        // Same lookup as FinishAsync, so cancelling a finished transaction throws.
        if (!_transactions.TryGetValue(normalized, out var startedAt))
            throw new InvalidOperationException("Fiscal transaction was not started.");

        _transactions.Remove(normalized);

        return Task.FromResult(new FiscalTransactionCompleted(
            FiscalTransactionStatus.Cancelled,
            ProviderNameValue,
            normalized,
            null,
            startedAt,
            requestedAtUtc,
            null,
            null,
            null,
            null));
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only references and returns the rest trimmed.
    /// </summary>
    private static string NormalizeReference(string transactionReference)
    {
        if (string.IsNullOrWhiteSpace(transactionReference))
            throw new ArgumentException("Transaction reference is required.", nameof(transactionReference));

        return transactionReference.Trim();
    }

    /// <summary>
    /// Trims and upper-cases, then requires exactly three characters: " usd " becomes "USD", and
    /// "us" throws; the characters are not checked to be letters.
    /// </summary>
    private static string NormalizeCurrency(string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode))
            throw new ArgumentException("Currency code is required.", nameof(currencyCode));

        var normalized = currencyCode.Trim().ToUpperInvariant();
        if (normalized.Length != 3)
            throw new ArgumentException("Currency code must contain exactly three characters.", nameof(currencyCode));

        return normalized;
    }

    /// <summary>
    /// Only DateTimeKind.Utc passes; Local and Unspecified both throw.
    /// </summary>
    private static void EnsureUtc(DateTime value, string parameterName)
    {
        if (value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Timestamp must be UTC.", parameterName);
    }
}
