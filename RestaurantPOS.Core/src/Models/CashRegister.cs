using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Turno de caja de una terminal: se abre con un fondo inicial y se cierra con el corte.
/// </summary>
public class CashRegister
{
    public int Id { get; set; }

    /// <summary>User who opened the shift.</summary>
    public int UserId { get; set; }
    public virtual User User { get; set; } = null!;

    public int? TerminalId { get; set; }
    public virtual Terminal? Terminal { get; set; }
    [MaxLength(20)]
    public string TerminalCodeSnapshot { get; set; } = string.Empty;

    /// <summary>Numbers the shifts that are open at the same time, starting at 1.</summary>
    public int SessionNumber { get; set; } = 1;

    public DateTime OpenedAt { get; set; } = DateTime.Now;
    /// <summary>Null while the shift is open.</summary>
    public DateTime? ClosedAt { get; set; }
    public int? ClosedByUserId { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal OpeningBalance { get; set; }
    /// <summary>Cash counted at the close; null until the shift is closed.</summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal? ClosingBalance { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal TotalCash { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal TotalCard { get; set; }
    /// <summary>Holds the transfer total of the shift.</summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal TotalMixed { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal TotalTips { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal Difference { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal TotalSold { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal TotalExpected { get; set; }

    [MaxLength(1000)]
    public string? Observations { get; set; }
}
