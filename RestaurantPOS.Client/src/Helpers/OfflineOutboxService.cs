/*
 * Keeps sales made while offline in a JSON file under the user's application-data folder and later
 * replays them into the database. Each read or write of the file happens under this instance's
 * lock: the whole store is loaded, changed and written back through a temporary file. EnqueueSale
 * adds an item unless its OperationId is already queued. TrySyncPendingAsync takes a snapshot of
 * pending items and, for each one, writes the order, payment and cash-register totals in one
 * transaction, runs inventory processing, and then marks the item synced or failed.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Cola local de ventas offline del POS, guardada en un archivo JSON.
/// </summary>
public sealed class OfflineOutboxService
{
    /// <summary>
    /// Used only when writing. Reads use the default serializer options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;
    /// <summary>
    /// Guards every load-modify-save cycle, but only among callers that share this instance.
    /// </summary>
    private readonly object _gate = new();

    public OfflineOutboxService()
    {
        // The folder is created up front so the first save has a directory to write into.
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
        Directory.CreateDirectory(baseDir);
        _path = Path.Combine(baseDir, "offline_outbox.json");
    }

    /// <summary>Cuenta las ventas pendientes. Filtra por terminal.</summary>
    public int GetPendingCount(string terminalCode)
    {
        // A null or blank code counts pending items from every terminal. Otherwise the terminal
        // code is matched case-insensitively.
        terminalCode = (terminalCode ?? string.Empty).Trim();
        lock (_gate)
        {
            return LoadUnsafe().Items.Count(i =>
                i.Status == OfflineOutboxStatus.Pending &&
                (string.IsNullOrWhiteSpace(terminalCode) || string.Equals(i.TerminalCode, terminalCode, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>Solo pendientes del terminal, ordenadas por fecha de creación.</summary>
    public IReadOnlyList<OfflineSaleOutboxItem> GetPendingSales(string terminalCode)
    {
        terminalCode = (terminalCode ?? string.Empty).Trim();
        lock (_gate)
        {
            // Each call deserializes fresh objects, so changing the returned items does not touch
            // the file.
            return LoadUnsafe().Items
                .Where(i => i.Status == OfflineOutboxStatus.Pending &&
                            (string.IsNullOrWhiteSpace(terminalCode) || string.Equals(i.TerminalCode, terminalCode, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(i => i.CreatedAt)
                .ToList();
        }
    }

    public void EnqueueSale(OfflineSaleOutboxItem item)
    {
        lock (_gate)
        {
            var store = LoadUnsafe();
            // A repeated OperationId is ignored whatever its status, so queuing an already synced
            // sale again does nothing.
            if (store.Items.Any(i => i.OperationId == item.OperationId)) return;
            store.Items.Add(item);
            SaveUnsafe(store);
        }
    }

    /// <summary>Sincroniza todas las ventas pendientes; devuelve cuántas se sincronizaron.</summary>
    public async Task<int> TrySyncPendingAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        // The snapshot is taken under the lock and the lock is released before database work.
        // Items queued later wait for the next call. Unlike GetPendingSales, this does not filter
        // by terminal.
        List<OfflineSaleOutboxItem> batch;
        lock (_gate)
        {
            batch = LoadUnsafe().Items
                .Where(i => i.Status == OfflineOutboxStatus.Pending)
                .OrderBy(i => i.CreatedAt)
                .ToList();
        }
        if (batch.Count == 0) return 0;

        var synced = 0;
        foreach (var item in batch)
        {
            // Sits outside the per-item try, so cancellation leaves the method. Items already
            // marked synced stay synced.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Each sale gets its own scope and DbContext, so entities tracked for a failed
                // item do not carry over to the next.
                using var scope = serviceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
                var terminalContext = scope.ServiceProvider.GetRequiredService<TerminalContext>();

                // The execution strategy may run this delegate again after a transient failure.
                // Clearing the change tracker first drops entities left by an earlier attempt.
                var orderId = await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
                {
                    db.ChangeTracker.Clear();
                    await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

                    // A payment with this OperationId means the sale was already stored, for
                    // example if a run failed after the commit. The open transaction is committed
                    // empty and that payment's order is returned, so nothing is written twice.
                    var existingPayment = await db.Payments.AsNoTracking()
                        .FirstOrDefaultAsync(p => p.OperationId == item.OperationId, cancellationToken);
                    if (existingPayment is not null)
                    {
                        await tx.CommitAsync(cancellationToken);
                        return existingPayment.OrderId;
                    }

                    // If no terminal matches the stored code, the terminal the context reports as
                    // current is used.
                    var terminal = await db.Terminals
                        .FirstOrDefaultAsync(t => t.Code == item.TerminalCode, cancellationToken)
                        ?? terminalContext.GetCurrentTerminal(db);

                    Order order;
                    // Null, zero or a negative value gets a new takeaway order. A positive id that
                    // no longer exists also falls back to a new takeaway order.
                    if (item.Sale.ServerOrderId is > 0)
                    {
                        order = await db.Orders
                            .Include(o => o.OrderItems)
                            .ThenInclude(oi => oi.Extras)
                            .FirstOrDefaultAsync(o => o.Id == item.Sale.ServerOrderId.Value, cancellationToken)
                            ?? await CreateTakeawayOrderAsync(db, item, cancellationToken);
                    }
                    else
                    {
                        order = await CreateTakeawayOrderAsync(db, item, cancellationToken);
                    }

                    // An existing server order keeps its own OperationId. Its totals and discounts
                    // are overwritten by the offline sale's values.
                    order.OperationId ??= item.OperationId;
                    order.Subtotal = item.Sale.Subtotal;
                    order.Tax = item.Sale.Tax;
                    order.Total = item.Sale.Total;
                    order.PromotionDiscountAmount = item.Sale.PromotionDiscountAmount;
                    order.DiscountType = item.Sale.DiscountType;
                    order.DiscountValue = item.Sale.DiscountValue;
                    order.DiscountAmount = item.Sale.DiscountAmount;
                    order.Status = OrderStatus.Paid;
                    // Without a recorded close time, the local clock at sync time is used.
                    order.ClosedAt = item.Sale.ClosedAt ?? DateTime.Now;

                    // order.Id is already set here, because either the order was loaded or
                    // CreateTakeawayOrderAsync saved it.
                    var payment = new Payment
                    {
                        OrderId = order.Id,
                        OperationId = item.OperationId,
                        CashierUserId = item.Sale.CashierUserId,
                        TerminalId = terminal.Id,
                        TerminalCodeSnapshot = terminal.Code,
                        LocalFolioNumber = item.Sale.LocalFolioNumber,
                        LocalFolioText = item.Sale.LocalFolioText,
                        PaymentMethod = item.Sale.PaymentMethod,
                        Amount = item.Sale.Total,
                        CashAmount = item.Sale.CashAmount,
                        CardAmount = item.Sale.CardAmount,
                        TransferAmount = item.Sale.TransferAmount,
                        ReferenceFolio = item.Sale.ReferenceFolio,
                        Tip = item.Sale.Tip,
                        CreatedAt = item.Sale.CreatedAt
                    };
                    db.Payments.Add(payment);

                    // Picks the most recently opened register still open on this terminal. If
                    // there is none, the payment has no register and no totals change.
                    var cashRegister = await db.CashRegisters
                        .Where(c => c.ClosedAt == null && c.TerminalId == terminal.Id)
                        .OrderByDescending(c => c.OpenedAt)
                        .FirstOrDefaultAsync(cancellationToken);
                    if (cashRegister is not null)
                    {
                        payment.CashRegisterId = cashRegister.Id;
                        cashRegister.TotalCash += payment.CashAmount;
                        cashRegister.TotalCard += payment.CardAmount;
                        cashRegister.TotalMixed += payment.TransferAmount;
                        cashRegister.TotalSold += payment.Amount;
                    }

                    // The order update, payment and register totals are saved together. The
                    // takeaway rows were already saved inside the same transaction, so the commit
                    // covers all of them.
                    await db.SaveChangesAsync(cancellationToken);
                    await tx.CommitAsync(cancellationToken);
                    return order.Id;
                });

                // Inventory runs after the commit. If it throws, the catch leaves the item pending
                // even though the sale is stored, and the next attempt goes through the
                // existing-payment path.
                var paidOrder = await db.Orders.AsNoTracking()
                    .FirstOrDefaultAsync(o => o.Id == orderId, cancellationToken);
                if (paidOrder is not null)
                {
                    var postSaleInventory = scope.ServiceProvider.GetRequiredService<IInventoryService>();
                    await postSaleInventory.ProcessSaleAsync(paidOrder);
                }

                // MarkSynced reloads the file, so items queued during the sync are kept.
                MarkSynced(item.OperationId);
                synced++;
            }
            catch
            {
                // Sigue siendo Pending; el servidor ya es idempotente por OperationId.
                MarkFailed(item.OperationId);
            }
        }
        // Counts only the items synced in this run.
        return synced;
    }

    private async Task<Order> CreateTakeawayOrderAsync(RestaurantDbContext db, OfflineSaleOutboxItem item, CancellationToken ct)
    {
        // Either table name is accepted. If neither exists, an internal table is created and saved
        // at once so its Id can be used.
        var takeTable = await db.Tables.FirstOrDefaultAsync(t => t.Name == "PARA LLEVAR" || t.Name == "TAKEAWAY_INTERNAL", ct);
        if (takeTable is null)
        {
            takeTable = new Table { Name = "TAKEAWAY_INTERNAL", Capacity = 0, Status = TableStatus.Free };
            db.Tables.Add(takeTable);
            await db.SaveChangesAsync(ct);
        }

        var order = new Order
        {
            TableId = takeTable.Id,
            UserId = item.Sale.WaiterUserId ?? item.Sale.CashierUserId ?? 1,
            OperationId = item.OperationId,
            Status = OrderStatus.Open,
            CreatedAt = item.Sale.CreatedAt
        };
        db.Orders.Add(order);
        // Saved at once so order.Id exists for the item rows.
        await db.SaveChangesAsync(ct);

        foreach (var line in item.Sale.Items)
        {
            // Lines are inserted as already sent and in preparation.
            var oi = new OrderItem
            {
                OrderId = order.Id,
                ProductId = line.ProductId,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                Notes = line.Notes,
                Status = ItemStatus.InPreparation,
                SendState = SendState.Sent
            };
            db.OrderItems.Add(oi);
            // Saving each line gives oi.Id before its extras are added.
            await db.SaveChangesAsync(ct);
            if (line.Extras.Count > 0)
            {
                foreach (var extra in line.Extras)
                {
                    db.OrderItemExtras.Add(new OrderItemExtra
                    {
                        OrderItemId = oi.Id,
                        ExtraId = extra.ExtraId,
                        Quantity = extra.Quantity,
                        UnitPrice = extra.UnitPrice
                    });
                }
                await db.SaveChangesAsync(ct);
            }
        }

        return order;
    }

    private void MarkSynced(Guid operationId)
    {
        lock (_gate)
        {
            var store = LoadUnsafe();
            var item = store.Items.FirstOrDefault(i => i.OperationId == operationId);
            // An OperationId no longer in the file is ignored.
            if (item is null) return;
            item.Status = OfflineOutboxStatus.Synced;
            item.SyncedAt = DateTime.Now;
            item.LastError = null;
            SaveUnsafe(store);
        }
    }

    private void MarkFailed(Guid operationId)
    {
        lock (_gate)
        {
            var store = LoadUnsafe();
            var item = store.Items.FirstOrDefault(i => i.OperationId == operationId);
            if (item is null) return;
            // The item stays pending with a fixed error text and is retried on every later sync.
            // No attempt limit is kept.
            item.Status = OfflineOutboxStatus.Pending;
            item.LastError = "SYNC_FAILED";
            SaveUnsafe(store);
        }
    }

    private OfflineOutboxStore LoadUnsafe()
    {
        // A missing file, or JSON that deserializes to null, gives an empty store.
        if (!File.Exists(_path)) return new OfflineOutboxStore();
        try
        {
            // Any read or parse error reaches every caller, including EnqueueSale, as an
            // InvalidDataException, so nothing is saved over the file.
            var store = JsonSerializer.Deserialize<OfflineOutboxStore>(File.ReadAllText(_path));
            return store ?? new OfflineOutboxStore();
        }
        catch (Exception ex)
        {
            // Nunca reemplazar silenciosamente una cola corrupta con una vacía.
            throw new InvalidDataException(
                $"No se pudo leer la cola de ventas offline '{_path}'. Se conservó el archivo original para recuperación; no continúes registrando ventas offline hasta resolverlo.", ex);
        }
    }

    private void SaveUnsafe(OfflineOutboxStore store)
    {
        // Data is written to a side file with write-through and flushed to disk before it takes
        // the real file's place.
        var tmp = _path + ".tmp";
        var json = JsonSerializer.Serialize(store, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        using (var fs = new FileStream(
                   tmp,
                   FileMode.Create,
                   FileAccess.Write,
                   FileShare.None,
                   bufferSize: 4096,
                   FileOptions.WriteThrough))
        {
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(flushToDisk: true);
        }
        // Later saves use File.Replace to swap the temp file over the existing one without keeping
        // a backup. The first save simply moves the temp file into place.
        if (File.Exists(_path))
            File.Replace(tmp, _path, null, ignoreMetadataErrors: true);
        else
            File.Move(tmp, _path);
    }
}
