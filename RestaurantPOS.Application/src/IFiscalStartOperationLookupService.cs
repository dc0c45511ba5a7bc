/*
 * Looks up a fiscal start by operation id; null when none is found.
 */
namespace RestaurantPOS.Application;

public interface IFiscalStartOperationLookupService
{
    Task<FiscalTransactionStarted?> LookupStartedByOperationIdAsync(
        Guid operationId,
        CancellationToken cancellationToken = default);
}
