/*
 * Lists, in a test-only window, the payments whose orders belong to the logged-in user's
 * restaurant, newest first, each with its fiscal transaction status and a button to sign or verify
 * it. Loading and every sign button share the busy flag, so only one load or signing runs at a
 * time, and the window will not close while one is running. Each load and each signing opens its
 * own service scope and database context. Signing first checks restaurant authorization, then
 * calls FiskalyTestWorkspace.SignPaymentAsync with the test client, and the row shows the saved
 * transaction or an error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RestaurantPOS.POS.Views;

internal sealed class FiskalyTestPaymentsWindow : Window
{
    /// <summary>
    /// Holds one bordered panel per payment, cleared and rebuilt by every LoadAsync.
    /// </summary>
    private readonly StackPanel rows = new();
    private readonly TextBlock summary = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0,0,0,15)
    };
    /// <summary>
    /// Set by RefreshAsync and by each row's sign button, and read by Closing; all of these run on
    /// the UI thread, so a plain bool is enough to stop them overlapping.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Maps a payment id to error text that is appended in red under that payment's row; when null,
    /// no such text is shown.
    /// </summary>
    private readonly Func<Guid, string?>? getError;

    public FiskalyTestPaymentsWindow() : this(null) { }

    public FiskalyTestPaymentsWindow(Func<Guid, string?>? getError)
    {
        this.getError = getError;
        Title = "TEST ONLY — Fiskaly payment signatures";
        Width = 950;
        Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        StackPanel root = new() { Margin = new Thickness(20) };

        summary.Text =
            "TEST ONLY. Supported committed payments are signed automatically. " +
            "This panel lets you inspect or retry the same transaction. " +
            "Order-start/update/cancel lifecycle is still under development.\n" +
            "Supported: EUR cash/card, 19%/7%/0%, discounts and paid split-order receipts. " +
            "Tips and extra delivery fees remain blocked until VAT mapping is implemented.\n" +
            "Delivered orders appear after settlement; closing a delivery alone does not add a payment.";

        root.Children.Add(summary);

        Button refresh = new()
        {
            Content = "Refresh signature status",
            Padding = new Thickness(12,6,12,6),
            Margin = new Thickness(0,0,0,12),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        refresh.Click += async (_, _) => await RefreshAsync();

        root.Children.Add(refresh);
        root.Children.Add(rows);

        Content = new ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // The first load runs when the window is shown; the Refresh button repeats the same path.
        Loaded += async (_, _) => await RefreshAsync();
        // Cancels closing while a load or signing is in progress.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
    }

    private async Task RefreshAsync()
    {
        // A click during a running load or signing is dropped, not queued.
        if (busy) return;
        busy = true;
        try { await LoadAsync(); }
        catch
        {
            // Any load failure only replaces the summary; rows already added stay, so a failure
            // after the clear can leave a partial list.
            summary.Text = "TEST status could not be loaded. Refresh to try again; no payment was repeated.";
        }
        finally { busy = false; }
    }

    private async Task LoadAsync()
    {
        // Without test mode or a logged-in user the method returns early and the current rows stay
        // unchanged.
        if (!FiskalyTestMode.Enabled || CurrentUserSession.User is null) return;

        using IServiceScope operationScope = App.CreateScope();
        AppDbContext db = operationScope.ServiceProvider.GetRequiredService<AppDbContext>();
        FiskalyTestWorkspace.RequireTestDatabase(db);
        Guid restaurantId = CurrentUserSession.User.RestaurantId;
        // The subquery keeps only payments whose order carries the user's restaurant id; results
        // are read without change tracking because they are only displayed.
        List<Payment> payments = await db.Payments.AsNoTracking()
            .Where(p =>
                db.Orders.Any(o =>
                    o.Id == p.OrderId &&
                    o.RestaurantId == restaurantId))
            .OrderByDescending(p => p.PaidAt)
            .ToListAsync();

        rows.Children.Clear();
        if (payments.Count == 0)
            rows.Children.Add(new TextBlock
            {
                Text = "No TEST payments yet. Make a test sale in Restaurant, Takeaway or Delivery, then return here."
            });

        foreach (Payment payment in payments)
        {
            // Each payment costs two more queries. SingleAsync throws if the order is missing, and
            // SingleOrDefaultAsync throws if an order has two transactions; either ends the whole
            // load in RefreshAsync's catch. Split payments of one order show the same transaction.
            Order order = await db.Orders.AsNoTracking()
                .SingleAsync(o => o.Id == payment.OrderId);
            FiscalTransaction? transaction = await db.FiscalTransactions.AsNoTracking()
                .SingleOrDefaultAsync(f => f.OrderId == order.Id);

            StackPanel row = new() { Margin = new Thickness(12) };
            row.Children.Add(new TextBlock
            {
                Text = $"#{order.OrderNumber} · {order.Type} · {payment.Amount:F2} {payment.CurrencyCode} · {payment.Method}",
                FontWeight = FontWeights.Bold
            });

            TextBlock result = new()
            {
                Text = transaction is null
                    ? "Not signed"
                    : $"{transaction.Status} · Transaction {transaction.TransactionNumber}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0,6,0,6)
            };
            // For example, if getError returns text for this payment id, it is added on a new line
            // and the row turns dark red.
            string? error = getError?.Invoke(payment.Id);
            if (error is not null)
            {
                result.Text += "\n" + error;
                result.Foreground = Brushes.DarkRed;
            }
            row.Children.Add(result);

            Button button = new()
            {
                Content = "Sign / verify this TEST payment",
                Padding = new Thickness(12,6,12,6),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            button.Click += async (_, _) =>
            {
                // Uses the same busy flag as RefreshAsync, so a refresh and a signing cannot run
                // together.
                if (busy) return;
                busy = true;
                button.IsEnabled = false;
                result.Text = "Checking TEST identity and signing…";
                try
                {
                    using IServiceScope operationScope = App.CreateScope();
                    // Runs before the database context is fetched; if it throws, signing never
                    // starts and the catch shows its message.
                    operationScope.ServiceProvider
                        .GetRequiredService<IAuthorizationService>()
                        .RequireRestaurant(restaurantId);
                    AppDbContext operationDb = operationScope.ServiceProvider
                        .GetRequiredService<AppDbContext>();
                    FiscalTransaction signed = await FiskalyTestWorkspace.SignPaymentAsync(
                        operationDb,
                        FiskalyTestMode.Client,
                        payment.Id,
                        restaurantId);
                    result.Text =
                        $"TEST signature saved · Transaction {signed.TransactionNumber}\n" +
                        $"{signed.TransactionReference}\n" +
                        "Reopen the receipt to include the stored TEST signature.";
                    result.Foreground = Brushes.DarkGreen;
                }
                catch (Exception ex)
                {
                    // Only an InvalidOperationException whose message starts with "TEST:" is shown
                    // word for word; any other failure, such as a network error, gets the generic
                    // retry text.
                    result.Text = ex is InvalidOperationException &&
                        ex.Message.StartsWith("TEST:", StringComparison.Ordinal)
                            ? ex.Message
                            : "TEST operation not confirmed. Check your connection and retry this same payment. No new payment is created.";
                    result.Foreground = Brushes.DarkRed;
                }
                finally
                {
                    // Clears busy and re-enables the button even after a failure, so the same
                    // payment can be retried.
                    busy = false;
                    button.IsEnabled = true;
                }
            };
            row.Children.Add(button);

            rows.Children.Add(new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0,0,0,10),
                Child = row
            });
        }
    }
}
