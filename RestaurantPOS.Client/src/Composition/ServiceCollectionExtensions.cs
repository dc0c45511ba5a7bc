/*
 * Registers the client's database contexts, settings and terminal services, business services,
 * windows and view models in a dependency injection container, then returns the same collection so
 * calls can be chained. Both EF Core contexts use SQL Server with the same retry and compatibility
 * setup, and isClientMode only changes how hard they retry. Singleton registrations share one
 * instance and its state with every consumer. Transient registrations build a new instance on each
 * resolution.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Security;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Infrastructure.Services;

namespace RestaurantPOS.Client.Composition;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// connectionString feeds RestaurantDbContext and layoutConnectionString feeds LayoutDbContext.
    /// isClientMode changes only the retry count and delay, never which database is used.
    /// </summary>
    public static IServiceCollection AddRestaurantPosClientServices(
        this IServiceCollection services,
        string connectionString,
        string layoutConnectionString,
        bool isClientMode)
    {
        // The context and its options are both registered as transient, so every resolution
        // creates a new RestaurantDbContext. A singleton that receives one keeps that same
        // instance for its whole lifetime.
        services.AddDbContext<RestaurantDbContext>(options =>
            options.UseSqlServer(connectionString, sqlOptions =>
            {
                // Client mode gets 2 retries with at most 1 second between attempts. Other modes
                // get 5 retries with up to 5 seconds. Passing null as the third argument adds no
                // SQL error numbers beyond the provider's default transient set.
                var maxRetryCount = isClientMode ? 2 : 5;
                var maxRetryDelay = isClientMode ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(5);
                // Tells EF Core to generate SQL that compatibility level 120 supports, whatever
                // level the server reports.
                sqlOptions.UseCompatibilityLevel(120);
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount,
                    maxRetryDelay,
                    null);
            }),
            ServiceLifetime.Transient,
            ServiceLifetime.Transient);

        // Repeats the main context's settings, so a change to retry or compatibility rules has to
        // be made in both places to keep them matched.
        services.AddDbContext<LayoutDbContext>(options =>
            options.UseSqlServer(layoutConnectionString, sqlOptions =>
            {
                var maxRetryCount = isClientMode ? 2 : 5;
                var maxRetryDelay = isClientMode ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(5);
                sqlOptions.UseCompatibilityLevel(120);
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount,
                    maxRetryDelay,
                    null);
            }),
            ServiceLifetime.Transient,
            ServiceLifetime.Transient);

        // These settings and terminal services are singletons, so any state they hold is shared by
        // every view model and service for the container's lifetime.
        services.AddSingleton<StationSettingsService>();
        services.AddSingleton<TerminalContext>();
        services.AddSingleton<TerminalStateService>();
        services.AddSingleton<OfflineOutboxService>();
        services.AddSingleton<MobileWaiterPermissionsService>();
        services.AddSingleton<OrderWindowSettingsService>();
        services.AddSingleton<OperationSettingsService>();
        services.AddSingleton<SqlConnectivityService>();
        services.AddSingleton<LicenseManager>();
        services.AddSingleton<IAuthenticationService, SecureAuthenticationService>();

        // The container does not build this notifier. The factory returns
        // KdsServerHost.NotifierInstance the first time IKdsNotifier is resolved and keeps that
        // result, so the static instance must be in place before then.
        services.AddSingleton<IKdsNotifier>(sp => KdsServerHost.NotifierInstance);

        services.AddSingleton<IPrinterService, WindowsPrinterService>();
        // Transient services get a new instance, and any transient database context it needs, on
        // each resolution.
        services.AddTransient<ICashDrawerService, CashDrawerService>();
        services.AddTransient<IRefundService, RefundService>();
        services.AddTransient<IRestaurantOperationsService, RestaurantOperationsService>();
        services.AddTransient<IAdminAnalyticsService, AdminAnalyticsService>();

        services.AddSingleton<ISalesEventService, SalesEventService>();
        services.AddSingleton<IInventoryService, ReliableInventoryService>();
        services.AddTransient<RestaurantPOS.Client.Features.Sales.PaidOrderInventoryService>();
        // Scoped means one metrics service for each scope created from the provider.
        services.AddScoped<IMetricsService, ReliableMetricsService>();

        // Login types are transient, so each login gets a fresh window and view model.
        services.AddTransient<LoginWindow>();
        services.AddTransient<LoginViewModel>();
        // MainWindow and MainViewModel are singletons, so every resolution returns the same shell
        // and keeps its state.
        services.AddSingleton<MainWindow>();
        services.AddSingleton<MainViewModel>();
        services.AddTransient<SalesTablesViewModel>();
        services.AddTransient<RestaurantPOS.Client.Features.Sales.SalesOrderViewModelFactory>();
        services.AddTransient<RestaurantPOS.Client.Features.Sales.OpenAccountService>();
        services.AddSingleton<RestaurantPOS.Client.Features.Sales.InventoryProcessingRetryWorker>();
        services.AddTransient<BarAccountsViewModel>();
        services.AddSingleton<RestaurantPOS.Client.Features.Sales.OrderPricingService>();
        services.AddSingleton<RestaurantPOS.Client.Features.Dashboard.DashboardMetricsService>();
        services.AddTransient<RestaurantPOS.Client.Features.Sales.PromotionCatalogService>();
        services.AddTransient<InventoryMainViewModel>();
        services.AddTransient<InventoryViewModel>();
        services.AddTransient<RecipesViewModel>();
        services.AddTransient<MetricsViewModel>();
        services.AddTransient<AdminDashboardViewModel>();
        services.AddTransient<RestaurantOperationsViewModel>();
        services.AddTransient<ReportsViewModel>();
        services.AddTransient<UsersViewModel>();
        services.AddTransient<CustomersViewModel>();
        services.AddTransient<PedidosViewModel>();
        services.AddTransient<CounterOrdersViewModel>();
        services.AddTransient<CashControlViewModel>();
        services.AddTransient<DatabaseViewModel>();
        services.AddTransient<SelectWaiterViewModel>();
        services.AddTransient<TableSettingsViewModel>();
        services.AddTransient<ProductsViewModel>();
        services.AddTransient<KitchenViewModel>();

        // Returns the same collection it was given, which allows chaining after the call.
        return services;
    }
}
