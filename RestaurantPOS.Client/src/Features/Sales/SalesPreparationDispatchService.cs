/*
 * Sends an order's pending items to preparation printers (kitchen, bar or a named custom area),
 * then marks them sent and notifies the KDS. Each public send method runs its core inside
 * PreparationDispatchGate.RunAsync, keyed by the order id. Each core filters pending,
 * non-cancelled items, looks up the printer for its zone or area, builds a ticket title and
 * prints. Successful prints record the item ids as the order's "last printed batch". That record
 * is kept in a static dictionary, mirrored to a JSON file, and read back by the reprint method to
 * limit reprints to that batch.
 */
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Handles kitchen / bar / custom-area print dispatch.
/// </summary>
public static class SalesPreparationDispatchService
{
    /// <summary>
    /// Lock object that guards both the dictionary and the loaded flag, in memory and on disk.
    /// </summary>
    private static readonly object LastPrintedBatchGate = new();
    /// <summary>
    /// Maps an order id to the distinct ids of the items in the most recent print for that order.
    /// Each print replaces the whole entry, so after a kitchen print followed by a bar print only
    /// the bar items remain.
    /// </summary>
    private static readonly Dictionary<int, int[]> LastPrintedBatchByOrder = new();
    /// <summary>
    /// Set before the file is read, so the file is loaded at most once per process, even when
    /// reading fails.
    /// </summary>
    private static bool _lastPrintedBatchStateLoaded;

    public static async Task SendToKitchenAsync(Order? currentOrder, bool isTakeaway, SalesPreparationDispatchContext scope)
    {
        // A null order is passed through with key 0; the core then returns without printing.
        await PreparationDispatchGate.RunAsync(currentOrder?.Id ?? 0, () => SendToKitchenCoreAsync(currentOrder, isTakeaway, scope));
    }

    private static async Task SendToKitchenCoreAsync(Order? currentOrder, bool isTakeaway, SalesPreparationDispatchContext scope)
    {
        if (currentOrder == null) return;

        // Items marked Both are picked up here and by the bar dispatch, which marks them sent.
        // Items with a custom area go to that area's dispatch, as on reprint.
        var items = (currentOrder.OrderItems ?? new List<OrderItem>())
            .Where(i => i.Status != ItemStatus.Cancelled && i.SendState == SendState.Pending && (i.Product?.KitchenArea == KitchenArea.Kitchen || i.Product?.KitchenArea == KitchenArea.Both)
                        && string.IsNullOrWhiteSpace(i.Product?.CustomAreaName))
            .ToList();
        if (items.Count == 0) return;
        // Only these items are marked sent at the end of this method, while items marked Both stay
        // Pending. Kitchen dispatch must therefore run before bar dispatch, or the bar would mark
        // Both items sent first and the kitchen filter would skip them.
        var itemsSentHere = items.Where(i => i.Product?.KitchenArea != KitchenArea.Both).ToList();

        if (isTakeaway)
            await scope.EnsureCounterCustomerReferenceAsync();

        var cfg = await scope.Context.PrinterConfigs.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Zone == PrintZone.Cocina);
        // A missing zone row and a blank printer name are handled the same way.
        if (cfg == null || string.IsNullOrWhiteSpace(cfg.PrinterName))
        {
            // Dine-in orders always show the warning; takeaway orders show it only when the
            // setting asks for it.
            if (!isTakeaway || scope.OperationSettingsService.GetSettings().WarnWhenPreparationPrinterMissing)
                MessageBox.Show("Impresora de Cocina no configurada.");
            // Items are still marked sent without printing, so they do not stay Pending and
            // reappear on the next dispatch.
            await MarkSentAndNotifyAsync(scope, itemsSentHere);
            return;
        }

