using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Promoción de venta. Las listas de productos y categorías se guardan como texto y las lee el
/// analizador de reglas de promociones; PromotionSchedule decide si aplica en un momento dado.
/// </summary>
public class Promotion
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public PromotionType Type { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Inclusive whole days; null leaves that end open.</summary>
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    /// <summary>Days in English or Spanish ("Mon,Tue" or "lunes,martes"); null or blank means every day.</summary>
    public string? ValidDays { get; set; }
    /// <summary>Time window; a start after the end crosses midnight.</summary>
    public TimeSpan? StartTime { get; set; }
    public TimeSpan? EndTime { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal DiscountValue { get; set; }
    public int BuyQuantity { get; set; }
    public int PayQuantity { get; set; }
    public bool IsAutomatic { get; set; }

    public string? ApplicableProductIds { get; set; }
    public string? ApplicableProductQuantities { get; set; }
    public string? ApplicableCategoryIds { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
