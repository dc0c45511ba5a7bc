/*
 * Pairs a destination name with an optional argument in one immutable value.
 */
namespace RestaurantPOS.Client.Features.Navigation;

public sealed record NavigationRequest(
    string Destination,
    object? Argument);
