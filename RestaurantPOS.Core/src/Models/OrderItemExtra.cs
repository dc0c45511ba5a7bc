using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Extra elegido en una línea de pedido, con el precio que tenía al venderse.
/// </summary>
public class OrderItemExtra
{
    public int Id { get; set; }

    public int OrderItemId { get; set; }
    public virtual OrderItem OrderItem { get; set; } = null!;

    public int ExtraId { get; set; }
    public virtual Extra Extra { get; set; } = null!;

    public int? ExtraGroupId { get; set; }
    public virtual ExtraGroup? ExtraGroup { get; set; }

    public int Quantity { get; set; } = 1;

    [Column(TypeName = "decimal(10,2)")]
    public decimal UnitPrice { get; set; }
}
