using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Registra todos los movimientos de stock (entradas, salidas, mermas).
/// </summary>
public class InventoryTransaction
{
    public int Id { get; set; }

    public TransactionType Type { get; set; }

    public int InventoryItemId { get; set; }

    /// <summary>
    /// Three decimals hold fractional stock quantities; the direction comes from Type.
    /// </summary>
    [Column(TypeName = "decimal(10,3)")]
    public decimal Quantity { get; set; }

    public DateTime Date { get; set; } = DateTime.Now;

    /// <summary>Referencia: OrderId o CompraId asociado.</summary>
    public int? ReferenceId { get; set; }

    /// <summary>ID of the sale line when this transaction is linked to a specific order item.</summary>
    public int? OrderItemId { get; set; }

    [MaxLength(200)]
    public string? Note { get; set; }

    // Navigation
    [ForeignKey(nameof(InventoryItemId))]
    public virtual InventoryItem InventoryItem { get; set; } = null!;
}
