/*
 * Validates a fiscalization request and then reports it as not fiscalized under the provider name
 * "NO-OP", without contacting any provider or keeping state. An invalid request throws
 * ArgumentException naming request, and a canceled token throws before validation.
 */
namespace RestaurantPOS.Application;

/// <summary>
/// Inactive fiscalizer used until a provider-specific integration is configured.
/// </summary>
public sealed class NoOpFiscalizationService : IFiscalizationService
{
    public Task<FiscalizationResult> FiscalizeAsync(
        FiscalizationRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null request is rejected before cancellation is checked, which is the reverse of the
        // order used in NoOpFiscalTransactionService.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        ValidateRequest(request);

        // Valid input still returns a not-fiscalized result, never an error.
        return Task.FromResult(FiscalizationResult.NotFiscalized("NO-OP"));
    }

    /// <summary>
    /// Each check throws on the first failure, in this order: order id, order number, restaurant
    /// id, amount sign, amount precision, currency, and time kind.
    /// </summary>
    private static void ValidateRequest(FiscalizationRequest request)
    {
        if (request.OrderId == Guid.Empty)
        {
            throw new ArgumentException("Order ID is required.", nameof(request));
        }

        if (request.OrderNumber <= 0)
        {
            throw new ArgumentException("Order number must be greater than zero.", nameof(request));
        }

        if (request.RestaurantId == Guid.Empty)
        {
            throw new ArgumentException("Restaurant ID is required.", nameof(request));
        }

        if (request.Amount <= 0)
        {
            throw new ArgumentException("Fiscalization amount must be greater than zero.", nameof(request));
        }

        // This uses the same two-decimal rule as FinishAsync: 9.999 fails, and 10.00 passes.
        if (decimal.Round(request.Amount, 2, MidpointRounding.ToEven) != request.Amount)
        {
            throw new ArgumentException("Fiscalization amount cannot have more than two decimal places.", nameof(request));
        }

        // A null code stays null through the ?. chain and fails the whitespace check. " usd "
        // becomes "USD" and passes, but the normalized value is not kept.
        var normalizedCurrencyCode = request.CurrencyCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalizedCurrencyCode) || normalizedCurrencyCode.Length != 3)
        {
            throw new ArgumentException("A valid three-letter currency code is required.", nameof(request));
        }

        // Only the Kind is checked, not the clock value itself.
        if (request.TransactionTimeUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Transaction time must be UTC.", nameof(request));
        }
    }
}
