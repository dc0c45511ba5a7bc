namespace RestaurantPOS.Client.Features.Navigation;

/// <summary>
/// Snapshot of the current user's navigation permissions at the time of
/// navigation.
/// </summary>
public sealed record NavigationPermissions(
    bool CanAccessSales,
    bool CanAccessTakeaway,
    bool CanAccessPedidos,
    bool CanAccessCustomers,
    bool CanAccessKitchen,
    bool CanAccessPromotions,
    bool CanAccessCashControl,
    bool CanAccessReports,
    bool CanAccessSettings,
    bool CanAccessProducts,
    bool CanAccessInventory,
    bool CanAccessTicketFormat,
    bool CanAccessUsers,
    bool CanAccessBackup,
    bool IsAdmin);
