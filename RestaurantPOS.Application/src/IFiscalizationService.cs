/*
 * Turns a fiscalization request into a fiscalization result asynchronously.
 */
namespace RestaurantPOS.Application;

public interface IFiscalizationService
{
    Task<FiscalizationResult> FiscalizeAsync(FiscalizationRequest request, CancellationToken cancellationToken = default);
}
