namespace RestaurantPOS.Domain;

public class OrderItem
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ProductPriceVariantId { get; set; }
    public string ProductName { get; set; } = "";
    public string ProductNumber { get; set; } = "";
    public string VariantLabel { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TotalPrice => UnitPrice * Quantity;
    public decimal? TaxRate { get; set; }
    /// <summary>The chosen add-ons as display text, stored with the line.</summary>
    public string AddOns { get; set; } = "";
    /// <summary>The add-on options chosen when the line is added; input only, not stored.</summary>
    public IReadOnlyCollection<Guid> AddOnOptionIds { get; set; } = [];
}
