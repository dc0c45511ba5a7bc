/*
 * Fiscalization service that validates a request and, if every check passes, returns a
 * NotFiscalized result under the provider name "NO-OP" without contacting any service.
 */
namespace RestaurantPOS.Application;

public sealed class NoOpFiscalizationService : IFiscalizationService
{
    public Task<FiscalizationResult> FiscalizeAsync(
        FiscalizationRequest request,
        CancellationToken cancellationToken = default)
    {
        // The null check comes before the cancellation check, so a null request throws even when
        // cancellation is already requested.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Invalid requests surface as ArgumentException rather than as a NotFiscalized result.
        ValidateRequest(request);

        return Task.FromResult(FiscalizationResult.NotFiscalized("NO-OP"));
    }

    private static void ValidateRequest(FiscalizationRequest request)
    {
        if (request.OrderId == Guid.Empty)
        {
            throw new ArgumentException("Order ID is required.", nameof(request));
        }

        if (request.OrderNumber <= 0)
        {
            throw new ArgumentException(
                "Order number must be greater than zero.",
                nameof(request));
        }

        if (request.RestaurantId == Guid.Empty)
        {
            throw new ArgumentException("Restaurant ID is required.", nameof(request));
        }

        if (request.Amount <= 0)
        {
            throw new ArgumentException(
                "Fiscalization amount must be greater than zero.",
                nameof(request));
        }

        // 9.999 rounds to 10.00 and differs, so it throws; 10.50 passes.
        if (decimal.Round(request.Amount, 2, MidpointRounding.ToEven) != request.Amount)
        {
            throw new ArgumentException(
                "Fiscalization amount cannot have more than two decimal places.",
                nameof(request));
        }

        // A null code stays null through ?. and is rejected by the whitespace check; " eur "
        // becomes "EUR".
        var normalizedCurrencyCode = request.CurrencyCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalizedCurrencyCode) || normalizedCurrencyCode.Length != 3)
        {
            throw new ArgumentException(
                "A valid three-letter currency code is required.",
                nameof(request));
        }

        // Local and Unspecified timestamps are rejected.
        if (request.TransactionTimeUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(
                "Transaction time must be UTC.",
                nameof(request));
        }
    }
}
