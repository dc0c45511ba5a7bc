/*
 * Checks what a signed-in user may do, through AuthorizationService wrapped around an in-memory
 * SignedInUser and through the static RolePermissions helper, with no database. An admin holds
 * management rights that a cashier lacks, and the Require methods throw
 * UnauthorizedAccessException. A permission list saved on the user replaces the role's defaults,
 * and an inactive user is granted nothing.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class PermissionTests
{
    [Fact]
    public void ACashierLacksWhatAnAdminHasAndRequirePermissionRefusesIt()
    {
        var restaurant = Guid.NewGuid();
        // Both users belong to the same restaurant, so any difference between them comes from the
        // role alone.
        var admin = new AuthorizationService(new SignedInUser(new User { RestaurantId = restaurant, Username = "anna", Role = UserRole.Admin }));
        var cashier = new AuthorizationService(new SignedInUser(new User { RestaurantId = restaurant, Username = "carl", Role = UserRole.Cashier }));

        Assert.True(admin.HasPermission(AppPermission.ManageUsers));
        Assert.False(cashier.HasPermission(AppPermission.ManageUsers));
        Assert.True(cashier.HasPermission(AppPermission.OperateOrders));
        Assert.Throws<UnauthorizedAccessException>(() => cashier.RequirePermission(AppPermission.ManageSettings));
        // A fresh Guid never matches the admin's restaurant, so even an admin is refused.
        Assert.Throws<UnauthorizedAccessException>(() => admin.RequireRestaurant(Guid.NewGuid()));
        Assert.Equal("carl", cashier.CurrentUserName);
    }

    [Fact]
    public void SavedPermissionsReplaceTheRoleDefaultsAndAnInactiveUserHasNone()
    {
        // The saved list holds only ManageCashBook, so OperateOrders, which the cashier role
        // otherwise grants, is gone.
        var user = new User { Role = UserRole.Cashier, Permissions = RolePermissions.Serialize(UserRole.Cashier, [AppPermission.ManageCashBook]) };
        Assert.True(RolePermissions.HasPermission(user, AppPermission.ManageCashBook));
        Assert.False(RolePermissions.HasPermission(user, AppPermission.OperateOrders));

        // The user's saved permission still holds ManageCashBook, yet AuthorizationService grants
        // nothing once the user is inactive.
        user.IsActive = false;
        Assert.False(new AuthorizationService(new SignedInUser(user)).HasPermission(AppPermission.ManageCashBook));
    }
}
