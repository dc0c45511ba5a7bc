/*
 * Pairs a processed payment with the outcome of fiscalizing it.
 */
namespace RestaurantPOS.Application;

public sealed record FiscalizedPaymentResult(
    Domain.Payment Payment,
    FiscalizationResult Fiscalization);
