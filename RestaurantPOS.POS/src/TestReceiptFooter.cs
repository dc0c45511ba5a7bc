/*
 * Adds test-mode signing details under a receipt's tax number line and keeps them updated while
 * the window is open. Attach shows the text once and then calls Get every few seconds through a
 * dispatcher timer tied to the window's Loaded and Closed events. Get opens its own service scope
 * and database context, then reports the order's fiscal transaction only when it is finished and
 * its snapshot still matches the order and its single payment. Every returned text starts with a
 * TEST ONLY label.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Appends the Fiskaly test-mode signing evidence below the tax number line
/// while test mode is enabled, refreshing it periodically. No-op when disabled.
/// </summary>
internal static class TestReceiptFooter
{
    public static void Attach(Window window, TextBlock target, Guid orderId)
    {
        if (!FiskalyTestMode.Enabled) return;
        // The original text is captured once, so each refresh rebuilds from it instead of
        // appending again and again.
        var taxNumber = target.Text;
        var timer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromSeconds(3) };
        void Refresh()
        {
            try
            {
                target.Text = taxNumber + "\n" + Get(orderId);
            }
            catch
            {
                // An escaping exception from a timer tick would crash the app
                // for an optional, test-only display line; show the
                // "unavailable" state with the explicit TEST label instead.
                target.Text = taxNumber +
                    "\nTEST ONLY — signature status unavailable; review required.";
            }
        }

        // The first refresh runs at once, so the line is filled before the window loads. The timer
        // only runs between Loaded and Closed.
        Refresh();
        timer.Tick += (_, _) => Refresh();
        window.Loaded += (_, _) => timer.Start();
        window.Closed += (_, _) => timer.Stop();
    }

    public static string Get(Guid orderId)
    {
        if (!FiskalyTestMode.Enabled) return "";

        // Each call gets a new scope, so every refresh reads current data through its own context.
        using var scope = App.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        FiskalyTestWorkspace.RequireTestDatabase(db);

        // SingleOrDefault throws if an order has more than one transaction; under Attach that
        // reaches the catch and shows the "unavailable" text.
        var tx = db.FiscalTransactions.SingleOrDefault(x => x.OrderId == orderId);
        if (tx is null || tx.Status != FiscalTransactionStatus.Finished)
            return "TEST ONLY — NOT AN OFFICIAL RECEIPT\nTEST signature pending / not signed.";

        // Single throws if the order row is gone, with the same result under Attach.
        var order = db.Orders.AsNoTracking().Include(x => x.Items).Single(x => x.Id == orderId);
        var payments = db.Payments.AsNoTracking().Where(x => x.OrderId == orderId).ToList();
        // Zero payments or split payments are treated like a changed receipt; the signature is
        // only shown for exactly one payment whose snapshot matches.
        if (payments.Count != 1 || !FiskalyTestWorkspace.SnapshotMatches(tx, order, payments[0]))
            return "TEST ONLY — NOT AN OFFICIAL RECEIPT\nTEST receipt changed or snapshot missing. Signature cannot be matched to this receipt; review required.";

        return "TEST ONLY — NOT AN OFFICIAL RECEIPT\n" +
               $"TEST transaction: {tx.TransactionNumber}\n" +
               $"Start UTC: {tx.StartedAtUtc:yyyy-MM-dd HH:mm:ss}\n" +
               $"End UTC: {tx.CompletedAtUtc:yyyy-MM-dd HH:mm:ss}\n" +
               $"Signature counter: {tx.SignatureCounter}\n" +
               $"Client serial: {tx.RecordingSystemSerialNumber}\n" +
               $"TSE serial: {tx.TseSerialNumber}\n" +
               $"Signature: {tx.SignatureValue}";
    }
}
