/*
 * Drives the users screen's view model over a fresh Client database. A cashier's screens and cash
 * permissions are saved into one semicolon-separated CashierAllowedSections value and read back by
 * a new view model. Waiters are added by name and are deactivated and reactivated through the same
 * screen.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Models;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The "Usuarios" screen's view model over the Client database, as the navigation builds it
/// (its constructor takes the context) and opens it (CargarAsync).
/// </summary>
public sealed class UsersTests : IDisposable
{
    private readonly ClientDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Returns the keys of the options that are ticked, in the order the screen lists them.
    /// </summary>
    private static string[] Selected(IEnumerable<CashierSectionOption> options) =>
        options.Where(option => option.IsSelected).Select(option => option.Key).ToArray();

    private string StoredSections(int userId)
    {
        // A fresh no-tracking context reads what was stored, not the screen's in-memory copy; a
        // null value reads as empty.
        using var context = _db.NewContext();
        return context.Users.AsNoTracking().Single(user => user.Id == userId).CashierAllowedSections ?? string.Empty;
    }

    [Fact]
    public async Task CashierSectionsAndCashPermissionsAreSavedApartAndReadBack()
    {
        var cashier = new User { Username = "caja1", FullName = "Cajera Uno", Role = UserRole.Cashier };
        _db.Save(cashier);
        var screen = new UsersViewModel(_db.NewContext());

        await screen.CargarAsync();

        // The cashier is preferred over the seeded admin; never configured, it shows the default
        // screens and no cash permission.
        Assert.Equal(cashier.Id, screen.SelectedUsuarioSistema?.Id);
        Assert.True(screen.MostrarApartadosCajero);
        Assert.Equal(["Ventas", "Para Llevar", "Pedidos", "Clientes", "Cocina", "Promociones", "Caja", "Reportes", "Configuracion"],
            Selected(screen.ApartadosDisponibles));
        Assert.Empty(Selected(screen.PermisosCajaDisponibles));

        // Reportes is turned off and Productos on, then saved through the screens action.
        screen.ApartadosDisponibles.Single(option => option.Key == "Reportes").IsSelected = false;
        screen.ApartadosDisponibles.Single(option => option.Key == "Productos").IsSelected = true;
        await screen.GuardarApartadosCajeroAsync();
        screen.PermisosCajaDisponibles.Single(option => option.Key == "Caja.RealizarCorte").IsSelected = true;
        screen.PermisosCajaDisponibles.Single(option => option.Key == "Caja.Movimientos").IsSelected = true;
        // Saving the cash permissions keeps the screens just saved.
        screen.ApartadosDisponibles.Single(option => option.Key == "Ventas").IsSelected = false;
        await screen.GuardarPermisosCajaAsync();

        // Besides the chosen keys, the stored list holds Caja.Configurado and
        // Caja.AccionesConfigurado. Sorting ordinally makes the check ignore the stored order.
        Assert.Equal(
            ["Caja", "Caja.AccionesConfigurado", "Caja.Configurado", "Caja.Movimientos", "Caja.RealizarCorte", "Clientes", "Cocina",
             "Configuracion", "Para Llevar", "Pedidos", "Productos", "Promociones", "Ventas"],
            StoredSections(cashier.Id).Split(';').Order(StringComparer.Ordinal));
        var reopened = new UsersViewModel(_db.NewContext());
        await reopened.CargarAsync();
        Assert.Contains("Productos", Selected(reopened.ApartadosDisponibles));
        Assert.DoesNotContain("Reportes", Selected(reopened.ApartadosDisponibles));
        // Movements once implied the cash actions; with the actions configured they stay off.
        Assert.Equal(["Caja.RealizarCorte", "Caja.Movimientos"], Selected(reopened.PermisosCajaDisponibles));

        // Choosing the admin hides the cashier sections and leaves none ticked.
        reopened.SelectedUsuarioSistema = reopened.UsuariosSistema.Single(user => user.Role == UserRole.Admin);
        Assert.False(reopened.MostrarApartadosCajero);
        Assert.Empty(Selected(reopened.ApartadosDisponibles));
    }

    [Fact]
    public async Task WaitersGetAUsernameFromTheirNameAndADeactivatedUserComesBack()
    {
        var screen = new UsersViewModel(_db.NewContext());
        await screen.CargarAsync();

        // Surrounding spaces are trimmed, giving waiter.ana.lopez. The same name added again gets
        // a username with a further suffix after that.
        screen.NombreMesero = "  Ana Lopez ";
        await screen.AgregarMeseroAsync();
        screen.NombreMesero = "Ana Lopez";
        await screen.AgregarMeseroAsync();

        Assert.Equal(2, screen.Meseros.Count);
        Assert.All(screen.Meseros, waiter => Assert.Equal(UserRole.Waiter, waiter.Role));
        var first = screen.Meseros.Single(waiter => waiter.Username == "waiter.ana.lopez");
        Assert.StartsWith("waiter.ana.lopez.", screen.Meseros.Single(waiter => waiter != first).Username);
        // A successful add clears the name box.
        Assert.Equal(string.Empty, screen.NombreMesero);

        // Deactivating moves the waiter from the waiter list into the deactivated list.
        await screen.DesactivarUsuarioAsync(first);
        Assert.Single(screen.Meseros);
        Assert.Equal(first.Id, Assert.Single(screen.UsuariosDesactivados).Id);

        // Reactivating puts the waiter back among the waiters and leaves the deactivated list
        // empty.
        await screen.ReactivarUsuarioAsync(screen.UsuariosDesactivados[0]);
        Assert.Equal(2, screen.Meseros.Count);
        Assert.Empty(screen.UsuariosDesactivados);
    }
}
