using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The login window's job through the authentication service its view model calls, registered as
/// the program registers it (LoginViewModel starts a WPF DispatcherTimer, so it cannot be built here).
/// </summary>
public sealed class LoginTests : IDisposable
{
    private readonly ClientDatabase _db = new(services =>
        services.AddSingleton<IAuthenticationService, SecureAuthenticationService>());

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task ANewStationReplacesItsDefaultAdminWithTheOneSetUpAtFirstLoginAndThenSignsInOnlyActiveUsers()
    {
        // The database comes with the station's admin (admin/admin); another admin still holds a
        // default password.
        _db.Save(
            new User { Username = "root", FullName = "Otro", Role = UserRole.Admin, PasswordHash = "admin123" },
            new User { Username = "pepe", FullName = "Pepe", Role = UserRole.Cashier, PasswordHash = PasswordSecurity.Hash("caja-2026"), IsActive = false });
        var auth = _db.Services.GetRequiredService<IAuthenticationService>();

        Assert.True(await auth.RequiresInitialSetupAsync());
        Assert.Null(await auth.LoginAsync("admin", "admin"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.CreateInitialAdminAsync("gerente", "Gerente", "clave-1", "clave-2"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.CreateInitialAdminAsync("PEPE", "Gerente", "clave-1", "clave-1"));

        var created = await auth.CreateInitialAdminAsync(" gerente ", "Gerente General", "clave-1", "clave-1");

        Assert.Equal(("gerente", "Gerente General"), (auth.GetCurrentUser()!.Username, auth.GetCurrentUser()!.FullName));
        Assert.False(await auth.RequiresInitialSetupAsync());
        using (var context = _db.NewContext())
        {
            var admins = await context.Users.AsNoTracking().Where(u => u.Role == UserRole.Admin).OrderBy(u => u.Id).ToListAsync();
            // The station admin's row is taken over; the other default one can no longer sign in.
            Assert.Equal([(1, "gerente", true), (2, "root", false)], admins.Select(u => (u.Id, u.Username, u.IsActive)));
        }
        await auth.LogoutAsync();
        Assert.Null(auth.GetCurrentUser());
        Assert.Null(await auth.LoginAsync("pepe", "caja-2026"));
        Assert.Null(await auth.LoginAsync("gerente", "clave-2"));
        Assert.Equal(created.Id, (await auth.LoginAsync("gerente ", "clave-1"))?.Id);
        Assert.Equal(created.Id, auth.GetCurrentUser()?.Id);
    }

    [Fact]
    public async Task InitialSetupThatAnotherStationAlreadyCompletedAddsNoSecondAdmin()
    {
        _db.Save(new User { Username = "gerente", FullName = "Gerente", Role = UserRole.Admin, PasswordHash = PasswordSecurity.Hash("clave-1") });
        var auth = _db.Services.GetRequiredService<IAuthenticationService>();

        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.CreateInitialAdminAsync("otro", "Otro Admin", "clave-2", "clave-2"));

        using var context = _db.NewContext();
        Assert.False(await context.Users.AnyAsync(u => u.Username == "otro"));
    }
}
