/*
 * Declares the reporting result types and the metrics service contract that fills them. It covers
 * a sales, cost and profit summary and the top products for a date range, cost and margin per
 * product, ingredient consumption for a range, and stock alerts. Most result types only hold
 * values that are set on them, but ProductCostMetric works out profit and margin from Price and
 * Cost.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Core.Interfaces
{
    public class MetricsSummary
    {
        public decimal TotalSales { get; set; }
        public decimal EstimatedCost { get; set; }
        public decimal EstimatedProfit { get; set; }
    }

    public class TopProductMetric
    {
        public string ProductName { get; set; } = string.Empty;
        public int QuantitySold { get; set; }
        public decimal Revenue { get; set; }
    }

    public class ProductCostMetric
    {
        public string ProductName { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public decimal Profit => Price - Cost;
        /// <summary>
        /// Margin is profit as a percentage of price, so a price of 10 and a cost of 6 give a
        /// profit of 4 and a margin of 40. A zero or negative price yields 0 instead of dividing by
        /// zero.
        /// </summary>
        public decimal MarginPercentage => Price > 0 ? (Profit / Price) * 100 : 0;
    }

    public class IngredientConsumptionMetric
    {
        public string IngredientName { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public decimal ConsumedQuantity { get; set; }
    }

    public class StockAlertMetric
    {
        public string IngredientName { get; set; } = string.Empty;
        public decimal CurrentStock { get; set; }
        public decimal MinimumStock { get; set; }
        public string Unit { get; set; } = string.Empty;
    }

    public interface IMetricsService
    {
        Task<MetricsSummary> GetSummaryAsync(DateTime startDate, DateTime endDate);
        Task<List<ProductCostMetric>> GetProductCostsAsync();
        Task<List<IngredientConsumptionMetric>> GetIngredientConsumptionAsync(DateTime startDate, DateTime endDate);
        Task<List<StockAlertMetric>> GetStockAlertsAsync();
        Task<List<TopProductMetric>> GetTopProductsAsync(DateTime startDate, DateTime endDate);
    }
}
