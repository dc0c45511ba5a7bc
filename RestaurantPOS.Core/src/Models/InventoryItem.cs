using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Insumo del inventario; las ventas lo descuentan por receta o directamente.
/// </summary>
public class InventoryItem
{
    public int Id { get; set; }
    public Guid GlobalId { get; set; } = Guid.NewGuid();

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    public int UnitId { get; set; } = 1;
    [ForeignKey(nameof(UnitId))]
    public virtual Unit Unit { get; set; } = null!;

    /// <summary>Unit as free text, from before units were a table; shown when Unit is not loaded.</summary>
    public string LegacyUnit { get; set; } = string.Empty;

    [Column(TypeName = "decimal(10,3)")]
    public decimal CurrentStock { get; set; }
    [Column(TypeName = "decimal(10,3)")]
    public decimal MinimumStock { get; set; }
    [Column(TypeName = "decimal(16,8)")]
    public decimal CostPerUnit { get; set; }

    public bool IsArchived { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.Now;
}
