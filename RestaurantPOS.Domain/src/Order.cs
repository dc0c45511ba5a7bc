/*
 * An order and its lines. Subtotal, discount and total are computed from Items on each read and
 * are never stored as fields.
 */
namespace RestaurantPOS.Domain;

public class Order
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public int OrderNumber { get; set; }
    public int? CashPeriodOrderNumber { get; set; }
    public Guid? TableId { get; set; }
    public int? TableNumber { get; set; }
    public OrderType Type { get; set; }
    public OrderStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public DateTime? ReadyAt { get; set; }
    public bool IsPreOrder { get; set; }
    public string? CreatedByName { get; set; }
    public decimal DiscountPercentage { get; set; }
    public int? CancelledBonNumber { get; set; }
    public List<OrderItem> Items { get; set; } = [];

    // Worked out from the lines on every read, so they always match them.
    public decimal SubtotalAmount => Items.Sum(i => i.TotalPrice);
    /// <summary>
    /// The discount is a percentage of the subtotal, rounded by MoneyRounding. Example: 15% of
    /// 33.35 is 5.0025, which rounds to 5.00 with two decimals, so TotalAmount is 28.35. A
    /// percentage of 0 gives no discount.
    /// </summary>
    public decimal DiscountAmount => MoneyRounding.Round(SubtotalAmount * DiscountPercentage / 100m);
    public decimal TotalAmount => SubtotalAmount - DiscountAmount;
}
