namespace RestaurantPOS.Application;

/// <summary>
/// Résultat du routage : coordonnées des points et itinéraire voiture.
/// </summary>
public sealed class DeliveryRouteResult
{
    /// <summary>
    /// Distance in kilometres and time in minutes, as the property names state. Init-only, so a
    /// result cannot change after creation.
    /// </summary>
    public double DistanceKilometers { get; init; }

    public double DrivingMinutes { get; init; }

    public double RestaurantLatitude { get; init; }

    public double RestaurantLongitude { get; init; }

    public double CustomerLatitude { get; init; }

    public double CustomerLongitude { get; init; }
}
