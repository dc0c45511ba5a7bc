using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>Previews and applies a bulk price change ("Update prices for all").</summary>
public interface IPriceChangeService
{
    /// <summary>
    /// Computes the rows for a request; ApplyAsync takes the same request, so a preview and an
    /// apply can share one request object.
    /// </summary>
    Task<IReadOnlyList<PriceChangeRow>> PreviewAsync(Guid restaurantId, PriceChangeRequest request);
    Task<int> ApplyAsync(Guid restaurantId, PriceChangeRequest request);
}

/// <summary>Which price list(s) a bulk change applies to ("Update prices for all").</summary>
[Flags]
public enum PriceTargets
{
    /// <summary>
    /// Bit flags, so targets combine with |; for example Restaurant | Delivery is 5, and None
    /// selects no price list.
    /// </summary>
    None = 0,
    Restaurant = 1 << 0,  // all restaurant-internal variants
    TakeAway = 1 << 1,
    Delivery = 1 << 2,
    /// <summary>All three price kinds.</summary>
    All = Restaurant | TakeAway | Delivery,
}

/// <summary>How the change computes the new price.</summary>
public enum PriceChangeMode
{
    /// <summary>Adjust by a percentage, rounded half-up to a whole currency unit (44.50+10% → 49).</summary>
    Percent,
    /// <summary>Adjust by a flat amount (whole units), floored at 0.</summary>
    Amount,
    /// <summary>Set to an absolute amount.</summary>
    SetTo,
}
