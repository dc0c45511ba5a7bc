using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Infrastructure.Services;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The Client's RestaurantDbContext on an in-memory SQLite database (the program uses SQL Server),
/// created with EnsureCreated and registered as the program registers it (transient).
/// </summary>
public sealed class ClientDatabase : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public ServiceProvider Services { get; }

    public ClientDatabase(Action<IServiceCollection>? register = null)
    {
        _connection.Open();
        var services = new ServiceCollection();
        services.AddDbContext<RestaurantDbContext>(
            options => options.UseSqlite(_connection).ReplaceService<IModelCustomizer, SqliteModelCustomizer>(),
            ServiceLifetime.Transient,
            ServiceLifetime.Transient);
        services.AddSingleton<ISalesEventService, SalesEventService>();
        register?.Invoke(services);
        Services = services.BuildServiceProvider();
        using var context = NewContext();
        context.Database.EnsureCreated();
    }

    /// <summary>The till services the sales screen joins over the context, registered as the program registers them.</summary>
    public static void AddTillServices(IServiceCollection services)
    {
        services.AddSingleton<StationSettingsService>();
        services.AddSingleton<TerminalContext>();
        services.AddSingleton<OfflineOutboxService>();
        services.AddSingleton<IInventoryService, ReliableInventoryService>();
        services.AddTransient<PaidOrderInventoryService>();
        services.AddTransient<ICashDrawerService, CashDrawerService>();
    }

    public RestaurantDbContext NewContext() => Services.GetRequiredService<RestaurantDbContext>();

    /// <summary>
    /// The same SQLite set-up for another service collection (a web host's), by connection string:
    /// with a database file each context opens its own connection, so background work the program
    /// starts (the sale-completed stock pass) can run beside a request.
    /// </summary>
    public static DbContextOptionsBuilder UseClientSqlite(DbContextOptionsBuilder options, string connectionString) =>
        options.UseSqlite(connectionString).ReplaceService<IModelCustomizer, SqliteModelCustomizer>();

    /// <summary>Saves the given entities in one context; their generated ids are set afterwards.</summary>
    public void Save(params object[] entities)
    {
        using var context = NewContext();
        context.AddRange(entities);
        context.SaveChanges();
    }

    public void Dispose()
    {
        Services.Dispose();
        _connection.Dispose();
    }

    /// <summary>
    /// Runs the program's own model building, then gives Orders.RowVersion a default: SQLite has
    /// no rowversion type, so the column would otherwise stay empty and break NOT NULL.
    /// </summary>
    private sealed class SqliteModelCustomizer(ModelCustomizerDependencies dependencies)
        : RelationalModelCustomizer(dependencies)
    {
        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            base.Customize(modelBuilder, context);
            modelBuilder.Entity<Order>().Property(order => order.RowVersion).HasDefaultValueSql("randomblob(8)");
        }
    }
}

/// <summary>
/// The Client keeps its settings files (station, terminal, permissions, KDS token) under the
/// user's AppData, and the split bill's state under LocalAppData; the tests get a temporary folder
/// for both (XDG_CONFIG_HOME and XDG_DATA_HOME on Linux) before any test runs.
/// </summary>
internal static class TestAppData
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Isolate()
    {
        var folder = Path.Combine(Path.GetTempPath(), "restaurantpos-client-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(folder, recursive: true); } catch (IOException) { } };
    }
}
