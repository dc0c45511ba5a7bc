/*
 * Persists fiscal transactions per order and restaurant, saving their started and completed states
 * and reading them back by order or restaurant.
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

    /// <summary>
    /// Completion carries no order id, so the completed data itself must identify which stored
    /// transaction it closes.
    /// </summary>
    Task<FiscalTransaction> SaveCompletedAsync(
        FiscalTransactionCompleted completed,
        CancellationToken cancellationToken = default);

    Task<FiscalTransaction?> GetByOrderIdAsync(
        Guid orderId,
        CancellationToken cancellationToken = default);

    Task<FiscalTransaction?> GetOpenByOrderIdAsync(
        Guid orderId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FiscalTransaction>> GetOpenByRestaurantIdAsync(
        Guid restaurantId,
        CancellationToken cancellationToken = default);
}
