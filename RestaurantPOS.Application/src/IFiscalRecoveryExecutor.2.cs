/*
 * Carries out one recovery assessment under the given provider capabilities and returns an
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
