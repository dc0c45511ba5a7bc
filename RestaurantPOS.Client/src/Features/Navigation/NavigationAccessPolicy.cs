namespace RestaurantPOS.Client.Features.Navigation;

/// <summary>
/// Pure navigation policy that maps view destinations to their required permissions.
/// </summary>
public static class NavigationAccessPolicy
{
    /// <summary>
    /// Normalizes a navigation parameter into a structured <see cref="NavigationRequest"/>.
    /// Supports both the tuple format <c>(Destination, Payload)</c> and
    /// the legacy plain string format.
    /// </summary>
    public static bool TryParseRequest(object? parameter, out NavigationRequest request)
    {
        // A plain string is taken as the destination with no payload, and an empty string is not
        // rejected here.
        if (parameter is string legacyDestination)
        {
            request = new NavigationRequest(legacyDestination, null);
            return true;
        }

        // Only an exact Tuple<string, object?> matches; a ValueTuple or a tuple with other type
        // arguments falls through and is rejected.
        if (parameter is Tuple<string, object?> tuple)
        {
            request = new NavigationRequest(tuple.Item1, tuple.Item2);
            return true;
        }

        // Callers must check the return value, since the request is null on failure.
        request = null!;
        return false;
    }

    /// <summary>Returns <c>true</c> when <paramref name="permissions"/> grants access to <paramref name="destination"/>.</summary>
    public static bool HasAccess(string destination, NavigationPermissions permissions)
    {
        // Any destination not listed here falls to the default arm and is allowed, so a new
        // guarded screen stays open to everyone until its name is added. Matching is exact and
        // case-sensitive, including the accent in "Operación".
        return destination switch
        {
            "Ventas" or "Order" or "Cuentas de bar" or "BarOrder" =>
                permissions.CanAccessSales,

            "CounterHistory" or "Para Llevar" or "CounterOrder" =>
                permissions.CanAccessTakeaway,

            "PedidoOrder" or "Pedidos" =>
                permissions.CanAccessPedidos,

            "Clientes" =>
                permissions.CanAccessCustomers,

            "Cocina" =>
                permissions.CanAccessKitchen,

            "Promociones" =>
                permissions.CanAccessPromotions,

            "Caja" =>
                permissions.CanAccessCashControl,

            "Reportes" =>
                permissions.CanAccessReports,

            "Configuracion" =>
                permissions.CanAccessSettings,

            "Productos" =>
                permissions.CanAccessProducts,

            "Recetas" or "Inventario" =>
                permissions.CanAccessInventory,

            "Metricas" or "Operación" =>
                permissions.IsAdmin,

            "Formato de Ticket" =>
                permissions.CanAccessTicketFormat,

            "Usuarios" =>
                permissions.CanAccessUsers,

            "Respaldo" =>
                permissions.CanAccessBackup,

            _ => true
        };
    }
}
