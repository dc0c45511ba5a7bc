/*
 * Join entity stating how much of one inventory item a single extra uses; Quantity is stored as
 * decimal(10,3), keeping three decimal places.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

public class ExtraIngredient
{
    public int Id { get; set; }

    public int ExtraId { get; set; }

    public int InventoryItemId { get; set; }

    [Column(TypeName = "decimal(10,3)")]
    public decimal Quantity { get; set; }

    // Navigation properties
    [ForeignKey(nameof(ExtraId))]
    public virtual Extra Extra { get; set; } = null!;

    [ForeignKey(nameof(InventoryItemId))]
    public virtual InventoryItem InventoryItem { get; set; } = null!;
}
