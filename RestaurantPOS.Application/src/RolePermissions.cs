using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// The permissions of each role, and a user's own set when one was saved for them. An Admin
/// always has every permission.
/// </summary>
public static class RolePermissions
{
    private static readonly AppPermission[] Cashier =
    [
        AppPermission.OperateOrders, AppPermission.Payments, AppPermission.ManageOrders,
        AppPermission.ViewOrderHistory, AppPermission.ManageReservations, AppPermission.DeliveryView,
        AppPermission.TakeDelivery, AppPermission.ManageWorkTime,
    ];

    private static readonly AppPermission[] Manager =
    [
        .. Cashier, AppPermission.CustomersManage, AppPermission.ManageCashBook, AppPermission.CashReportView,
        AppPermission.CashClosingCreate, AppPermission.ViewSalesOverview, AppPermission.ExportData,
        AppPermission.ManageProducts, AppPermission.ManageMenu, AppPermission.ManageRestaurants,
    ];

    private static readonly AppPermission[] Driver = [AppPermission.DeliveryView, AppPermission.TakeDelivery];

    public static IReadOnlyList<AppPermission> Defaults(UserRole role) => role switch
    {
        UserRole.Admin => Enum.GetValues<AppPermission>(),
        UserRole.Manager => Manager,
        UserRole.Cashier => Cashier,
        UserRole.Driver => Driver,
        _ => [],
    };

    public static bool HasPermission(User user, AppPermission permission)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (user.Role == UserRole.Admin) return true;
        return (user.Permissions is null ? Defaults(user.Role) : Parse(user.Permissions)).Contains(permission);
    }

    /// <summary>
    /// The ticked permissions as stored on the user; an Admin's list is stored whole, since an
    /// Admin keeps every permission.
    /// </summary>
    public static string Serialize(UserRole role, IEnumerable<AppPermission> ticked) =>
        string.Join(",", (role == UserRole.Admin ? Defaults(role) : ticked).Distinct().Order());

    private static IReadOnlyList<AppPermission> Parse(string stored) =>
        stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => Enum.TryParse<AppPermission>(name, out var p) ? p : (AppPermission?)null)
            .OfType<AppPermission>()
            .ToList();
}
