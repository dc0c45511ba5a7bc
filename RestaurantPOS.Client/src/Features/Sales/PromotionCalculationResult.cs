/*
 * Holds the outcome of promotion pricing: the total discount, each applied promotion with its own
 * discount and detail text, and the promoted product ids.
 */
namespace RestaurantPOS.Client.Features.Sales;

public sealed class PromotionCalculationResult
{
    public decimal TotalDiscount { get; init; }
    public List<AppliedPromotionInfo> AppliedPromotions { get; init; } = new();
    public List<int> PromotedProductIds { get; init; } = new();
}

public sealed class AppliedPromotionInfo
{
    public int PromotionId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public decimal Discount { get; init; }
}
