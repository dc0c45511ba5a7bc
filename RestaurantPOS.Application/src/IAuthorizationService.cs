namespace RestaurantPOS.Application;

/// <summary>
/// Permission and restaurant checks for the signed-in user; the Require methods throw
/// UnauthorizedAccessException when the check fails.
/// </summary>
public interface IAuthorizationService
{
    string? CurrentUserName { get; }
    bool HasPermission(AppPermission permission);
    void RequirePermission(AppPermission permission);
    bool HasRestaurantAccess(Guid restaurantId);
    void RequireRestaurant(Guid restaurantId);
}
