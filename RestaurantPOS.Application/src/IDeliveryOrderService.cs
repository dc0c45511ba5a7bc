using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IDeliveryOrderService
{
    /// <summary>
    /// Returns null when no delivery order with this id is found for the given restaurant.
    /// </summary>
    Task<DeliveryOrder?> GetByIdAsync(Guid restaurantId, Guid deliveryOrderId);
    Task<DeliveryOrder?> GetByOrderIdAsync(Guid restaurantId, Guid orderId);
    Task<IEnumerable<DeliveryOrder>> GetActiveAsync(Guid restaurantId);

    /// <summary>
    /// Unlike the other members, CreateAsync takes no restaurant id. Zone id and zone name are
    /// optional and default to null, with calculation mode None.
    /// </summary>
    Task<DeliveryOrder> CreateAsync(
        Guid orderId,
        Guid customerId,
        decimal deliveryFee,
        int estimatedDeliveryMinutes,
        DeliveryPaymentType paymentType,
        DeliveryPaymentProvider paymentProvider,
        DeliveryCalculationMode deliveryCalculationMode = DeliveryCalculationMode.Route,
        Guid? deliveryZoneId = null,
        string? deliveryZoneName = null);

    /// Attaches a (new or editing) customer to an existing delivery order —
    /// customer creation and editing stays in the POS UI, this just links/updates.
    Task UpdateCustomerAsync(Guid restaurantId, Guid deliveryOrderId, Guid customerId);
    Task UpdatePaymentAsync(Guid restaurantId, Guid deliveryOrderId, DeliveryPaymentType paymentType, DeliveryPaymentProvider paymentProvider);
    /// <summary>
    /// A null driverId is accepted, so an order can be left without a driver.
    /// </summary>
    Task AssignDriverAsync(Guid restaurantId, Guid deliveryOrderId, Guid? driverId);
    Task UpdateStatusAsync(Guid restaurantId, Guid deliveryOrderId, DeliveryStatus status);
    Task CancelAsync(Guid restaurantId, Guid deliveryOrderId);

    /// Closes a pay-on-delivery order: records the delivery payment (method
    /// from the chosen payment setup — cash or card) and completes the order.
    /// The core's payment path also assembles the customer display. For Cash
    /// pass the cash the staff received (change = cashReceived – total);
    /// ignored otherwise.
    Task<Payment> CompletePayOnDeliveryAsync(Guid restaurantId, Guid deliveryOrderId, decimal? cashReceived = null);

    Task MarkConfirmationSentAsync(Guid restaurantId, Guid deliveryOrderId);
}
