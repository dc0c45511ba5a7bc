/*
 * Signs one payment as a German receipt through a test client, only against the isolated test
 * database, and records the result as a fiscal transaction. SignPaymentAsync holds a one-slot gate
 * and runs the core steps. These load the payment, order and restaurant, find or create a pending
 * record for the order, and pin a JSON snapshot of the receipt in a file named by the record's
 * operation id. The client is then called, and the store promotes and completes the record.
 * SnapshotMatches rebuilds the same JSON so a stored transaction can be checked against the
 * current order and payment.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public static class FiskalyTestWorkspace
{
    /// <summary>
    /// Static and sized one, so only one signing runs at a time in this process. Two calls for one
    /// order therefore cannot both create a record or both write its snapshot.
    /// </summary>
    private static readonly SemaphoreSlim SigningGate = new(1, 1);

    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestaurantPOS-Fiskaly-TEST-UI");
    public static string DatabasePath => Path.Combine(DirectoryPath, "test-pos.db");

    public static void RequireTestDatabase(AppDbContext db)
    {
        // Both sides are turned into full paths and compared without case, so a relative or
        // differently cased data source for the same file still passes.
        if (!string.Equals(Path.GetFullPath(db.Database.GetDbConnection().DataSource), Path.GetFullPath(DatabasePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("TEST: signing is allowed only in the isolated TEST database.");
    }

    public static async Task<FiscalTransaction> SignPaymentAsync(AppDbContext db, FiskalyTestReceiptClient client, Guid paymentId, Guid restaurantId, CancellationToken cancellationToken = default)
    {
        await SigningGate.WaitAsync(cancellationToken);
        try
        {
            return await SignPaymentCoreAsync(db, client, paymentId, restaurantId, cancellationToken);
        }
        finally
        {
            SigningGate.Release();
        }
    }

    private static async Task<FiscalTransaction> SignPaymentCoreAsync(AppDbContext db, FiskalyTestReceiptClient client, Guid paymentId, Guid restaurantId, CancellationToken cancellationToken)
    {
        RequireTestDatabase(db);
        var payment = await db.Payments.AsNoTracking().SingleAsync(x => x.Id == paymentId);
        var order = await db.Orders.AsNoTracking().Include(x => x.Items).SingleAsync(x => x.Id == payment.OrderId && x.RestaurantId == restaurantId);
        // The snapshot and record are keyed per order, so an order with two or more payments is
        // refused.
        if (await db.Payments.CountAsync(x => x.OrderId == order.Id) != 1)
            throw new InvalidOperationException("TEST: multiple payments on one order need a separate mapping.");
        var restaurant = await db.Restaurants.AsNoTracking().SingleAsync(x => x.Id == restaurantId);
        if (restaurant.CountryCode != "DE")
            throw new InvalidOperationException("TEST: this SIGN DE test requires a German test restaurant.");

        var receipt = FiskalyTestReceipt.Create(order, payment);
        var store = new FiscalTransactionStore(db);
        // An existing record for the order is reused. Otherwise a pending record is created with a
        // new Guid and the current UTC time.
        var transaction = await store.GetByOrderIdAsync(order.Id) ?? await store.CreatePendingStartAsync(order.Id, restaurantId, "Fiskaly-TEST-Receipts", Guid.NewGuid(), DateTime.UtcNow);
        // A record from another provider or without an operation id is never reused or signed.
        if (transaction.Provider != "Fiskaly-TEST-Receipts" || transaction.OperationId is not { } operation)
            throw new InvalidOperationException("TEST: fiscal record belongs to another workflow.");

        var snapshotPath = Path.Combine(DirectoryPath, operation + ".receipt.json");
        var snapshot = JsonSerializer.Serialize(new { PaymentId = paymentId, Receipt = receipt });
        // An existing snapshot must equal the freshly serialized text exactly, so any change to
        // the order or payment after the first attempt stops the retry.
        if (File.Exists(snapshotPath))
        {
            if (await File.ReadAllTextAsync(snapshotPath) != snapshot)
                throw new InvalidOperationException("TEST: payment changed after signing started. Original snapshot preserved; review required.");
        }
        else
        {
            // Only a pending record may create its snapshot; a record in any later status must
            // already have one.
            if (transaction.Status != FiscalTransactionStatus.Pending)
                throw new InvalidOperationException("TEST: original receipt snapshot is missing. Restore the TEST files before continuing.");
            // The JSON is written to a .tmp file with write-through and flushed to disk before the
            // move, so the final name only appears with complete content.
            var temporary = snapshotPath + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(snapshot));
                stream.Flush(true);
            }
            File.Move(temporary, snapshotPath);
        }

        // A completed transaction is returned as is instead of being signed a second time.
        if (transaction.Status == FiscalTransactionStatus.Completed)
            return transaction;
        // Reached for pending and any other non-completed status. Only a pending record is
        // promoted with the provider's reference and start time before the completed result is
        // saved.
        var completed = await client.SignAsync(operation, receipt, cancellationToken);
        if (transaction.Status == FiscalTransactionStatus.Pending)
            await store.PromotePendingStartAsync(operation, new(completed.Provider, completed.TransactionReference, completed.StartedAtUtc));
        return await store.SaveCompletedAsync(completed);
    }

    public static bool SnapshotMatches(FiscalTransaction fiscal, Order order, Payment payment)
    {
        // A missing operation id or another provider means there is no snapshot to compare.
        if (fiscal.OperationId is not { } operation || fiscal.Provider != "Fiskaly-TEST-Receipts") return false;
        var path = Path.Combine(DirectoryPath, operation + ".receipt.json");
        try { return File.Exists(path) && File.ReadAllText(path) == JsonSerializer.Serialize(new { PaymentId = payment.Id, Receipt = FiskalyTestReceipt.Create(order, payment) }); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { return false; }
    }
}
