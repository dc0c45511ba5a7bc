/*
 * Answers permission and restaurant-access checks for the user supplied by the injected context,
 * reading that user again on every call. The Has methods return false for a missing or inactive
 * user. The Require methods call them and throw UnauthorizedAccessException when they return
 * false.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed class AuthorizationService : IAuthorizationService
{
    private readonly ICurrentUserContext _currentUserContext;

    public AuthorizationService(ICurrentUserContext currentUserContext)
    {
        _currentUserContext = currentUserContext;
    }

    /// <summary>
    /// Uses the full name unless it is null or whitespace, then falls back to the username; null
    /// when no user is set.
    /// </summary>
    public string? CurrentUserName =>
        _currentUserContext.User is { } user
            ? string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName
            : null;

    public bool HasPermission(AppPermission permission)
    {
        var user = _currentUserContext.User;
        return user is not null
            && user.IsActive
            && RolePermissions.HasPermission(user, permission);
    }

    public void RequirePermission(AppPermission permission)
    {
        if (!HasPermission(permission))
            throw new UnauthorizedAccessException($"Permission '{permission}' is required.");
    }

    public bool HasRestaurantAccess(Guid restaurantId)
    {
        var user = _currentUserContext.User;
        // An empty restaurantId is refused even when the user's RestaurantId is also empty, so an
        // unassigned user never matches.
        return user is not null
            && user.IsActive
            && restaurantId != Guid.Empty
            && user.RestaurantId == restaurantId;
    }

    public void RequireRestaurant(Guid restaurantId)
    {
        if (!HasRestaurantAccess(restaurantId))
        {
            throw new UnauthorizedAccessException("Access to this restaurant is not allowed.");
        }
    }
}
