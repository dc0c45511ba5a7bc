/*
 * Declares the delivery-order operations: reading one, looking one up by its order, listing active
 * ones, creating one, and then changing its customer, payment, driver, status, cancellation or
 * confirmation flag. Every change after creation takes both a restaurant id and a delivery order
 * id.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IDeliveryOrderService
{
    Task<DeliveryOrder> GetByIdAsync(Guid restaurantId, Guid deliveryOrderId);
    /// <summary>
    /// Unlike GetByIdAsync, the result is nullable, so an order with no delivery record can come
    /// back as null.
    /// </summary>
    Task<DeliveryOrder?> GetByOrderIdAsync(Guid restaurantId, Guid orderId);
    Task<IEnumerable<DeliveryOrder>> GetActiveAsync(Guid restaurantId);

    /// <summary>
    /// Takes no restaurant id. Only the calculation mode, zone id and zone name have defaults:
    /// Normal, null and null.
    /// </summary>
    Task<DeliveryOrder> CreateAsync(
        Guid orderId,
        Guid customerId,
        decimal deliveryFee,
        int estimatedDeliveryMinutes,
        DeliveryPaymentType paymentType,
        DeliveryPaymentProvider paymentProvider,
        DeliveryCalculationMode deliveryCalculationMode = DeliveryCalculationMode.Normal,
        Guid? deliveryZoneId = null,
        string? deliveryZoneName = null);

    Task UpdateCustomerAsync(Guid restaurantId, Guid deliveryOrderId, Guid customerId);

    Task UpdatePaymentAsync(
        Guid restaurantId,
        Guid deliveryOrderId,
        DeliveryPaymentType paymentType,
        DeliveryPaymentProvider paymentProvider);

    /// <summary>
    /// driverId is nullable, so the signature admits null as the driver value.
    /// </summary>
    Task AssignDriverAsync(Guid restaurantId, Guid deliveryOrderId, Guid? driverId);
    Task UpdateStatusAsync(Guid restaurantId, Guid deliveryOrderId, DeliveryStatus status);
    Task CancelAsync(Guid restaurantId, Guid deliveryOrderId);
    /// <summary>
    /// Returns a nullable Payment, and cashReceived defaults to null.
    /// </summary>
    Task<Payment?> CompletePayOnDeliveryAsync(Guid restaurantId, Guid deliveryOrderId, decimal? cashReceived = null);
    Task MarkConfirmationSentAsync(Guid restaurantId, Guid deliveryOrderId);
}
