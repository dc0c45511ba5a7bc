/*
 * Request and result shapes for fiscalizing an order payment; a result always names its provider,
 * even when nothing was fiscalized and the number and time stay null.
 */
namespace RestaurantPOS.Application;

public sealed record FiscalizationRequest(
    Guid OrderId,
    int OrderNumber,
    Guid RestaurantId,
    decimal Amount,
    string CurrencyCode,
    DateTime TransactionTimeUtc);

public sealed record FiscalizationResult(
    bool IsFiscalized,
    string Provider,
    string? TransactionNumber,
    DateTime? FiscalizedAtUtc)
{
    public static FiscalizationResult NotFiscalized(string provider) =>
        new(false, provider, null, null);
}
