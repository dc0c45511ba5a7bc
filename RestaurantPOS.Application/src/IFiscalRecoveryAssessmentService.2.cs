/*
 * Produces recovery assessments for open transactions, either for all of a restaurant's or for one
 * order's. Both are shaped by the provider capabilities passed in.
 */
namespace RestaurantPOS.Application;

public interface IFiscalRecoveryAssessmentService
{
    Task<IReadOnlyList<FiscalRecoveryAssessment>> AssessOpenTransactionsAsync(
        Guid restaurantId,
        FiscalProviderCapabilities capabilities,
        CancellationToken cancellationToken = default);

    Task<FiscalRecoveryAssessment> AssessOpenTransactionAsync(
        Guid orderId,
        FiscalProviderCapabilities capabilities,
        CancellationToken cancellationToken = default);
}
