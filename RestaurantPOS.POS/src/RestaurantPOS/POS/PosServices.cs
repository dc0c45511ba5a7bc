using System.IO;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.Infrastructure.Services;
using RestaurantPOS.Infrastructure.Tse;

namespace RestaurantPOS.POS;

/// <summary>
/// The program's composition: AppDbContext on its SQLite file and the services the screens
/// resolve. It holds no WPF types, so the tests build the same composition the App builds.
/// </summary>
public static class PosServices
{
    /// <summary>AppDbContextFactory's rule: RESTAURANTPOS_DB_PATH, else restaurantpos.db.</summary>
    public static string DefaultDatabasePath()
    {
        var configured = Environment.GetEnvironmentVariable("RESTAURANTPOS_DB_PATH");
        return string.IsNullOrWhiteSpace(configured) ? "restaurantpos.db" : configured;
    }

    private static Uri? ConfiguredUri(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? new Uri(value) : null;

    /// <summary>
    /// One AppDbContext and one set of services per scope; the signed-in user is the one
    /// CurrentUserSession holds.
    /// </summary>
    public static IServiceCollection Add(IServiceCollection services, string dbPath)
    {
        services.AddDbContext<AppDbContext>(options => options
            .UseSqlite("Data Source=" + dbPath)
            // The schema is created from the model (there is no initial migration); the
            // migrations that exist are data repairs run over it.
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning)));
        services.AddSingleton<ICurrentUserContext, CurrentUserSession>();
        services.AddSingleton<HttpClient>(_ => new HttpClient());

        services.AddScoped<IAuthorizationService, AuthorizationService>();
        services.AddScoped<ICurrentSessionValidator, CurrentSessionValidator>();
        services.AddScoped<IFirstRunSetupService, FirstRunSetupService>();
        services.AddScoped<IUserService, UserService>();
        services.AddScoped<IWorkTimeService, WorkTimeService>();
        services.AddScoped<IRestaurantService, RestaurantService>();
        services.AddScoped<ITableService, TableService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IPaymentService, PaymentService>();
        services.AddScoped<IPaymentAdjustmentService, PaymentAdjustmentService>();
        services.AddScoped<IOverviewService, OverviewService>();
        services.AddScoped<IKitchenTicketService, KitchenTicketService>();
        services.AddScoped<IReservationService, ReservationService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IProductCategoryService, ProductCategoryService>();
        services.AddScoped<IProductPriceVariantService, ProductPriceVariantService>();
        services.AddScoped<IAddOnService, AddOnService>();
        services.AddScoped<IMenuDetailsService, MenuDetailsService>();
        services.AddScoped<IPriceChangeService, PriceChangeService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IDeliveryOrderService, DeliveryOrderService>();
        services.AddScoped<IDeliveryDriverService, DeliveryDriverService>();
        services.AddScoped<IDeliveryZoneService, DeliveryZoneService>();
        // The geocoder and the route server: RESTAURANTPOS_GEOCODING_URL and RESTAURANTPOS_ROUTING_URL,
        // else the public ones.
        services.AddScoped<IDeliveryRouteService>(sp => new DeliveryRouteService(
            sp.GetRequiredService<HttpClient>(), ConfiguredUri("RESTAURANTPOS_GEOCODING_URL"), ConfiguredUri("RESTAURANTPOS_ROUTING_URL")));
        services.AddScoped<IDeliveryNotificationService, SmtpDeliveryNotificationService>();
        services.AddScoped<IReservationNotificationService, SmtpReservationNotificationService>();
        services.AddScoped<ISmtpCredentialStore, SmtpCredentialStore>();
        services.AddScoped<ICashBookService, CashBookService>();
        services.AddScoped<ICashRegisterIdentityService, CashRegisterIdentityService>();
        services.AddScoped<IBackupService, BackupService>();
        services.AddScoped<ICashClosingService, CashClosingService>();
        services.AddScoped<IDsfinvkExportService, DsfinvkExportService>();
        AddFiscal(services);
        return services;
    }

    /// <summary>
    /// The TSE: the USB stick service over the makers' drivers that are built in (IUsbTseDriver;
    /// none yet), the cloud service (one instance, as it keeps its token), and the provider the
    /// saved TSE setup chooses for the fiscal workflows.
    /// </summary>
    private static void AddFiscal(IServiceCollection services)
    {
        services.AddScoped<UsbTseFiscalTransactionService>();
        services.AddSingleton(_ => new FiskalyFiscalTransactionService(new HttpClient(), FiskalyFiscalOptions.FromEnvironment()));
        services.AddSingleton<NoOpFiscalTransactionService>();
        services.AddScoped<IFiscalTransactionService>(sp => TseSetup.Load().Mode switch
        {
            TseMode.Cloud => sp.GetRequiredService<FiskalyFiscalTransactionService>(),
            TseMode.UsbStick => sp.GetRequiredService<UsbTseFiscalTransactionService>(),
            _ => sp.GetRequiredService<NoOpFiscalTransactionService>(),
        });
        services.AddScoped(sp => (IFiscalProviderIdentity)sp.GetRequiredService<IFiscalTransactionService>());
        services.AddScoped<IFiscalTransactionLookupService>(sp => sp.GetRequiredService<FiskalyFiscalTransactionService>());
        services.AddScoped<IFiscalStartOperationLookupService>(sp => sp.GetRequiredService<FiskalyFiscalTransactionService>());
        services.AddScoped<FiscalTransactionStore>();
        services.AddScoped<IFiscalTransactionStore>(sp => sp.GetRequiredService<FiscalTransactionStore>());
        services.AddScoped<IFiscalStartIntentStore>(sp => sp.GetRequiredService<FiscalTransactionStore>());
        services.AddScoped<IFiscalTransactionCoordinator, FiscalTransactionCoordinator>();
        services.AddScoped<IFiscalPosWorkflow, FiscalPosWorkflow>();
        services.AddScoped<IFiscalRecoveryAssessmentService, FiscalRecoveryAssessmentService>();
        services.AddScoped<IFiscalRecoveryExecutor, FiscalRecoveryExecutor>();
        services.AddScoped<IFiscalRecoveryWorkflow, FiscalRecoveryWorkflow>();
        services.AddScoped<FiscalPendingStartRecoveryService>();
    }

    /// <summary>Creates the database from the model when there is none, then runs the migrations not yet applied.</summary>
    public static void PrepareDatabase(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        db.Database.EnsureCreated();
        db.Database.Migrate();
    }

    /// <summary>The active currency and VAT rule from the restaurant, as DashboardView and SettingsView pick it.</summary>
    public static void RefreshActiveCurrency(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var restaurant = scope.ServiceProvider.GetRequiredService<AppDbContext>().Restaurants
            .AsNoTracking()
            .Where(r => r.IsActive)
            .OrderBy(r => r.Name)
            .FirstOrDefault();
        if (restaurant is not null)
            CurrencyInfo.Activate(restaurant.CurrencyCode, restaurant.CountryCode);
    }
}
