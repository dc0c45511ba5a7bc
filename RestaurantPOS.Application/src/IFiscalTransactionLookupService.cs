/*
 * Looks up a fiscal transaction by its reference string, returning a lookup result.
 */
namespace RestaurantPOS.Application;

public interface IFiscalTransactionLookupService
{
    Task<FiscalTransactionLookupResult> LookupAsync(
        string transactionReference,
        CancellationToken cancellationToken = default);
}
