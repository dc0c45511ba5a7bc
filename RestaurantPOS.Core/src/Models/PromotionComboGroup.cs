/*
 * One combo group: a quantity, which defaults to 1, and the product ids it covers.
 */
namespace RestaurantPOS.Core.Models;

public sealed class PromotionComboGroup
{
    public int Quantity { get; set; } = 1;
    public List<int> ProductIds { get; set; } = new();
}
