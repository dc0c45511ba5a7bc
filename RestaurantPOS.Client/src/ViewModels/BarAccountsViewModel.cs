/*
 * Lists the open bar accounts and offers commands to create, open, hand over or move one.
 * LoadAsync reads the orders and their payments without tracking and rebuilds the shared Accounts
 * collection, using IsBusy to refuse overlapping loads. Opening or creating an account sends
 * MainViewModel's NavigateCommand a ("BarOrder", order id) tuple. Transfer and move call
 * OpenAccountService and then run LoadAsync again, so the list shows the new state. Errors are
 * shown in message boxes instead of being thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System.Collections.ObjectModel;

namespace RestaurantPOS.Client.ViewModels;

public partial class BarAccountsViewModel : ObservableObject
{
    private readonly RestaurantDbContext _db;
    private readonly MainViewModel _main;
    private readonly OpenAccountService _accounts;
    private readonly SelectWaiterViewModel _waiters;

    /// <summary>
    /// Rebuilt in full on each load: it is cleared, then one row is added per account.
    /// </summary>
    public ObservableCollection<BarAccountRow> Accounts { get; } = new();

    [ObservableProperty]
    private bool _isBusy;

    public BarAccountsViewModel(
        RestaurantDbContext db,
        MainViewModel main,
        OpenAccountService accounts,
        SelectWaiterViewModel waiters)
    {
        _db = db;
        _main = main;
        _accounts = accounts;
        _waiters = waiters;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A call made while a load is running returns at once and does not queue another load.
        if (IsBusy) return;

        IsBusy = true;

        try
        {
            // Keeps only bar-account orders that are still open and not merged into another order,
            // oldest first.
            var orders = await _db.Orders
                .AsNoTracking()
                .Include(order => order.User)
                .Include(order => order.OrderItems)
                .Where(order =>
                    order.ServiceMode == OrderServiceMode.BarAccount &&
                    order.MergedIntoOrderId == null &&
                    order.Status != OrderStatus.Cancelled &&
                    order.Status != OrderStatus.Closed &&
                    order.Status != OrderStatus.Paid)
                .OrderBy(order => order.CreatedAt)
                .ToListAsync();

            var orderIds = orders.Select(order => order.Id).ToList();

            // Payment totals for all listed orders come from one grouped query. Orders with no
            // payments are absent from the dictionary.
            var paidByOrder = await _db.Payments.AsNoTracking()
                .Where(payment => orderIds.Contains(payment.OrderId))
                .GroupBy(payment => payment.OrderId)
                .Select(group => new { OrderId = group.Key, Paid = group.Sum(payment => payment.Amount) })
                .ToDictionaryAsync(result => result.OrderId, result => result.Paid);

            Accounts.Clear();

            foreach (var order in orders)
            {
                // Gives 0 when an order has no payments, so an unpaid account shows Paid 0 against
                // its Total.
                var paid = paidByOrder.GetValueOrDefault(order.Id);

                // A blank label falls back to the numbered default, for example "Cuenta de bar
                // #12". The item count sums quantities of items that are not cancelled: quantities
                // 2 and 1, plus a cancelled item of 3, give 3.
                Accounts.Add(new BarAccountRow(
                    order.Id,
                    string.IsNullOrWhiteSpace(order.AccountLabel)
                        ? $"Cuenta de bar #{order.Id}"
                        : order.AccountLabel!,
                    order.User?.FullName ?? "Sin responsable",
                    order.CreatedAt,
                    order.Total,
                    paid,
                    order.OrderItems
                        .Where(item => item.Status != ItemStatus.Cancelled)
                        .Sum(item => item.Quantity)));
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "No se pudieron cargar las cuentas abiertas: " + ex.GetBaseException().Message,
                "Cuentas de bar",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Resets even after an error. Without this, every later LoadAsync would return at the
            // busy check.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task NewAccountAsync()
    {
        var window = new InputBoxWindow("Nombre o referencia de la cuenta (opcional):", "Nueva cuenta de bar", "")
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        // A cancelled dialog creates nothing. An empty reference is accepted, and the list then
        // shows the default label.
        if (window.ShowDialog() != true) return;

        // With no logged-in user the id becomes 0, which the next check rejects before any account
        // is created.
        var currentUserId = _main.CurrentUser?.Id ?? 0;

        if (currentUserId <= 0)
        {
            System.Windows.MessageBox.Show(
                "No se pudo identificar al usuario que abrirá la cuenta.",
                "Cuentas de bar",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        try
        {
            var order = await _accounts.OpenBarAccountAsync(
                currentUserId,
                window.ResultText);

            // Goes straight to the new account's order screen instead of reloading this list.
            _main.NavigateCommand.Execute(
                new Tuple<string, object?>("BarOrder", order.Id));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "No se pudo abrir la cuenta: " + ex.GetBaseException().Message,
                "Cuentas de bar",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenAccount(BarAccountRow row)
    {
        if (row == null) return;

        _main.NavigateCommand.Execute(
            new Tuple<string, object?>("BarOrder", row.OrderId));
    }

    [RelayCommand]
    private async Task TransferResponsibility(BarAccountRow row)
    {
        if (row == null) return;

        // Refreshes the waiter list so the picker shows current data.
        await _waiters.LoadAsync();

        var window = new SelectWaiterWindow(_waiters)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        // Cancelling or confirming with no waiter chosen leaves the account unchanged.
        if (window.ShowDialog() != true || window.SelectedWaiter == null)
            return;

        try
        {
            await _accounts.TransferResponsibilityAsync(
                row.OrderId,
                window.SelectedWaiter.Id,
                _main.CurrentUser?.Id ?? 0);

            // Reloads so the row shows its new responsible user.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "No se pudo transferir la cuenta: " + ex.GetBaseException().Message,
                "Cuentas de bar",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task MoveToTable(BarAccountRow row)
    {
        if (row == null) return;

        // Special tables are excluded by exact name, and each option's text shows whether the
        // table is free or occupied.
        var tables = await _db.Tables.AsNoTracking()
            .Where(table =>
                table.Name != "TAKEAWAY_INTERNAL" &&
                table.Name != "PARA LLEVAR" &&
                table.Name != "PEDIDOS_INTERNAL")
            .OrderBy(table => table.SalonName).ThenBy(table => table.Name)
            .Select(table => new TableAccountTarget(table.Id,
                $"{table.SalonName} · {table.Name} · {(table.Status == TableStatus.Free ? "Libre" : "Ocupada")}"))
            .ToListAsync();

        var window = new TableAccountTargetWindow(
            "Mover cuenta a una mesa",
            "Si eliges una mesa libre, se moverá la cuenta. Si está ocupada, se juntarán las dos cuentas.",
            tables)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (window.ShowDialog() != true || window.SelectedId == null) return;

        try
        {
            // As the dialog text states, a free table receives the account and an occupied one
            // merges both accounts. The list is reloaded afterwards.
            await _accounts.MoveToTableAsync(row.OrderId, window.SelectedId.Value,
                _main.CurrentUser?.Id ?? 0);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("No se pudo mover la cuenta: " + ex.GetBaseException().Message,
                "Cuentas de bar", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }
}
