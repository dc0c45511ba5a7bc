/*
 * In test mode, appends a signature status to a receipt text block and re-reads it every three
 * seconds while the window is open. Get reads the transaction, order and payments in a fresh
 * scope. It returns a pending notice, a mismatch notice or the signature details. Outside test
 * mode, Attach does nothing and Get returns an empty string.
 */
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RestaurantPOS.POS.Views;

internal static class TestReceiptFooter
{
    public static void Attach(Window window, TextBlock target, Guid orderId)
    {
        if (!FiskalyTestMode.Enabled) return;
        // The text present at attach time is kept as the first line on every refresh.
        var taxNumber = target.Text;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        void Refresh()
        {
            // If the lookup throws, the footer shows an "unavailable" notice and the timer keeps
            // trying.
            try { target.Text = taxNumber + "\n" + Get(orderId); }
            catch { target.Text = taxNumber + "\nTEST ONLY — signature status unavailable; review required."; }
        }
        // The first refresh runs immediately. The timer starts only when the window has loaded and
        // stops when it closes.
        Refresh();
        timer.Tick += (_, _) => Refresh();
        window.Loaded += (_, _) => timer.Start();
        window.Closed += (_, _) => timer.Stop();
    }

    public static string Get(Guid orderId)
    {
        if (!FiskalyTestMode.Enabled) return "";
        // A new scope on each call gives each tick its own database context, so it sees the latest
        // status.
        using var scope = App.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        FiskalyTestWorkspace.RequireTestDatabase(db);

        var tx = db.FiscalTransactions.SingleOrDefault(x => x.OrderId == orderId);
        // A missing transaction also takes this branch, because null is never Committed.
        if (tx?.Status != FiscalTransactionStatus.Committed)
            return "TEST ONLY — NOT AN OFFICIAL RECEIPT\nTEST signature pending / not signed.";

        var order = db.Orders.AsNoTracking().Include(x => x.Items).Single(x => x.Id == orderId);
        var payments = db.Payments.AsNoTracking().Where(x => x.OrderId == orderId).ToList();
        // Exactly one payment is required, and the stored snapshot must match the current order
        // and that payment.
        if (payments.Count != 1 || !FiskalyTestWorkspace.SnapshotMatches(tx, order, payments[0]))
            return "TEST ONLY — NOT AN OFFICIAL RECEIPT\nTEST receipt changed or snapshot missing. Signature cannot be matched to this receipt; review required.";

        return $"""
TEST ONLY — NOT AN OFFICIAL RECEIPT
TEST transaction: {tx.TransactionNumber}
Start UTC: {tx.StartedAtUtc:yyyy-MM-dd HH:mm:ss}
End UTC: {tx.CompletedAtUtc:yyyy-MM-dd HH:mm:ss}
Signature counter: {tx.SignatureCounter}
Client serial: {tx.RecordingSystemSerialNumber}
TSE serial: {tx.TseSerialNumber}
Signature: {tx.SignatureValue}
""";
    }
}
