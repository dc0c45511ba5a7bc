/*
 * A labelled price option for a product, with its own restaurant, take-away and delivery prices, a
 * sort position and an active flag.
 */
namespace RestaurantPOS.Domain;

public class ProductPriceVariant
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public string Label { get; set; } = "";
    public decimal RestaurantPrice { get; set; }
    public decimal TakeAwayPrice { get; set; }
    public decimal DeliveryPrice { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
