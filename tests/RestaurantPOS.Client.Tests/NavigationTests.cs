/*
 * Checks that a cashier's permissions, built as the main window would build them, let requests
 * through to sales and the till but not to user management or admin screens. Also checks which
 * request shapes the parser accepts.
 */
using RestaurantPOS.Client.Features.Navigation;
using Xunit;

namespace RestaurantPOS.Client.Tests;

public class NavigationTests
{
    [Fact]
    public void CashierWithTheSalesSectionGetsIntoSalesAndNotIntoUsersOrAdminScreens()
    {
        // A cashier as the main window sees one: sections granted one by one, no admin rights.
        var cashier = new NavigationPermissions(
            CanAccessSales: true, CanAccessTakeaway: true, CanAccessPedidos: false, CanAccessCustomers: false,
            CanAccessKitchen: false, CanAccessPromotions: false, CanAccessCashControl: true, CanAccessReports: false,
            CanAccessSettings: false, CanAccessProducts: false, CanAccessInventory: false, CanAccessTicketFormat: false,
            CanAccessUsers: false, CanAccessBackup: false, IsAdmin: false);

        // A reference Tuple of name and parameter parses, and so does a bare string; a value tuple
        // of the same shape is refused.
        Assert.True(NavigationAccessPolicy.TryParseRequest(Tuple.Create<string, object?>("Order", 7), out var order));
        Assert.True(NavigationAccessPolicy.TryParseRequest("Usuarios", out var users));
        Assert.False(NavigationAccessPolicy.TryParseRequest(("Ventas", (object?)null), out _));

        Assert.True(NavigationAccessPolicy.HasAccess("Ventas", cashier));
        // The order screen parsed above is open to this cashier.
        Assert.True(NavigationAccessPolicy.HasAccess(order.Destination, cashier));
        Assert.True(NavigationAccessPolicy.HasAccess("Caja", cashier));
        Assert.False(NavigationAccessPolicy.HasAccess(users.Destination, cashier));
        Assert.False(NavigationAccessPolicy.HasAccess("Operación", cashier));
    }
}
