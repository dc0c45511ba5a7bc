/*
 * Fiscalizes one request and returns the result, with optional cancellation.
 */
namespace RestaurantPOS.Application;

public interface IFiscalizationService
{
    Task<FiscalizationResult> FiscalizeAsync(
        FiscalizationRequest request,
        CancellationToken cancellationToken = default);
}
