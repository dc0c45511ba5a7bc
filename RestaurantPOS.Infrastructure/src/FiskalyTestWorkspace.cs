/*
 * Signs one payment's receipt through a TEST receipt client, working only against an isolated TEST
 * database kept under the user's local application data folder. SignPaymentAsync lets one signing
 * run at a time in this process, and the core checks the database path, loads the payment, order
 * and restaurant, and then reuses or creates the order's fiscal record. A JSON snapshot of the
 * payment id and receipt is written once, under the record's operation id. Later attempts must
 * reproduce that snapshot exactly before the client is called again. SnapshotMatches rechecks that
 * file against the current order and payment and answers false instead of throwing.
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
    /// One slot, so at most one signing runs at a time within this process; separate processes are
    /// not coordinated by it.
    /// </summary>
    private static readonly SemaphoreSlim SigningGate = new(1, 1);

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RestaurantPOS-Fiskaly-TEST-UI");

    public static string DatabasePath => Path.Combine(DirectoryPath, "test-pos.db");

    public static void RequireTestDatabase(AppDbContext db)
    {
        // Compares full paths of the context's data source and the TEST database, ignoring case;
        // GetFullPath resolves a relative data source against the current directory, so any other
        // database throws before a query runs.
        if (!string.Equals(Path.GetFullPath(db.Database.GetDbConnection().DataSource), Path.GetFullPath(DatabasePath),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("TEST: signing is allowed only in the isolated TEST database.");
    }

    public static async Task<FiscalTransaction> SignPaymentAsync(
        AppDbContext db, FiskalyTestReceiptClient client, Guid paymentId, Guid restaurantId,
        CancellationToken cancellationToken = default)
    {
        // If the token cancels the wait, WaitAsync throws before the try, so no Release is issued
        // for a slot never taken.
        await SigningGate.WaitAsync(cancellationToken);
        try
        {
            return await SignPaymentCoreAsync(db, client, paymentId, restaurantId, cancellationToken);
        }
        finally
        {
            // Releasing in finally keeps a failing or cancelled core from leaving the gate held
            // for later callers.
            SigningGate.Release();
        }
    }

    private static async Task<FiscalTransaction> SignPaymentCoreAsync(
        AppDbContext db, FiskalyTestReceiptClient client, Guid paymentId, Guid restaurantId,
        CancellationToken cancellationToken)
    {
        RequireTestDatabase(db);
        // SingleAsync throws when the payment id is unknown; the restaurant filter on the next
        // query makes a payment from another restaurant fail the same way.
        var payment = await db.Payments.AsNoTracking().SingleAsync(x => x.Id == paymentId);
        var order = await db.Orders.AsNoTracking().Include(x => x.Items)
            .SingleAsync(x => x.Id == payment.OrderId && x.RestaurantId == restaurantId);
        // Only orders with exactly one payment are accepted, because the fiscal record below is
        // found by order id alone.
        if (await db.Payments.CountAsync(x => x.OrderId == order.Id) != 1)
            throw new InvalidOperationException("TEST: multiple payments on one order need a separate mapping.");
        var restaurant = await db.Restaurants.AsNoTracking().SingleAsync(x => x.Id == restaurantId);
        if (restaurant.CountryCode != "DE")
            throw new InvalidOperationException("TEST: this SIGN DE test requires a German test restaurant.");
        var receipt = FiskalyTestReceipt.Create(order, payment);
        var store = new FiscalTransactionStore(db);
        // An existing record for the order is reused so retries continue the same operation;
        // otherwise a pending-start record with a fresh operation id is created.
        var transaction = await store.GetByOrderIdAsync(order.Id)
            ?? await store.CreatePendingStartAsync(order.Id, restaurantId, "Fiskaly-TEST-Receipts", Guid.NewGuid(), DateTime.UtcNow);
        // Records from another provider, without an operation id, or marked Failed are refused
        // instead of being reused.
        if (transaction.Provider != "Fiskaly-TEST-Receipts" || transaction.OperationId is null || transaction.Status == FiscalTransactionStatus.Failed)
            throw new InvalidOperationException("TEST: fiscal record belongs to another workflow.");
        var operation = transaction.OperationId.Value;
        var snapshotPath = Path.Combine(DirectoryPath, operation + ".receipt.json");
        var snapshot = JsonSerializer.Serialize(new { paymentId, receipt });
        // Three cases: a snapshot exists and must equal the new one as a string; it is missing
        // after the record left PendingStart, which stops the flow; or it is missing on a
        // PendingStart record, which is the first attempt and writes it.
        if (File.Exists(snapshotPath))
        {
            if (await File.ReadAllTextAsync(snapshotPath) != snapshot)
                throw new InvalidOperationException("TEST: payment changed after signing started. Original snapshot preserved; review required.");
        }
        else if (transaction.Status != FiscalTransactionStatus.PendingStart)
        {
            throw new InvalidOperationException("TEST: original receipt snapshot is missing. Restore the TEST files before continuing.");
        }
        else
        {
            // Writing to a .tmp file with a flush to disk and then moving it means the snapshot
            // path never holds a partly written file; FileMode.Create overwrites a leftover .tmp.
            var temporary = snapshotPath + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(snapshot));
                stream.Flush(true);
            }
            File.Move(temporary, snapshotPath);
        }
        // A Finished record returns after the snapshot check without calling the client, so
        // repeating a successful call does not sign twice.
        if (transaction.Status == FiscalTransactionStatus.Finished) return transaction;
        var completed = await client.SignAsync(operation, receipt, cancellationToken);
        // Only a PendingStart record is promoted with the provider, reference and start time from
        // the client's result; other unfinished statuses go straight to saving the completed
        // result.
        if (transaction.Status == FiscalTransactionStatus.PendingStart)
            await store.PromotePendingStartAsync(operation, new FiscalTransactionStarted(completed.Provider, completed.TransactionReference, completed.StartedAtUtc));
        return await store.SaveCompletedAsync(completed);
    }

    public static bool SnapshotMatches(FiscalTransaction fiscal, Order order, Payment payment)
    {
        // Records without an operation id or from another provider never match.
        if (fiscal.OperationId is null || fiscal.Provider != "Fiskaly-TEST-Receipts") return false;
        var path = Path.Combine(DirectoryPath, fiscal.OperationId + ".receipt.json");
        // Builds the snapshot string the same way as SignPaymentCoreAsync, with payment.Id as the
        // id. InvalidOperationException and IOException become false, and any other exception
        // propagates.
        try
        {
            return File.Exists(path) && File.ReadAllText(path) == JsonSerializer.Serialize(new
            { paymentId = payment.Id, receipt = FiskalyTestReceipt.Create(order, payment) });
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
