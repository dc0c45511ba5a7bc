using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>Numbered business (hospitality) receipts, one per payment.</summary>
public interface IBusinessReceiptService
{
    Task<BusinessReceipt?> GetByPaymentIdAsync(Guid paymentId);
    Task<BusinessReceipt> CreateAsync(Guid paymentId, string customerName, string customerAddress, DateTime serviceDate);
}
