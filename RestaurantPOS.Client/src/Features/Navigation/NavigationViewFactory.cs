/*
 * Maps navigation destination names to ready-to-show views, each paired with a
 * NavigationViewResult that carries a title and sometimes a section name. TryCreateOrderAsync
 * handles destinations that open a sales order: it reads orders from RestaurantDbContext and
 * builds a SalesOrderView through SalesOrderViewModelFactory, and the takeaway case also writes a
 * new order. TryCreateAsync handles screens whose view model must load data before the view is
 * shown. TryCreate handles screens that are built synchronously. Each method returns a null or
 * false result for names it does not know, so a caller can try them one after another.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Navigation;

/// <summary>
/// Centraliza la resolución de vistas para navegación (sidebar y atajos de sala).
/// </summary>
public static class NavigationViewFactory
{
    /// <summary>
    /// The tuple's Handled flag says whether this method claimed the destination, and Result is
    /// null whenever no view should open. For example, a missing order gives (true, null) after a
    /// message box. An unknown destination gives (false, null).
    /// </summary>
    public static async Task<(bool Handled, NavigationViewResult? Result)> TryCreateOrderAsync(
        IServiceProvider services,
        NavigationRequest request,
        MainViewModel navigationHost,
        int? currentUserId)
    {
        // Both services are resolved before the switch runs, so they are requested even for
        // destinations that reach the default branch.
        var context = services.GetRequiredService<RestaurantDbContext>();
        var salesOrderViewModelFactory = services.GetRequiredService<SalesOrderViewModelFactory>();
        switch (request.Destination)
        {
            case "CounterOrder":
                {
                    // A counter order needs an int order id. Any other argument is still reported
                    // as handled, but no view is produced.
                    if (request.Argument is not int counterOrderId)
                    {
                        return (true, null);
                    }

                    // AsNoTracking is used because the order is only read to get its TableId, and
                    // the context does not keep the entity.
                    var counterOrder = await context.Orders
                        .AsNoTracking()
                        .FirstOrDefaultAsync(order => order.Id == counterOrderId);

                    if (counterOrder == null)
                    {
                        MessageBox.Show("No se encontro la orden de mostrador.", "En mostrador", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return (true, null);
                    }

                    // The third Create argument is true here and in the takeaway branch, where a
                    // counter order is also opened. No section name is passed, unlike the bar,
                    // pedido and table branches.
                    return (true, new NavigationViewResult(
                        new SalesOrderView { DataContext = salesOrderViewModelFactory.Create(navigationHost, counterOrder.TableId, true, counterOrderId) },
                        "En mostrador"));
                }
            case "BarOrder":
                {
                    // Unlike the other order branches, a non-int argument here returns Handled =
                    // false, so the request is reported as not claimed.
                    if (request.Argument is not int barOrderId)
                    {
                        return (false, null);
                    }

                    // Only a bar-account order that has not been merged into another order
                    // qualifies. A merged or non-bar order with this id is treated the same as a
                    // missing one.
                    var barOrder = await context.Orders
                        .AsNoTracking()
                        .FirstOrDefaultAsync(order =>
                            order.Id == barOrderId
                            && order.ServiceMode == OrderServiceMode.BarAccount
                            && order.MergedIntoOrderId == null);

                    if (barOrder == null)
                    {
                        MessageBox.Show("La cuenta de bar ya no está disponible.", "Cuentas de bar", MessageBoxButton.OK, MessageBoxImage.Information);
                        return (true, null);
                    }

                    // The table id passed is 0 instead of the order's TableId. The title falls
                    // back to "Cuenta de bar #<id>" when AccountLabel is blank, so order 42 with
                    // no label shows "Cuenta de bar #42".
                    return (true, new NavigationViewResult(
                        new SalesOrderView { DataContext = salesOrderViewModelFactory.Create(navigationHost, 0, false, barOrderId, false, true) },
                        string.IsNullOrWhiteSpace(barOrder.AccountLabel) ? $"Cuenta de bar #{barOrder.Id}" : barOrder.AccountLabel,
                        "Ventas"));
                }
            case "PedidoOrder":
                {
                    if (request.Argument is not int pedidoOrderId)
                    {
                        return (true, null);
                    }

                    var order = await context.Orders
                        .AsNoTracking()
                        .FirstOrDefaultAsync(item => item.Id == pedidoOrderId);

                    if (order == null)
                    {
                        MessageBox.Show("No se encontro el pedido.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return (true, null);
                    }

                    // The order's own TableId is passed. The last two flags are true and false,
                    // which is the reverse of the bar-account branch.
                    return (true, new NavigationViewResult(
                        new SalesOrderView { DataContext = salesOrderViewModelFactory.Create(navigationHost, order.TableId, false, pedidoOrderId, true, false) },
                        "Pedido",
                        "Pedidos"));
                }
            case "Order":
                {
                    // A Tuple<int, int> carries the table id in Item1 and an existing order id in
                    // Item2. A value of 0 or less in Item2 means no existing order: (5, 0) opens
                    // table 5 with a null order id, while (5, 12) opens order 12 on table 5.
                    if (request.Argument is Tuple<int, int> tableOrder)
                    {
                        int? existingOrderId = tableOrder.Item2 > 0 ? tableOrder.Item2 : null;
                        return (true, new NavigationViewResult(
                            new SalesOrderView { DataContext = salesOrderViewModelFactory.Create(navigationHost, tableOrder.Item1, false, existingOrderId, false, false) },
                            "Venta en mesa",
                            "Ventas"));
                    }

                    // A bare int is a table id with no existing order. It gives the same view as a
                    // tuple whose second value is 0.
                    if (request.Argument is int tableId)
                    {
                        return (true, new NavigationViewResult(
                            new SalesOrderView { DataContext = salesOrderViewModelFactory.Create(navigationHost, tableId, false, null, false, false) },
                            "Venta en mesa",
                            "Ventas"));
                    }

                    // Any other argument type is still reported as handled, but no view is
                    // returned.
                    return (true, null);
                }
            case "Para Llevar":
                {
                    // A table named either "PARA LLEVAR" or "TAKEAWAY_INTERNAL" is accepted, and
                    // the first match is used. This query is tracked, unlike the read-only order
                    // lookups above.
                    var table = await context.Tables
                        .FirstOrDefaultAsync(t => t.Name == "PARA LLEVAR" || t.Name == "TAKEAWAY_INTERNAL");

                    if (table == null)
                    {
                        // When neither table exists, one is created and saved right away so that
                        // table.Id is set before the order refers to it. The saved table stays
                        // even if the user check below then fails.
                        table = new Table { Name = "TAKEAWAY_INTERNAL", Capacity = 0, Status = TableStatus.Free };
                        context.Tables.Add(table);
                        await context.SaveChangesAsync();
                    }

                    // The order needs a valid active user id. The helper may pick a different user
                    // than the logged-in one when that account is missing or inactive.
                    var userId = await ResolveOrderUserIdAsync(context, currentUserId);
                    if (userId == null)
                    {
                        MessageBox.Show(
                            "No hay un usuario activo en la base de datos para crear la orden de mostrador.",
                            "En mostrador",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return (true, null);
                    }

                    // Each "Para Llevar" request inserts a new open takeaway order. CreatedAt uses
                    // local time from DateTime.Now.
                    var order = new Order
                    {
                        TableId = table.Id,
                        ServiceMode = OrderServiceMode.Takeaway,
                        UserId = userId.Value,
                        Status = OrderStatus.Open,
                        CreatedAt = DateTime.Now
                    };
                    context.Orders.Add(order);
                    // The save assigns order.Id, which the view model below needs in order to open
                    // this order.
                    await context.SaveChangesAsync();

                    return (true, new NavigationViewResult(
                        new SalesOrderView { DataContext = salesOrderViewModelFactory.Create(navigationHost, table.Id, true, order.Id) },
                        "En mostrador"));
                }
            default:
                return (false, null);
        }
    }

    /// <summary>
    /// The current user is kept only if its id is positive and it exists as an active user.
    /// Otherwise the first active user is chosen, with admins first and then the lowest Id. For
    /// example, with an active cashier of Id 1 and an active admin of Id 3, a missing current user
    /// resolves to 3. The result is null when there are no active users.
    /// </summary>
    private static async Task<int?> ResolveOrderUserIdAsync(RestaurantDbContext context, int? currentUserId)
    {
        if (currentUserId.HasValue && currentUserId.Value > 0 &&
            await context.Users.AsNoTracking().AnyAsync(user => user.Id == currentUserId.Value && user.IsActive))
        {
            return currentUserId.Value;
        }

        return await context.Users
            .AsNoTracking()
            .Where(user => user.IsActive)
            .OrderByDescending(user => (int)user.Role == (int)UserRole.Admin)
            .ThenBy(user => user.Id)
            .Select(user => (int?)user.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Each known destination resolves its view model, awaits its load method, and only then wraps
    /// it in a view. The view therefore opens with its data already in place, except for "Caja".
    /// Unknown names return null.
    /// </summary>
    public static async Task<NavigationViewResult?> TryCreateAsync(IServiceProvider services, string destination)
    {
        switch (destination)
        {
            case "Inicio":
                {
                    var dashboardViewModel = services.GetRequiredService<AdminDashboardViewModel>();
                    await dashboardViewModel.LoadAsync();
                    return new NavigationViewResult(
                        new AdminDashboardView { DataContext = dashboardViewModel },
                        "Resumen administrativo");
                }
            case "CounterHistory":
                {
                    var counterViewModel = services.GetRequiredService<CounterOrdersViewModel>();
                    await counterViewModel.LoadAsync();
                    return new NavigationViewResult(
                        new CounterOrdersView { DataContext = counterViewModel },
                        "En mostrador");
                }
            case "Cuentas de bar":
                {
                    var viewModel = services.GetRequiredService<BarAccountsViewModel>();
                    await viewModel.LoadAsync();
                    return new NavigationViewResult(
                        new BarAccountsView { DataContext = viewModel },
                        "Cuentas de bar",
                        "Ventas");
                }
            case "Pedidos":
                {
                    var pedidosViewModel = services.GetRequiredService<PedidosViewModel>();
                    await pedidosViewModel.LoadAsync();
                    return new NavigationViewResult(
                        new PedidosView { DataContext = pedidosViewModel },
                        "Pedidos");
                }
            case "Clientes":
                {
                    var customersViewModel = services.GetRequiredService<CustomersViewModel>();
                    await customersViewModel.LoadAsync();
                    return new NavigationViewResult(
                        new CustomersView { DataContext = customersViewModel },
                        "Clientes");
                }
            case "Operación":
                {
                    var operationsViewModel = services.GetRequiredService<RestaurantOperationsViewModel>();
                    await operationsViewModel.LoadAsync();
                    return new NavigationViewResult(
                        new RestaurantOperationsView { DataContext = operationsViewModel },
                        "Operación");
                }
            case "Metricas":
                {
                    var metricsViewModel = services.GetRequiredService<MetricsViewModel>();
                    await metricsViewModel.LoadMetricsAsync();
                    return new NavigationViewResult(
                        new MetricsView { DataContext = metricsViewModel },
                        "Métricas");
                }
            case "Usuarios":
                {
                    var usersViewModel = services.GetRequiredService<UsersViewModel>();
                    // This view model and the reports one below expose differently named load
                    // methods, CargarAsync and CargarFiltrosAsync, rather than LoadAsync.
                    await usersViewModel.CargarAsync();
                    return new NavigationViewResult(
                        new UsersView { DataContext = usersViewModel });
                }
            case "Reportes":
                {
                    var reportsViewModel = services.GetRequiredService<ReportsViewModel>();
                    await reportsViewModel.CargarFiltrosAsync();
                    return new NavigationViewResult(
                        new ReportsView { DataContext = reportsViewModel });
                }
            case "Promociones":
                {
                    // The promotions view model is built directly with a context taken from the
                    // container, rather than being resolved as a whole.
                    var promotionsViewModel = new PromotionsViewModel(
                        services.GetRequiredService<RestaurantDbContext>());
                    await promotionsViewModel.LoadAsync();
                    return new NavigationViewResult(
                        new PromotionsView { DataContext = promotionsViewModel });
                }
            case "Caja":
                {
                    // The cash control view model is built by hand from seven services, and each
                    // one must be registered or GetRequiredService throws.
                    var cashControlViewModel = new CashControlViewModel(
                        services.GetRequiredService<RestaurantDbContext>(),
                        services.GetRequiredService<IAuthenticationService>(),
                        services.GetRequiredService<TerminalContext>(),
                        services.GetRequiredService<OfflineOutboxService>(),
                        services.GetRequiredService<ICashDrawerService>(),
                        services.GetRequiredService<IRefundService>(),
                        services.GetRequiredService<OperationSettingsService>());
                    // The load is started but not awaited, so the view is returned while its data
                    // may still be loading. This is the only branch here that does not wait.
                    _ = cashControlViewModel.LoadAsync();
                    return new NavigationViewResult(
                        new CashControlView { DataContext = cashControlViewModel });
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// This is the synchronous counterpart to TryCreateAsync. View models come from the container
    /// or are built directly, and none of them is loaded here. On an unknown name, result is set to
    /// null despite the non-nullable type, and false is returned.
    /// </summary>
    public static bool TryCreate(IServiceProvider services, string destination, out NavigationViewResult result)
    {
        switch (destination)
        {
            case "Ventas":
                result = new NavigationViewResult(
                    new SalesTablesView { DataContext = services.GetRequiredService<SalesTablesViewModel>() },
                    "Mapa de mesas");
                return true;
            case "Configuracion":
                result = new NavigationViewResult(
                    new TableSettingsView { DataContext = services.GetRequiredService<TableSettingsViewModel>() });
                return true;
            case "Formato de Ticket":
                // The ticket format view model takes no services and is created fresh on each
                // request.
                result = new NavigationViewResult(
                    new TicketFormatView { DataContext = new TicketFormatViewModel() });
                return true;
            case "Productos":
                result = new NavigationViewResult(
                    new ProductsView { DataContext = services.GetRequiredService<ProductsViewModel>() });
                return true;
            case "Inventario":
                result = new NavigationViewResult(
                    new InventoryMainView { DataContext = services.GetRequiredService<InventoryMainViewModel>() },
                    "Inventario y Recetas");
                return true;
            case "Recetas":
                // "Recetas" opens the same InventoryMainView as "Inventario". The only difference
                // is that it calls LoadData on the recipes child view model first.
                var inventoryVm = services.GetRequiredService<InventoryMainViewModel>();
                inventoryVm.RecipesVM.LoadData();
                result = new NavigationViewResult(
                    new InventoryMainView { DataContext = inventoryVm },
                    "Inventario y Recetas");
                return true;
            case "Cocina":
                result = new NavigationViewResult(
                    new KitchenView { DataContext = services.GetRequiredService<KitchenViewModel>() },
                    "Áreas de Preparación");
                return true;
            case "Respaldo":
                // The database view model is built directly around the station settings service
                // taken from the container.
                var stationSettingsService = services.GetRequiredService<StationSettingsService>();
                result = new NavigationViewResult(
                    new DatabaseView { DataContext = new DatabaseViewModel(stationSettingsService) });
                return true;
            default:
                result = null!;
                return false;
        }
    }
}
