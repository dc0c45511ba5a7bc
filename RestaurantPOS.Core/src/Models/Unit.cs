using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Unidad de medida. ConversionFactor pasa a la unidad base del mismo Type ("Peso", "Volumen",
/// "Unidad").
/// </summary>
public class Unit
{
    public int Id { get; set; }

    [Required]
    [MaxLength(50)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [MaxLength(10)]
    public string Abbreviation { get; set; } = string.Empty;

    [Required]
    [MaxLength(20)]
    public string Type { get; set; } = string.Empty;

    public bool IsBaseUnit { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ConversionFactor { get; set; } = 1;
}
