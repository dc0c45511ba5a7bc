/*
 * Retrieves a started-transaction result for a given operation id, with cancellation.
 */
namespace RestaurantPOS.Application;

public interface IFiscalStartOperationLookupService
{
    Task<FiscalTransactionStarted> LookupStartedByOperationIdAsync(
        Guid operationId,
        CancellationToken cancellationToken = default);
}
