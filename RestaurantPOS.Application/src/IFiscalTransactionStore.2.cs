/*
 * Persists started and completed results as FiscalTransaction records and reads them back by order
 * or by restaurant. Saving a start needs the order and restaurant ids alongside the result, while
 * saving a completion takes only the completed result.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IFiscalTransactionStore
{
    Task<FiscalTransaction> SaveStartedAsync(
        Guid orderId,
        Guid restaurantId,
        FiscalTransactionStarted started,
        CancellationToken cancellationToken = default);

    Task<FiscalTransaction> SaveCompletedAsync(
        FiscalTransactionCompleted completed,
        CancellationToken cancellationToken = default);

    Task<FiscalTransaction?> GetByOrderIdAsync(
        Guid orderId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both order lookups return nullable results. This one is the open-only variant, matching the
    /// restaurant-wide open list below.
    /// </summary>
    Task<FiscalTransaction?> GetOpenByOrderIdAsync(
        Guid orderId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FiscalTransaction>> GetOpenByRestaurantIdAsync(
        Guid restaurantId,
        CancellationToken cancellationToken = default);
}
