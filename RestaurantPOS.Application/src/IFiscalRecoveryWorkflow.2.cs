/*
 * Pairs a preview step, which lists assessments for a restaurant's open transactions, with an
 * execution step for one assessment. The preview's element type is exactly what the execution step
 * accepts.
 */
namespace RestaurantPOS.Application;

public interface IFiscalRecoveryWorkflow
{
    Task<IReadOnlyList<FiscalRecoveryAssessment>> PreviewOpenTransactionsAsync(
        Guid restaurantId,
        FiscalProviderCapabilities capabilities,
        CancellationToken cancellationToken = default);

    Task<FiscalRecoveryExecutionResult> ExecuteAsync(
        FiscalRecoveryAssessment assessment,
        FiscalProviderCapabilities capabilities,
        CancellationToken cancellationToken = default);
}
