using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Cuenta o pedido de venta: en mesa, cuenta de bar, para llevar o venta externa.
/// </summary>
public class Order
{
    public int Id { get; set; }

    /// <summary>
    /// Null for orders that have no table, such as bar accounts; the other tables of a joined
    /// order come from LinkedTables.
    /// </summary>
    public int? TableId { get; set; }
    public virtual Table? Table { get; set; }

    public int UserId { get; set; }
    public virtual User User { get; set; } = null!;

    public int? CustomerId { get; set; }
    public virtual Customer? Customer { get; set; }

    public OrderStatus Status { get; set; } = OrderStatus.Open;
    public OrderServiceMode ServiceMode { get; set; } = OrderServiceMode.Table;
    public OrderCancellationLevel CancellationLevel { get; set; } = OrderCancellationLevel.None;

    [MaxLength(120)]
    public string AccountLabel { get; set; } = string.Empty;

    /// <summary>
    /// Set when this order was merged into another one; the target keeps the items.
    /// </summary>
    public int? MergedIntoOrderId { get; set; }
    public virtual Order? MergedIntoOrder { get; set; }

    /// <summary>Identifies the operation that created the order, so a retry does not save it twice.</summary>
    public Guid? OperationId { get; set; }

    public bool IsExternalSale { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal Subtotal { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal Tax { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal Total { get; set; }

    public OrderDiscountType DiscountType { get; set; } = OrderDiscountType.None;
    [Column(TypeName = "decimal(10,2)")]
    public decimal DiscountValue { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal DiscountAmount { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal PromotionDiscountAmount { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? ClosedAt { get; set; }

    [Timestamp]
    public byte[] RowVersion { get; set; } = null!;

    public virtual ICollection<OrderItem> OrderItems { get; set; } = new List<OrderItem>();
    public virtual ICollection<Payment> Payments { get; set; } = new List<Payment>();
    public virtual ICollection<OrderTableLink> LinkedTables { get; set; } = new List<OrderTableLink>();
}
