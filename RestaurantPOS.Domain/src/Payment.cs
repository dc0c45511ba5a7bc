/*
 * A payment on an order, and an audit entry recording a change to a payment. The entry holds
 * previous and new values for method, tip amount and tip recipient, with a reason and the acting
 * user.
 */
namespace RestaurantPOS.Domain;

public class Payment
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
    public DateTime PaidAt { get; set; }
    /// <summary>
    /// Both are nullable; nothing here ties them to Amount or Method.
    /// </summary>
    public decimal? CashReceived { get; set; }
    public decimal? ChangeAmount { get; set; }
    public decimal TipAmount { get; set; }
    public TipRecipient? TipRecipient { get; set; }
    public string CurrencyCode { get; set; } = "";
    public string? CreatedByName { get; set; }
    public int? ReceiptNumber { get; set; }
}

public class PaymentAuditEntry
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public Guid PaymentId { get; set; }
    public Guid OrderId { get; set; }
    public Guid? UserId { get; set; }
    public PaymentAuditAction Action { get; set; }
    public string? Reason { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Every previous and new value is nullable, so an entry need not fill each pair.
    /// </summary>
    public PaymentMethod? PreviousPaymentMethod { get; set; }
    public PaymentMethod? NewPaymentMethod { get; set; }
    public decimal? PreviousTipAmount { get; set; }
    public decimal? NewTipAmount { get; set; }
    public TipRecipient? PreviousTipRecipient { get; set; }
    public TipRecipient? NewTipRecipient { get; set; }
}