        int? orderNumber = isTakeaway ? await scope.ComputeTakeawayOrderNumberAsync(currentOrder) : null;
        string customerReference = isTakeaway ? await scope.GetCounterCustomerReferenceAsync(currentOrder.Id) : "";
        var customerSuffix = string.IsNullOrWhiteSpace(customerReference) ? "" : $" - {customerReference}";
        // For a takeaway with order number 12 and reference "ref", the title is "COCINA — Orden
        // #12 - ref". Without a reference the suffix is dropped; dine-in orders get plain
        // "COCINA". The waiter name may then be appended.
        var prefix = AddWaiter(scope, isTakeaway && orderNumber is not null
            ? $"COCINA — Orden #{orderNumber.Value}{customerSuffix}"
            : "COCINA", currentOrder);
        var printOrder = scope.BuildPreparationPrintOrder(currentOrder, orderNumber, customerReference);

        // Both items are printed here as well, although only itemsSentHere are marked sent below.
        await scope.PrinterService.PrintAsync(printOrder, items, cfg.PrinterName, prefix,
            false, cfg.PaperWidth, cfg.CutMode);
        // The remembered batch includes Both items, since it records what was printed rather than
        // what was marked sent.
        RememberLastPrintedBatch(currentOrder.Id, items);
        await MarkSentAndNotifyAsync(scope, itemsSentHere);
    }

    public static async Task SendToBarAsync(Order? currentOrder, bool isTakeaway, SalesPreparationDispatchContext scope)
    {
        await PreparationDispatchGate.RunAsync(currentOrder?.Id ?? 0, () => SendToBarCoreAsync(currentOrder, isTakeaway, scope));
    }

    private static async Task SendToBarCoreAsync(Order? currentOrder, bool isTakeaway, SalesPreparationDispatchContext scope)
    {
        if (currentOrder == null) return;

        // Unlike the kitchen filter, this takes Both items and marks them all sent below, which
        // closes out Both items after the kitchen pass.
        var items = (currentOrder.OrderItems ?? new List<OrderItem>())
            .Where(i => i.Status != ItemStatus.Cancelled && i.SendState == SendState.Pending && (i.Product?.KitchenArea == KitchenArea.Bar || i.Product?.KitchenArea == KitchenArea.Both)
                        && string.IsNullOrWhiteSpace(i.Product?.CustomAreaName))
            .ToList();
        if (items.Count == 0) return;

        if (isTakeaway)
            await scope.EnsureCounterCustomerReferenceAsync();

        var cfg = await scope.Context.PrinterConfigs.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Zone == PrintZone.Barra);
        if (cfg == null || string.IsNullOrWhiteSpace(cfg.PrinterName))
        {
            if (!isTakeaway || scope.OperationSettingsService.GetSettings().WarnWhenPreparationPrinterMissing)
                MessageBox.Show("Impresora de Barra no configurada.");
            // All matched items, Both included, are marked sent even though nothing printed.
            await MarkSentAndNotifyAsync(scope, items);
            return;
        }

        int? orderNumber = isTakeaway ? await scope.ComputeTakeawayOrderNumberAsync(currentOrder) : null;
        string customerReference = isTakeaway ? await scope.GetCounterCustomerReferenceAsync(currentOrder.Id) : "";
        var customerSuffix = string.IsNullOrWhiteSpace(customerReference) ? "" : $" - {customerReference}";
        var prefix = AddWaiter(scope, isTakeaway && orderNumber is not null
            ? $"BARRA — Orden #{orderNumber.Value}{customerSuffix}"
            : "BARRA", currentOrder);
        var printOrder = scope.BuildPreparationPrintOrder(currentOrder, orderNumber, customerReference);

        await scope.PrinterService.PrintAsync(printOrder, items, cfg.PrinterName, prefix,
            false, cfg.PaperWidth, cfg.CutMode);
        RememberLastPrintedBatch(currentOrder.Id, items);
        await MarkSentAndNotifyAsync(scope, items);
    }

    public static async Task ReprintPreparationTicketsAsync(Order? currentOrder, bool isTakeaway, SalesPreparationDispatchContext scope)
    {
        if (currentOrder == null) return;

        // Reloads the order from the database with its items, products, extras, table and waiter,
        // so the filter below sees the persisted SendState instead of the caller's in-memory copy.
        var order = await scope.Context.Orders
            .Include(o => o.Table)
            .Include(o => o.User)
            .Include(o => o.OrderItems)!.ThenInclude(i => i.Product)
            .Include(o => o.OrderItems)!.ThenInclude(i => i.Extras)!.ThenInclude(e => e.Extra)
            .FirstOrDefaultAsync(o => o.Id == currentOrder.Id);
        if (order == null) return;

        var sentItems = order.OrderItems
            .Where(i => i.Status != ItemStatus.Cancelled && i.SendState == SendState.Sent)
            .ToList();

        // If the order has a remembered batch, the reprint is narrowed to it. For example, with
        // sent items 5, 6 and 7 and a remembered batch of 6 and 9, only item 6 is reprinted. If no
        // remembered id is still sent, all sent items are reprinted instead.
        if (TryGetLastPrintedBatch(order.Id, out var lastBatchIds))
        {
            var lastBatchItems = sentItems.Where(item => lastBatchIds.Contains(item.Id)).ToList();
            if (lastBatchItems.Count > 0)
                sentItems = lastBatchItems;
        }

        if (!sentItems.Any())
        {
            MessageBox.Show("No hay comandas enviadas para reimprimir.", "Comandas", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (isTakeaway)
            await scope.EnsureCounterCustomerReferenceAsync();

        int? orderNumber = isTakeaway ? await scope.ComputeTakeawayOrderNumberAsync(order) : null;
        string customerReference = isTakeaway ? await scope.GetCounterCustomerReferenceAsync(order.Id) : "";
        var printOrder = scope.BuildPreparationPrintOrder(order, orderNumber, customerReference);
        var customerSuffix = string.IsNullOrWhiteSpace(customerReference) ? "" : $" - {customerReference}";

        // The same title shape as the send methods, but with "REIMPRESION". Each print below puts
        // its area name in front of it.
        var prefix = AddWaiter(scope, isTakeaway && orderNumber is not null
            ? $"REIMPRESION Orden #{orderNumber.Value}{customerSuffix}"
            : "REIMPRESION", order);

        // Names are trimmed before grouping, so " Postres" and "Postres" fall into one group, and
        // the trimmed key is used for the area lookup.
        var customAreaGroups = sentItems
            .Where(i => !string.IsNullOrWhiteSpace(i.Product?.CustomAreaName))
            .GroupBy(i => i.Product!.CustomAreaName!.Trim())
            .ToList();

        foreach (var grp in customAreaGroups)
        {
            var c = await scope.Context.PreparationAreas.AsNoTracking()
                .FirstOrDefaultAsync(a => a.IsActive && a.Name == grp.Key);
            // Here a missing printer only warns and skips the group. Nothing is marked, because
            // reprints never change SendState.
            if (c == null || string.IsNullOrWhiteSpace(c.PrinterName))
            {
                MessageBox.Show("Impresora no configurada para " + grp.Key, "Comandas", MessageBoxButton.OK, MessageBoxImage.Warning);
                continue;
            }
            await scope.PrinterService.PrintAsync(printOrder, grp.ToList(), c.PrinterName, grp.Key.ToUpperInvariant() + " - " + prefix, false, c.PaperWidth, c.CutMode);
        }

        // Items without a custom area are split by KitchenArea. A Both item appears in both the
        // kitchen and the bar reprint.
        var builtInItems = sentItems
            .Where(i => string.IsNullOrWhiteSpace(i.Product?.CustomAreaName))
            .ToList();

        var cocinaItems = builtInItems
            .Where(i => i.Product?.KitchenArea == KitchenArea.Kitchen || i.Product?.KitchenArea == KitchenArea.Both)
            .ToList();
        if (cocinaItems.Any())
        {
            var cfg = await scope.Context.PrinterConfigs.AsNoTracking().FirstOrDefaultAsync(c => c.Zone == PrintZone.Cocina);
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.PrinterName))
                MessageBox.Show("Impresora de Cocina no configurada.", "Comandas", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                await scope.PrinterService.PrintAsync(printOrder, cocinaItems, cfg.PrinterName, "COCINA - " + prefix, false, cfg.PaperWidth, cfg.CutMode);
        }

        var barraItems = builtInItems
            .Where(i => i.Product?.KitchenArea == KitchenArea.Bar || i.Product?.KitchenArea == KitchenArea.Both)
            .ToList();
        if (barraItems.Any())
        {
            var cfg = await scope.Context.PrinterConfigs.AsNoTracking().FirstOrDefaultAsync(c => c.Zone == PrintZone.Barra);
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.PrinterName))
                MessageBox.Show("Impresora de Barra no configurada.", "Comandas", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                await scope.PrinterService.PrintAsync(printOrder, barraItems, cfg.PrinterName, "BARRA - " + prefix, false, cfg.PaperWidth, cfg.CutMode);
        }
    }

    public static async Task PrintPendingCustomAreasAsync(Order? currentOrder, bool isTakeaway, SalesPreparationDispatchContext scope)
    {
        await PreparationDispatchGate.RunAsync(currentOrder?.Id ?? 0, () => PrintPendingCustomAreasCoreAsync(currentOrder, isTakeaway, scope));
    }

    private static async Task PrintPendingCustomAreasCoreAsync(Order? currentOrder, bool isTakeaway, SalesPreparationDispatchContext scope)
    {
        if (currentOrder == null) return;

        // Groups use the area name exactly as stored on the product, and the database lookup below
        // compares that name as given.
        var pendingCustom = currentOrder.OrderItems
            .Where(i => i.Status != ItemStatus.Cancelled && i.SendState == SendState.Pending
                        && !string.IsNullOrWhiteSpace(i.Product?.CustomAreaName))
            .GroupBy(i => i.Product!.CustomAreaName!)
            .ToList();

        // The customer reference is ensured once, and only when there is at least one group to
        // print.
        if (isTakeaway && pendingCustom.Any())
            await scope.EnsureCounterCustomerReferenceAsync();

        foreach (var grp in pendingCustom)
        {
            var areaCfg = await scope.Context.PreparationAreas.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Name == grp.Key && a.IsActive);
            if (areaCfg == null || string.IsNullOrWhiteSpace(areaCfg.PrinterName))
            {
                if (!isTakeaway || scope.OperationSettingsService.GetSettings().WarnWhenPreparationPrinterMissing)
                    MessageBox.Show("Impresora no configurada para " + grp.Key);
                // Marking happens per group, so a missing printer for one area still lets later
                // groups print.
                await MarkSentAndNotifyAsync(scope, grp);
                continue;
            }

            // The takeaway number and reference are fetched again for each group, inside the loop.
            int? orderNumber = isTakeaway ? await scope.ComputeTakeawayOrderNumberAsync(currentOrder) : null;
            string customerReference = isTakeaway ? await scope.GetCounterCustomerReferenceAsync(currentOrder.Id) : "";
            var customerSuffix = string.IsNullOrWhiteSpace(customerReference) ? "" : $" - {customerReference}";
            var prefix = AddWaiter(scope, isTakeaway && orderNumber is not null
                ? $"{grp.Key.ToUpperInvariant()} — Orden #{orderNumber.Value}{customerSuffix}"
                : grp.Key.ToUpperInvariant(), currentOrder);
            var printOrder = scope.BuildPreparationPrintOrder(currentOrder, orderNumber, customerReference);

            await scope.PrinterService.PrintAsync(printOrder, grp.ToList(),
                areaCfg.PrinterName, prefix, false, areaCfg.PaperWidth, areaCfg.CutMode);
            // Each group overwrites the remembered batch, so after several areas only the last
            // group's items remain recorded for the order.
            RememberLastPrintedBatch(currentOrder.Id, grp);
            await MarkSentAndNotifyAsync(scope, grp);
        }
    }

    public static async Task SendToCustomAreaAsync(string? areaName, Order? currentOrder, bool isTakeaway, SalesPreparationDispatchContext scope)
    {
        await PreparationDispatchGate.RunAsync(currentOrder?.Id ?? 0, () => SendToCustomAreaCoreAsync(areaName, currentOrder, isTakeaway, scope));
    }

    private static async Task SendToCustomAreaCoreAsync(string? areaName, Order? currentOrder, bool isTakeaway, SalesPreparationDispatchContext scope)
    {
        if (currentOrder == null || string.IsNullOrWhiteSpace(areaName))
            return;

        // Matching against the area name here ignores case, while the printer lookup below
        // compares the name as given.
        var items = currentOrder.OrderItems
            .Where(i => i.Status != ItemStatus.Cancelled
                        && i.SendState == SendState.Pending
                        && string.Equals(i.Product?.CustomAreaName, areaName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (!items.Any())
            return;

        if (isTakeaway)
            await scope.EnsureCounterCustomerReferenceAsync();

        var areaCfg = await scope.Context.PreparationAreas.AsNoTracking()
            .FirstOrDefaultAsync(a => a.IsActive && a.Name == areaName);

        if (areaCfg == null || string.IsNullOrWhiteSpace(areaCfg.PrinterName))
        {
            if (!isTakeaway || scope.OperationSettingsService.GetSettings().WarnWhenPreparationPrinterMissing)
                MessageBox.Show("Impresora no configurada para " + areaName);
            await MarkSentAndNotifyAsync(scope, items);
            return;
        }

        int? orderNumber = isTakeaway ? await scope.ComputeTakeawayOrderNumberAsync(currentOrder) : null;
        string customerReference = isTakeaway ? await scope.GetCounterCustomerReferenceAsync(currentOrder.Id) : "";
        var customerSuffix = string.IsNullOrWhiteSpace(customerReference) ? "" : $" - {customerReference}";
        var prefix = AddWaiter(scope, isTakeaway && orderNumber is not null
            ? $"{areaName.ToUpperInvariant()} — Orden #{orderNumber.Value}{customerSuffix}"
            : areaName.ToUpperInvariant(), currentOrder);
        var printOrder = scope.BuildPreparationPrintOrder(currentOrder, orderNumber, customerReference);

        await scope.PrinterService.PrintAsync(printOrder, items,
            areaCfg.PrinterName, prefix, false, areaCfg.PaperWidth, areaCfg.CutMode);
        RememberLastPrintedBatch(currentOrder.Id, items);
        await MarkSentAndNotifyAsync(scope, items);
    }

    /// <summary>
    /// Marks given items as Sent, persists, then notifies KDS for each one.
    /// KDS notification errors are swallowed so they never fail the cashier.
    /// </summary>
    private static async Task MarkSentAndNotifyAsync(SalesPreparationDispatchContext scope, IEnumerable<OrderItem> items)
    {
        // Ids of 0 or less are skipped, so items that were never saved are neither marked nor
        // notified. Duplicates are removed so each row is looked up once.
        var ids = items.Select(item => item.Id).Where(id => id > 0).Distinct().ToList();
        var sentIds = new List<int>();
        foreach (var id in ids)
        {
            // FindAsync loads the row through the context, so the state change below is tracked
            // and written by the single SaveChangesAsync.
            var entity = await scope.Context.OrderItems.FindAsync(id);
            if (entity != null)
            {
                entity.SendState = SendState.Sent;
                // Only rows that were actually found are notified. An id with no matching row is
                // dropped silently.
                sentIds.Add(id);
            }
        }
        // Saving comes before any KDS notification, so a failed save throws before anything is
        // notified.
        await scope.Context.SaveChangesAsync();

        // KDS notification failures must not fail the cashier
        foreach (var id in sentIds)
        {
            try { await scope.NotifyKdsAsync(id); }
            catch { /* swallow — items are already marked as sent */ }
        }
    }

    private static string AddWaiter(SalesPreparationDispatchContext scope, string title, Order order)
    {
        // The setting is read on each call. When it is off, the title is returned unchanged.
        if (!scope.OperationSettingsService.GetSettings().ShowWaiterNameOnPreparationTicket)
            return title;

        var waiterName = order.User?.FullName?.Trim();
        // When a name is present, the result is the title plus " - Mesero: " and the trimmed full
        // name. A blank or missing user leaves the title as is.
        return string.IsNullOrWhiteSpace(waiterName) ? title : title + " - Mesero: " + waiterName;
    }

    private static void RememberLastPrintedBatch(int orderId, IEnumerable<OrderItem> items)
    {
        // Orders without a positive id, such as unsaved ones, are not remembered.
        if (orderId <= 0)
            return;

        var itemIds = items
            .Select(item => item.Id)
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
        if (itemIds.Length == 0)
            return;

        lock (LastPrintedBatchGate)
        {
            // The persisted state is merged in before the write, so the file written below keeps
            // batches from earlier sessions.
            LoadLastPrintedBatchStateUnsafe();
            LastPrintedBatchByOrder[orderId] = itemIds;

            // Only the 500 highest order ids are kept. With entries for ids 1 through 501, id 1 is
            // removed.
            foreach (var removableOrderId in LastPrintedBatchByOrder.Keys.OrderByDescending(id => id).Skip(500).ToList())
                LastPrintedBatchByOrder.Remove(removableOrderId);

            try
            {
                var path = GetLastPrintedBatchPath();
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                // The JSON goes to a temporary file first and is then moved over the real path, so
                // the real file is replaced in one step rather than left half-written.
                var tempPath = path + ".tmp";
                File.WriteAllText(tempPath, System.Text.Json.JsonSerializer.Serialize(LastPrintedBatchByOrder));
                File.Move(tempPath, path, overwrite: true);
            }
            catch
            {
                // POS must never fail because Windows denied writing preparation metadata.
            }
        }
    }

    /// <summary>
    /// Reading also triggers the one-time load, so a reprint right after a restart still finds
    /// batches from the previous session.
    /// </summary>
    private static bool TryGetLastPrintedBatch(int orderId, out int[] itemIds)
    {
        lock (LastPrintedBatchGate)
        {
            LoadLastPrintedBatchStateUnsafe();
            return LastPrintedBatchByOrder.TryGetValue(orderId, out itemIds!);
        }
    }

    /// <summary>
    /// The "Unsafe" suffix marks that the caller must already hold LastPrintedBatchGate; both
    /// callers take the lock before calling.
    /// </summary>
    private static void LoadLastPrintedBatchStateUnsafe()
    {
        if (_lastPrintedBatchStateLoaded)
            return;

        _lastPrintedBatchStateLoaded = true;
        try
        {
            var path = GetLastPrintedBatchPath();
            if (!File.Exists(path))
                return;

            var stored = System.Text.Json.JsonSerializer.Deserialize<Dictionary<int, int[]>>(File.ReadAllText(path));
            if (stored == null)
                return;

            // Entries with a non-positive order id or an empty item list are dropped, and
            // duplicate item ids are removed. Stored entries overwrite any in-memory entries with
            // the same key.
            foreach (var entry in stored.Where(entry => entry.Key > 0 && entry.Value.Length > 0))
                LastPrintedBatchByOrder[entry.Key] = entry.Value.Distinct().ToArray();
        }
        catch
        {
            // A corrupt metadata file should not block preparation printing or the cashier.
        }
    }

    private static string GetLastPrintedBatchPath()
    {
        // The file sits in a fixed subfolder of the user's local application data folder. That
        // folder is created on first write.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RALDATIXRestaurantPOS", "last_preparation_batches.json");
    }
}
