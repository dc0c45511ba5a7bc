/*
 * Builds the program's real service container over a new SQLite file in a temporary folder,
 * prepares the database, and runs two start-up checks against it. One reads the POS project's
 * source text for every type named in a GetService or GetRequiredService call and requires each
 * name that matches an exported type of the assemblies holding AppDbContext and IRestaurantService
 * to be registered and resolvable in a scope. The other runs first-run setup and then sign-in
 * through CurrentUserSession, checking the static currency and user state it leaves behind.
 * Dispose resets that static state and deletes the folder.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Infrastructure;
using Xunit;

namespace RestaurantPOS.POS.Tests;

/// <summary>
/// The program's start as App joins it: PosServices over a SQLite file, the database prepared,
/// then the first-run setup and the login through CurrentUserSession.
/// </summary>
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder and an empty
    /// database file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pos-start-").FullName;
    private readonly ServiceProvider _services;

    public StartTests()
    {
        // ValidateOnBuild makes BuildServiceProvider throw when a registration's constructor
        // dependencies cannot be met, so a wiring error fails every test here.
        _services = PosServices.Add(new ServiceCollection(), Path.Combine(_folder, "restaurantpos.db"))
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        PosServices.PrepareDatabase(_services);
    }

    [Fact]
    public void EveryServiceTheScreensAskForResolves()
    {
        var src = Path.Combine(RepoRoot(), "RestaurantPOS.POS", "src");
        // A call such as GetRequiredService<RestaurantPOS.Application.IRestaurantService> yields
        // "IRestaurantService", because Split('.')[^1] keeps only the last segment. Generic
        // arguments stop the match at '<', so such calls are not collected.
        var asked = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"Get(?:Required)?Service<([\w.]+)>"))
            .Select(m => m.Groups[1].Value.Split('.')[^1])
            .ToHashSet();
        // This keeps the scan honest: an empty set from a wrong path would let the final assertion
        // pass with nothing checked.
        Assert.Contains("IRestaurantService", asked);

        // A built file cannot name a type that does not exist, so a name without a type comes from a
        // file still out of the build (e.g. a TSE service not written yet).
        var serviceTypes = new[] { typeof(AppDbContext), typeof(IRestaurantService) }
            .SelectMany(t => t.Assembly.GetExportedTypes()).ToList();
        // IsService tells whether a type is registered without building it; resolving it inside a
        // scope also lets scoped services be created.
        var registered = _services.GetRequiredService<IServiceProviderIsService>();
        using var scope = _services.CreateScope();
        // A name is unresolved when no exported type with that name is registered, or when the
        // first registered match resolves to null. Ordering keeps the failure message stable.
        var unresolved = asked
            .Where(name => serviceTypes.Any(t => t.Name == name))
            .Where(name => serviceTypes.FirstOrDefault(t => t.Name == name && registered.IsService(t)) is not { } type
                           || scope.ServiceProvider.GetService(type) is null)
            .Order()
            .ToList();
        Assert.Empty(unresolved);
    }

    [Fact]
    public async Task FirstRunSetupThenLoginSignsInTheAdminAndAWrongPasswordFails()
    {
        // Setup runs in a scope that is disposed before login, so sign-in reads what setup saved
        // through fresh scoped services.
        using (var scope = _services.CreateScope())
        {
            var setup = scope.ServiceProvider.GetRequiredService<IFirstRunSetupService>();
            Assert.True(await setup.IsSetupRequiredAsync());
            await setup.InitializeAsync("Zum Hirschen", "Anna", "long-enough", "Anna Admin", "SY", "SYN");
            Assert.False(await setup.IsSetupRequiredAsync());
        }
        // CurrencyInfo is static; this refresh makes the saved currency the active one, and the
        // test expects setup's code with VAT off.
        PosServices.RefreshActiveCurrency(_services);
        Assert.Equal(("SYN", false), (CurrencyInfo.ActiveCode, CurrencyInfo.VatEnabled));

        using (var scope = _services.CreateScope())
        {
            var auth = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();
            // Setup used "Anna" and sign-in uses "anna", so the test expects the user-name lookup
            // to ignore case.
            Assert.False(await CurrentUserSession.SignInAsync(scope.ServiceProvider, "anna", "wrong-password"));
            Assert.Null(CurrentUserSession.User);
            Assert.False(auth.HasPermission(AppPermission.ManageSettings));

            Assert.True(await CurrentUserSession.SignInAsync(scope.ServiceProvider, "anna", "long-enough"));
            var restaurant = (await scope.ServiceProvider.GetRequiredService<IRestaurantService>().GetAllAsync()).Single();
            Assert.Equal("Anna Admin", auth.CurrentUserName);
            // auth was resolved before sign-in, yet it sees the new user, so it reads the session
            // when asked.
            Assert.True(auth.HasRestaurantAccess(restaurant.Id) && auth.HasPermission(AppPermission.ManageSettings));
        }
    }

    public void Dispose()
    {
        // Session user and currency are static and shared across tests, so they are reset here.
        CurrentUserSession.User = null;
        CurrencyInfo.Activate(CurrencyInfo.Euro, "DE");
        _services.Dispose();
        // Pooled connections would keep the database file open and block deleting the folder.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "RestaurantPOS.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
