/*
 * A restaurant's menu product: three prices, a tax rate, a category by name with an optional id,
 * and free-text allergen, additive and label fields.
 */
namespace RestaurantPOS.Domain;

public class Product
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public string Name { get; set; } = "";
    public int? ProductNumber { get; set; }
    /// <summary>
    /// Price sits beside TakeAwayPrice and DeliveryPrice, the same three-way split that
    /// ProductPriceVariant holds for each variant.
    /// </summary>
    public decimal Price { get; set; }
    public decimal TakeAwayPrice { get; set; }
    public decimal DeliveryPrice { get; set; }
    public decimal TaxRate { get; set; }
    /// <summary>The category's name; CategoryId links the category row when there is one.</summary>
    public string Category { get; set; } = "";
    public Guid? CategoryId { get; set; }
    public bool IsAvailable { get; set; } = true;
    public bool IsDeleted { get; set; }
    /// <summary>
    /// Only a flag; the picture bytes live in a ProductImage row keyed by this product's Id.
    /// </summary>
    public bool HasImage { get; set; }
    public string? Description { get; set; }
    public string? Ingredients { get; set; }
    public string? Allergens { get; set; }
    public string? Additives { get; set; }
    public string? Labels { get; set; }
    public string? Barcode { get; set; }
}
