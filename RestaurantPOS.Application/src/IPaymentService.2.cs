/*
 * Declares how payments are looked up by id, order, or restaurant and date range, and how an order
 * is paid, in full or split, with or without a tip. Only the lookups and the basic
 * ProcessPaymentAsync need an implementation; the tip and split overloads have default bodies that
 * throw NotSupportedException unless an implementation supplies its own.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IPaymentService
{
    Task<Payment> GetByIdAsync(Guid id);
    
    Task<IEnumerable<Payment>> GetByOrderIdAsync(Guid orderId);
    
    /// <summary>
    /// Unlike GetByIdAsync, the result is nullable, so callers must handle null.
    /// </summary>
    Task<Payment?> GetLatestByOrderIdAsync(Guid orderId);
    
    Task<IEnumerable<Payment>> GetByRestaurantAndDateRangeAsync(
        Guid restaurantId,
        DateTime fromUtc,
        DateTime toUtc);
    
    Task<Payment> ProcessPaymentAsync(
        Guid orderId,
        PaymentMethod method,
        decimal? cashReceived = null);

    /// <summary>
    /// This overload has no optional parameters, so a call with three or fewer arguments binds to
    /// the one above.
    /// </summary>
    Task<Payment> ProcessPaymentAsync(
        Guid orderId,
        PaymentMethod method,
        decimal? cashReceived,
        TipPaymentRequest? tip)
        => throw new NotSupportedException("Tip payment is not supported by this payment service.");

    /// <summary>
    /// Calls that leave out cashReceived bind here, not to the tip overload below.
    /// </summary>
    Task<Payment> ProcessSplitPaymentAsync(
        Guid orderId,
        IReadOnlyCollection<SplitPaymentItem> items,
        PaymentMethod method,
        decimal? cashReceived = null)
        => throw new NotSupportedException("Split payment is not supported by this payment service.");

    Task<Payment> ProcessSplitPaymentAsync(
        Guid orderId,
        IReadOnlyCollection<SplitPaymentItem> items,
        PaymentMethod method,
        decimal? cashReceived,
        TipPaymentRequest? tip)
        => throw new NotSupportedException("Split tip payment is not supported by this payment service.");
}
