/*
 * Contract for sending a delivery confirmation from the delivery order, order, payment and
 * restaurant, returning its outcome as a reservation notification result.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IDeliveryNotificationService
{
    Task<ReservationNotificationResult> SendConfirmationAsync(
        DeliveryOrder deliveryOrder,
        Order order,
        Payment payment,
        Restaurant restaurant,
        CancellationToken cancellationToken = default);
}
