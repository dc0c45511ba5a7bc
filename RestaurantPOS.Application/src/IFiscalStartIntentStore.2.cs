/*
 * Records a fiscal start as pending before a started result exists, tagged with an operation id
 * and request time. It then promotes the pending record once a started result is available;
 * pending starts can be read back by order or by restaurant.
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
    /// Takes an operation id, the same kind of value given to CreatePendingStartAsync, together
    /// with the started result.
    /// </summary>
    Task<FiscalTransaction> PromotePendingStartAsync(
        Guid operationId,
        FiscalTransactionStarted started,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle an order with no pending start.
    /// </summary>
    Task<FiscalTransaction?> GetPendingStartByOrderIdAsync(
        Guid orderId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FiscalTransaction>> GetPendingStartsByRestaurantIdAsync(
        Guid restaurantId,
        CancellationToken cancellationToken = default);
}
