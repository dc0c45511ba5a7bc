/*
 * Its two methods take the same inputs as the assessment service's restaurant-wide call and the
 * recovery executor, pairing a preview with executing one chosen assessment.
 */
namespace RestaurantPOS.Application;

public interface IFiscalRecoveryWorkflow
{
    Task<IReadOnlyList<FiscalRecoveryAssessment>> PreviewOpenTransactionsAsync(Guid restaurantId, FiscalProviderCapabilities capabilities, CancellationToken cancellationToken = default);
    Task<FiscalRecoveryExecutionResult> ExecuteAsync(FiscalRecoveryAssessment assessment, FiscalProviderCapabilities capabilities, CancellationToken cancellationToken = default);
}
