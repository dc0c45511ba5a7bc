/*
 * Declares payment lookups by payment id, by order, for an order's latest payment, and for a
 * restaurant between two timestamps. It also declares payment of an order by method, with cash
 * received optional, and tip and split variants.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IPaymentService
{
    Task<Payment?> GetByIdAsync(Guid id);

    Task<IEnumerable<Payment>> GetByOrderIdAsync(Guid orderId);

    Task<Payment?> GetLatestByOrderIdAsync(Guid orderId);

    Task<IEnumerable<Payment>> GetByRestaurantAndDateRangeAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc);

    /// <summary>
    /// Only this overload has no default body, so it is the one payment path every implementer must
    /// provide.
    /// </summary>
    Task<Payment> ProcessPaymentAsync(Guid orderId, PaymentMethod method, decimal? cashReceived = null);

    /// <summary>
    /// The tip and split overloads throw NotSupportedException unless an implementer overrides
    /// them.
    /// </summary>
    Task<Payment> ProcessPaymentAsync(Guid orderId, PaymentMethod method, decimal? cashReceived, TipPaymentRequest tip) =>
        throw new NotSupportedException("Tip payment is not supported by this payment service.");
    Task<Payment> ProcessSplitPaymentAsync(Guid orderId, IReadOnlyCollection<SplitPaymentItem> items, PaymentMethod method, decimal? cashReceived = null) =>
        throw new NotSupportedException("Split payment is not supported by this payment service.");
    Task<Payment> ProcessSplitPaymentAsync(Guid orderId, IReadOnlyCollection<SplitPaymentItem> items, PaymentMethod method, decimal? cashReceived, TipPaymentRequest tip) =>
        throw new NotSupportedException("Split tip payment is not supported by this payment service.");
}
