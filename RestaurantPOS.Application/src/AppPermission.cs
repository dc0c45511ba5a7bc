namespace RestaurantPOS.Application;

/// <summary>What a user may do. RolePermissions gives each role its defaults.</summary>
public enum AppPermission
{
    /// <summary>Open orders, add and change their lines, print kitchen tickets.</summary>
    OperateOrders = 1,
    Payments = 2,
    /// <summary>Manage running orders beyond ringing up: deliveries, table merges.</summary>
    ManageOrders = 3,
    ViewOrderHistory = 4,
    ManageReservations = 5,
    DeliveryView = 6,
    TakeDelivery = 7,
    CustomersManage = 8,
    ManageCashBook = 9,
    CashReportView = 10,
    CashClosingCreate = 11,
    ViewSalesOverview = 12,
    ExportData = 13,
    ManageProducts = 14,
    ManageMenu = 15,
    ManageRestaurants = 16,
    ManageWorkTime = 17,
    ManageSettings = 18,
    ManageUsers = 19,
}
