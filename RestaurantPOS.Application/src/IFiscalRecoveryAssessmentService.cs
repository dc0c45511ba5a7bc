/*
 * Assesses open fiscal transactions for recovery, either all of a restaurant's or one order's,
 * judged against the provider's capabilities.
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
