/*
 * Asks for an administrator's credentials in a modal dialog and checks them against the database,
 * so one sensitive action can be approved while the current user stays signed in. It returns null
 * when the dialog is cancelled or the credentials fail; otherwise it returns the matching admin
 * and any replacement password hash for the caller to store.
 */
using System.Threading;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public sealed record AdminAuthorizationResult(User Admin, string? UpgradedPasswordHash);

public static class AdminAuthorizationService
{
    /// <summary>
    /// Solicita credenciales reales de un administrador para autorizar
    /// una acción sensible sin cambiar de usuario.
    /// </summary>
    public static async Task<AdminAuthorizationResult?> RequestAsync(
        RestaurantDbContext context,
        string action,
        Window? owner = null,
        CancellationToken cancellationToken = default)
    {
        var dialog = new AdminAuthorizationWindow(action)
        {
            Owner = owner ?? Application.Current.MainWindow
        };

        // Anything but an explicit true result, such as closing the window, counts as a cancel and
        // returns null without touching the database.
        if (dialog.ShowDialog() != true)
            return null;

        var admin = await context.Users.FirstOrDefaultAsync(user =>
            user.IsActive &&
            user.Role == UserRole.Admin &&
            user.Username == dialog.AdminUsername,
            cancellationToken);

        if (admin is null ||
            !PasswordSecurity.Verify(dialog.AdminPassword, admin.PasswordHash, out var upgradedHash))
        {
            MessageBox.Show(
                "Las credenciales de administrador no son válidas.",
                "Autorización requerida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return null;
        }

        return new AdminAuthorizationResult(admin, upgradedHash);
    }
}
