using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Core.Interfaces
{
    public interface IInventoryService
    {
        /// <summary>
        /// Processes inventory deductions for a completed sale.
        /// </summary>
        Task ProcessSaleAsync(Order order);

        /// <summary>
        /// Manually adjusts stock (e.g., waste, correction, purchase).
        /// </summary>
        Task AdjustStockAsync(int inventoryItemId, decimal quantity, TransactionType type, string? note = null, int? referenceId = null);
        
        /// <summary>
        /// Checks if there is sufficient stock for a product quantity.
        /// </summary>
        Task<bool> CheckStockAsync(int productId, int quantity);

        /// <summary>
        /// Validates whether the order can receive items without sending the exact
        /// stock shortages to the caller. Returns null when there is no shortage.
        /// </summary>
        Task<string?> ValidateOrderStockAsync(Order order);

    }
}
