/*
 * Records a fiscal start as pending before the provider has confirmed it, keyed by an operation
 * id, then promotes it once the provider's started data is known.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IFiscalStartIntentStore
{
    Task<FiscalTransaction> CreatePendingStartAsync(
        Guid orderId,
        Guid restaurantId,
        string provider,
        Guid operationId,
        DateTime requestedAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Promotion finds the pending record by operation id alone, so the id passed at creation must
    /// be kept until then.
    /// </summary>
    Task<FiscalTransaction> PromotePendingStartAsync(
        Guid operationId,
        FiscalTransactionStarted started,
        CancellationToken cancellationToken = default);

    Task<FiscalTransaction?> GetPendingStartByOrderIdAsync(
        Guid orderId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FiscalTransaction>> GetPendingStartsByRestaurantIdAsync(
        Guid restaurantId,
        CancellationToken cancellationToken = default);
}
