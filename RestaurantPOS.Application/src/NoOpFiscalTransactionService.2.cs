/*
 * Simulates a fiscal transaction provider in memory under the name "NO-OP". StartAsync validates a
 * start request and issues a random reference. FinishAsync and CancelAsync validate their input
 * and close a started transaction. Two dictionaries hold the shared state: one maps operation id
 * to reference, and the other maps each open reference to its start time. Start must come before
 * Finish or Cancel for a reference, and either of those removes the reference, so a second Finish
 * or Cancel throws InvalidOperationException.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed class NoOpFiscalTransactionService : IFiscalTransactionService, IFiscalProviderIdentity
{
    private const string ProviderNameValue = "NO-OP";
    /// <summary>
    /// Entries are only ever added, so an operation id stays mapped to its reference after that
    /// transaction closes.
    /// </summary>
    private readonly Dictionary<Guid, string> _operationReferences = [];
    /// <summary>
    /// Holds a reference only while its transaction is open.
    /// </summary>
    private readonly Dictionary<string, DateTime> _transactions = [];
    public string ProviderName => ProviderNameValue;

    public Task<FiscalTransactionStarted> StartAsync(
        FiscalTransactionStartRequest request,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before any validation, so a canceled token wins over a bad
        // request.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(request);
        if (request.OrderId == Guid.Empty) throw new ArgumentException("Order id is required.", nameof(request));
        if (request.OrderNumber <= 0) throw new ArgumentOutOfRangeException(nameof(request), "Order number must be greater than zero.");
        if (request.RestaurantId == Guid.Empty) throw new ArgumentException("Restaurant id is required.", nameof(request));
        // The Kind must be Utc. A Local or Unspecified value is rejected even if its clock time is
        // correct.
        EnsureUtc(request.RequestedAtUtc, nameof(request.RequestedAtUtc));
        if (request.OperationId == Guid.Empty) throw new ArgumentException("Operation id is required.", nameof(request));
        // Duplicate operations return the provider's already-issued reference without mutating state.
        if (_operationReferences.TryGetValue(request.OperationId, out var existingReference))
        {
            var startedAtUtc = _transactions[existingReference];
            return Task.FromResult(new FiscalTransactionStarted(ProviderNameValue, existingReference, startedAtUtc));
        }
        // The "N" format gives 32 hex digits with no hyphens, so issued references contain no
        // whitespace.
        var reference = Guid.NewGuid().ToString("N");
        _transactions.Add(reference, request.RequestedAtUtc);
        _operationReferences.Add(request.OperationId, reference);
        return Task.FromResult(new FiscalTransactionStarted(ProviderNameValue, reference, request.RequestedAtUtc));
    }

    public Task<FiscalTransactionCompleted> FinishAsync(
        FiscalTransactionFinishRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(request);
        // The reference is trimmed, so " abc " finds a transaction stored as "abc".
        var reference = NormalizeReference(request.TransactionReference);
        if (request.Amount <= 0) throw new ArgumentOutOfRangeException(nameof(request), "Amount must be greater than zero.");
        // For example, 12.345 rounds to 12.34 and is rejected. Decimal equality ignores trailing
        // zeros, so 12.300 equals 12.30 and passes.
        if (decimal.Round(request.Amount, 2, MidpointRounding.ToEven) != request.Amount)
        {
            throw new ArgumentException("Amount cannot have more than two decimal places.", nameof(request));
        }
        // The normalized value is discarded; this call only validates. "usd" passes and "EURO"
        // fails the three-character check.
        NormalizeCurrency(request.CurrencyCode);
        EnsureUtc(request.RequestedAtUtc, nameof(request.RequestedAtUtc));
        // An unknown reference, or one already finished or canceled, fails here.
        if (!_transactions.TryGetValue(reference, out var startedAtUtc))
            throw new InvalidOperationException("Fiscal transaction was not started.");
        _transactions.Remove(reference);
        // Passes the stored start time and the request time; the other optional fields are null.
        return Task.FromResult(new FiscalTransactionCompleted(FiscalTransactionStatus.Completed, ProviderNameValue, reference, null, startedAtUtc, request.RequestedAtUtc, null, null, null, null));
    }

    public Task<FiscalTransactionCompleted> CancelAsync(
        string transactionReference,
        DateTime requestedAtUtc,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancel checks no amount or currency, only the reference and the timestamp.
        var reference = NormalizeReference(transactionReference);
        EnsureUtc(requestedAtUtc, nameof(requestedAtUtc));
        if (!_transactions.TryGetValue(reference, out var startedAtUtc))
            throw new InvalidOperationException("Fiscal transaction was not started.");
        _transactions.Remove(reference);
        return Task.FromResult(new FiscalTransactionCompleted(FiscalTransactionStatus.Canceled, ProviderNameValue, reference, null, startedAtUtc, requestedAtUtc, null, null, null, null));
    }
    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace reference, and otherwise returns it
    /// trimmed.
    /// </summary>
    private static string NormalizeReference(string transactionReference)
    {
        if (string.IsNullOrWhiteSpace(transactionReference))
            throw new ArgumentException("Transaction reference is required.", nameof(transactionReference));
        return transactionReference.Trim();
    }
    private static string NormalizeCurrency(string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode)) throw new ArgumentException("Currency code is required.", nameof(currencyCode));
        var value = currencyCode.Trim().ToUpperInvariant();
        if (value.Length != 3) throw new ArgumentException("Currency code must contain exactly three characters.", nameof(currencyCode));
        return value;
    }
    private static void EnsureUtc(DateTime value, string parameterName)
    { if (value.Kind != DateTimeKind.Utc) throw new ArgumentException("Timestamp must be UTC.", parameterName); }
}
