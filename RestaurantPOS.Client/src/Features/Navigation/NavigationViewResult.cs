namespace RestaurantPOS.Client.Features.Navigation;

/// <summary>
/// Represents the outcome of resolving navigation to a concrete view.
/// </summary>
public sealed record NavigationViewResult(
    object View,
    string? PageTitle = null,
    string? NavigationKey = null);
