/*
 * Carries out one recovery assessment, given the fiscal provider's capabilities, and reports the
 * execution result.
 */
namespace RestaurantPOS.Application;

public interface IFiscalRecoveryExecutor
{
    Task<FiscalRecoveryExecutionResult> ExecuteAsync(
        FiscalRecoveryAssessment assessment,
        FiscalProviderCapabilities capabilities,
        CancellationToken cancellationToken = default);
}
