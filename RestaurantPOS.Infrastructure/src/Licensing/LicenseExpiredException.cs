namespace RestaurantPOS.Infrastructure.Licensing;

/// <summary>
/// Thrown when the app tries to start new restaurant work while the subscription has
/// ended.
/// </summary>
public class LicenseExpiredException : InvalidOperationException
{
    /// <summary>
    /// The state is kept so callers can tell an expired subscription from a clock problem.
    /// </summary>
    public LicenseExpiredException(LicenseState state)
        : base("The subscription has ended: new orders, deliveries and reservations are not possible until it is renewed.")
    {
        State = state;
    }

    public LicenseState State { get; }
}
