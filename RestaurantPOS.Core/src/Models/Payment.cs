using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Un cobro de un pedido; un pedido dividido o con pago mixto lleva varios.
/// </summary>
public class Payment
{
    public int Id { get; set; }

    public int OrderId { get; set; }
    public virtual Order Order { get; set; } = null!;

    /// <summary>Identifies the checkout that wrote the payment, so a retried checkout is not charged twice.</summary>
    public Guid? OperationId { get; set; }

    public int? CashierUserId { get; set; }
    [ForeignKey(nameof(CashierUserId))]
    public virtual User? Cashier { get; set; }

    public int? TerminalId { get; set; }
    [ForeignKey(nameof(TerminalId))]
    public virtual Terminal? Terminal { get; set; }
    [MaxLength(20)]
    public string TerminalCodeSnapshot { get; set; } = string.Empty;

    public int? LocalFolioNumber { get; set; }
    [MaxLength(30)]
    public string? LocalFolioText { get; set; }

    public int? CashRegisterId { get; set; }
    [ForeignKey(nameof(CashRegisterId))]
    public virtual CashRegister? CashRegister { get; set; }

    public bool IsCountedInCut { get; set; }

    /// <summary>Método de pago como texto ("Cash", "Card", "Mixed", "Transfer").</summary>
    [MaxLength(20)]
    public string PaymentMethod { get; set; } = string.Empty;

    [Column(TypeName = "decimal(10,2)")]
    public decimal Amount { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal CashAmount { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal CardAmount { get; set; }
    [Column(TypeName = "decimal(10,2)")]
    public decimal TransferAmount { get; set; }

    [MaxLength(80)]
    public string? ReferenceFolio { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal Tip { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
