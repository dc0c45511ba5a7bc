namespace RestaurantPOS.Application;

/// Geocodes a restaurant and a customer address to coordinates and returns the
/// driving route between them (distance + duration); both the
/// radius-calculation and the route-display delivery modes use it. Failure
/// degrades to "no route" instead of throwing, so callers only have to check
/// IsAvailable.
public interface IDeliveryRouteService
{
    /// <summary>
    /// Both addresses are plain strings, not coordinates. Pass the token so a slow lookup can be
    /// abandoned.
    /// </summary>
    Task<DeliveryRouteResult> GetRouteAsync(
        string restaurantAddress,
        string customerAddress,
        CancellationToken cancellationToken = default);
}
