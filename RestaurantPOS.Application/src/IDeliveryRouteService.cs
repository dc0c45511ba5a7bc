/*
 * Resolves a route from a restaurant address to a customer address and returns a nullable result.
 */
namespace RestaurantPOS.Application;

public interface IDeliveryRouteService
{
    Task<DeliveryRouteResult?> GetRouteAsync(
        string restaurantAddress,
        string customerAddress,
        CancellationToken cancellationToken = default);
}
