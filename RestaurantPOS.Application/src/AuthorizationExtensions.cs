/*
 * Null-checks the authorization service, then lets it throw when the user lacks the permission.
 */
namespace RestaurantPOS.Application;

public static class AuthorizationExtensions
{
    public static void RequirePermission(IAuthorizationService authorization, AppPermission permission)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        authorization.RequirePermission(permission);
    }
}
