/*
 * Sends a delivery confirmation built from the delivery order, its order, payment and restaurant,
 * and returns the notification result.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IDeliveryNotificationService
{
    Task<ReservationNotificationResult> SendConfirmationAsync(DeliveryOrder deliveryOrder, Order order, Payment payment, Restaurant restaurant, CancellationToken cancellationToken = default);
}
