/*
 * A fiscal record for an order from a named provider, with a status, timestamps, transaction
 * number, signature counter and value, and device serial numbers.
 */
namespace RestaurantPOS.Domain;

public class FiscalTransaction
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public Guid OrderId { get; set; }
    public Guid? OperationId { get; set; }
    public string Provider { get; set; } = "";
    public string? TransactionReference { get; set; }
    public FiscalTransactionStatus Status { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Nullable, unlike StartedAtUtc and CreatedAtUtc.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
    public string? TransactionNumber { get; set; }
    public string? SignatureCounter { get; set; }
    public string? SignatureValue { get; set; }
    public string? RecordingSystemSerialNumber { get; set; }
    public string? TseSerialNumber { get; set; }
}
