namespace RestaurantPOS.Domain;

/// <summary>A product's picture, kept apart from the product row.</summary>
public class ProductImage
{
    public Guid ProductId { get; set; }
    public byte[] Data { get; set; } = [];
    public DateTime? UpdatedAtUtc { get; set; }
}
