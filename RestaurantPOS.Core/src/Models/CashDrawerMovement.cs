/*
 * Entity row for one manual cash movement. It can be linked to a terminal, a cash register, the
 * user who created it and the user who authorized it. Each nullable id pairs with the virtual
 * navigation property that names it in its ForeignKey attribute.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Supervised manual cash movement associated with a specific cash register.
/// </summary>
public class CashDrawerMovement
{
    public int Id { get; set; }
    public int? TerminalId { get; set; }
    public int? CashRegisterId { get; set; }
    /// <summary>
    /// A new row is a Deposit unless the caller sets another movement type.
    /// </summary>
    public CashDrawerMovementType Type { get; set; } = CashDrawerMovementType.Deposit;

    /// <summary>
    /// The decimal(10,2) column keeps two decimal places and at most eight digits before the point.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal Amount { get; set; }

    [MaxLength(500)] public string Reason { get; set; } = string.Empty;
    [MaxLength(20)] public string TerminalCodeSnapshot { get; set; } = string.Empty;
    public int? CreatedByUserId { get; set; }
    public int? AuthorizedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [ForeignKey(nameof(TerminalId))]
    public virtual Terminal? Terminal { get; set; }

    [ForeignKey(nameof(CashRegisterId))]
    public virtual CashRegister? CashRegister { get; set; }

    [ForeignKey(nameof(CreatedByUserId))]
    public virtual User? CreatedByUser { get; set; }

    [ForeignKey(nameof(AuthorizedByUserId))]
    public virtual User? AuthorizedByUser { get; set; }
}
