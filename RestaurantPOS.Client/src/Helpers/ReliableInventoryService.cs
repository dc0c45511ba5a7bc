/*
 * Keeps ingredient stock in step with paid sales by turning each order's products and extras into
 * per-ingredient deductions. Completed-sale events start a background deduction, so a failure
 * there is only logged and never reaches the payment flow. ProcessSaleAsync recomputes the order
 * from the database inside a serializable transaction, checks stock and writes one movement per
 * order item and ingredient. ValidateOrderStockAsync and CheckStockAsync run the same product,
 * recipe and extra rules read-only and return a message instead of throwing. AdjustStockAsync
 * applies manual signed changes, and both overloads of AddDeduction accumulate quantities for the
 * other methods.
 */
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Subscribes to SaleCompleted on construction and unsubscribes in Dispose, so an instance must be
/// disposed to stop reacting to sales.
/// </summary>
public sealed class ReliableInventoryService : IInventoryService, IDisposable
{
    /// <summary>
    /// Each operation opens its own DI scope from this factory, giving each database attempt a
    /// fresh DbContext rather than one shared across calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISalesEventService _salesEventService;

    // Prevents two ticket payments from reading/writing stock
    // simultaneously while still keeping UI-to-database flow non-blocking.
    private readonly SemaphoreSlim _saleLock = new(1, 1);

    /// <summary>
    /// Attaching the handler here means every sale raised after construction triggers a deduction,
    /// with no separate start call needed.
    /// </summary>
    public ReliableInventoryService(
        IServiceScopeFactory scopeFactory,
        ISalesEventService salesEventService)
    {
        _scopeFactory = scopeFactory;
        _salesEventService = salesEventService;
        _salesEventService.SaleCompleted += OnSaleCompleted;
    }

    /// <summary>
    /// The event handler is void, so the task is discarded and the handler returns at once;
    /// exceptions are caught inside ProcessSaleSafelyAsync rather than escaping to the event
    /// raiser.
    /// </summary>
    private void OnSaleCompleted(object? sender, Order order)
    {
        _ = ProcessSaleSafelyAsync(order);
    }

    /// <summary>
    /// Wraps ProcessSaleAsync so that any exception, including insufficient stock or a missing
    /// ingredient, becomes a trace error keyed by the order id.
    /// </summary>
    private async Task ProcessSaleSafelyAsync(Order order)
    {
        try
        {
            await ProcessSaleAsync(order);
        }
        catch (Exception ex)
        {
            // Inventory failures must never affect payment, but they are recorded so the
            // missing deduction can be found and corrected.
            System.Diagnostics.Trace.TraceError(
                $"Inventory deduction failed for sale #{order?.Id}: {ex}");
        }
    }

    /// <summary>
    /// Deducts stock for a paid order exactly once; repeat calls for the same order id find the
    /// earlier Sale movements and do nothing. Any exception rolls back the whole deduction and
    /// propagates to the caller.
    /// </summary>
    public async Task ProcessSaleAsync(Order order)
    {
        // An id of zero or less means the order was never saved, so there is nothing in the
        // database to deduct against.
        if (order == null || order.Id <= 0)
            return;

        // Only this method takes the lock, so concurrent sale deductions run one at a time within
        // this instance while callers still await rather than block.
        await _saleLock.WaitAsync();

        try
        {
            // This outer scope exists only to obtain the execution strategy; the actual work uses
            // a second context created inside the retried delegate.
            using var strategyScope = _scopeFactory.CreateScope();

            var db = strategyScope.ServiceProvider
                .GetRequiredService<RestaurantDbContext>();

            var strategy = db.Database.CreateExecutionStrategy();

            // The strategy may rerun the whole delegate on a transient failure, which is why the
            // scope, context and transaction are all created inside it and any retry starts with
            // an empty change tracker.
            await strategy.ExecuteAsync(async () =>
            {
                using var scope = _scopeFactory.CreateScope();

                var db = scope.ServiceProvider
                    .GetRequiredService<RestaurantDbContext>();

                // Serializable isolation keeps the duplicate check, stock reads and writes
                // consistent against other database sessions for the life of the transaction.
                await using var transaction =
                    await db.Database.BeginTransactionAsync(
                        System.Data.IsolationLevel.Serializable);

                // Any Sale movement whose ReferenceId is this order marks it as processed; this is
                // the idempotency guard against repeated events or retries.
                var alreadyProcessed =
                    await db.InventoryTransactions.AnyAsync(t =>
                        t.ReferenceId == order.Id &&
                        t.Type == TransactionType.Sale);

                if (alreadyProcessed)
                {
                    await transaction.CommitAsync();
                    return;
                }

                // The order is reloaded rather than trusting the event argument, so deductions
                // follow the stored items, products and extras.
                var savedOrder = await db.Orders
                    .AsNoTracking()
                    .Include(o => o.OrderItems)
                        .ThenInclude(i => i.Product)
                    .Include(o => o.OrderItems)
                        .ThenInclude(i => i.Extras)
                        .ThenInclude(e => e.Extra)
                    .FirstOrDefaultAsync(o => o.Id == order.Id);

                // Only orders stored as Paid are deducted; a missing or unpaid order ends the
                // attempt without changes.
                if (savedOrder == null ||
                    savedOrder.Status != OrderStatus.Paid)
                {
                    await transaction.RollbackAsync();
                    return;
                }

                // These id lists narrow the recipe lines to those used by this order's products
                // and extras.
                var productIds = savedOrder.OrderItems
                    .Select(i => i.ProductId)
                    .Distinct()
                    .ToList();

                var extraIds = savedOrder.OrderItems
                    .SelectMany(i => i.Extras)
                    .Select(e => e.ExtraId)
                    .Distinct()
                    .ToList();

                // Recipe lines are filtered by type in the database and then by id in memory, so
                // the final list holds only lines for this order's products and extras.
                var recipeDetails = (await db.RecipeDetails
                    .AsNoTracking()
                    .Where(r => r.Type == "producto" || r.Type == "extra")
                    .ToListAsync())
                    .Where(r =>
                        (r.Type == "producto" && productIds.Contains(r.ReferenceId)) ||
                        (r.Type == "extra" && extraIds.Contains(r.ReferenceId)))
                    .ToList();

                // Each persisted OrderItem records exactly one deduction per
                // inventory item, so every unit is individually traceable.
                var deductions = new Dictionary<(int OrderItemId, int InventoryItemId), decimal>();

                // Cancelled items consume nothing; they are dropped before any deduction is
                // computed.
                var activeItems = savedOrder.OrderItems
                    .Where(i => i.Status != ItemStatus.Cancelled)
                    .ToList();

                // Direct products deduct their own quantity from one linked ingredient, recipe
                // products deduct each recipe line times the item quantity, and other types deduct
                // nothing themselves; extras are deducted for every item regardless of type.
                foreach (var item in activeItems)
                {
                    // -----------------------------------------
                    // Direct stock discount
                    // Example: cola directly from StockInventoryItemId
                    // -----------------------------------------
                    if (item.Product?.InventoryType ==
                        InventoryType.Direct)
                    {
                        // A direct product without a linked ingredient throws, which aborts the
                        // whole sale deduction rather than skipping just this item.
                        if (!item.Product.StockInventoryItemId.HasValue)
                        {
                            throw new InvalidOperationException(
                                $"El producto '{item.Product.Name}' tiene descuento directo sin insumo asociado.");
                        }

                        // For example, 3 colas deduct 3 units from the linked stock item.
                        AddDeduction(
                            deductions,
                            item.Id,
                            item.Product.StockInventoryItemId.Value,
                            item.Quantity);
                    }
                    // -----------------------------------------
                    // Recipe / inventory consumption
                    // -----------------------------------------
                    else if (item.Product?.InventoryType ==
                             InventoryType.Recipe)
                    {
                        // A recipe product with no recipe lines throws as well, so a misconfigured
                        // product blocks every deduction for the sale.
                        var recipeItems = recipeDetails
                            .Where(r =>
                                r.Type == "producto" &&
                                r.ReferenceId == item.ProductId)
                            .ToList();

                        if (recipeItems.Count == 0)
                        {
                            throw new InvalidOperationException(
                                $"El producto '{item.Product.Name}' está configurado como receta, pero no tiene insumos.");
                        }

                        foreach (var recipeItem in recipeItems)
                        {
                            // For example, a recipe line of 0.2 kg of cheese on an item with
                            // quantity 3 adds 0.6 kg under this order item's key.
                            AddDeduction(
                                deductions,
                                item.Id,
                                recipeItem.InventoryItemId,
                                recipeItem.Quantity * item.Quantity);
                        }
                    }
                    // -----------------------------------------
                    // Other inventory types
                    // No inventory impact
                    // -----------------------------------------

                    // -----------------------------------------
                    // Extras / modifiers
                    // -----------------------------------------
                    foreach (var extra in item.Extras)
                    {
                        // Extra recipe lines are scaled by the extra's own quantity, not the item
                        // quantity; an extra without recipe lines adds nothing and does not throw.
                        var extraRecipe = recipeDetails
                            .Where(r =>
                                r.Type == "extra" &&
                                r.ReferenceId == extra.ExtraId);

                        foreach (var recipeItem in extraRecipe)
                        {
                            // Extra consumption shares the order item's key, so an item using
                            // cheese both in its recipe and in an extra ends with one summed
                            // entry; 0.6 plus 2 extras at 0.05 gives 0.7.
                            AddDeduction(
                                deductions,
                                item.Id,
                                recipeItem.InventoryItemId,
                                recipeItem.Quantity * extra.Quantity);
                        }
                    }
                }

                // One total per inventory item with the summed quantity.
                var aggregatedDeductions = deductions
                    .GroupBy(entry => entry.Key.InventoryItemId)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Sum(entry => entry.Value));

                // FindAsync returns tracked entities, so the stock changes made below are written
                // by the later SaveChangesAsync. Ids with no row are left out and rejected in the
                // next loop.
                var inventoryItems = new Dictionary<int, InventoryItem>();

                foreach (var inventoryItemId in aggregatedDeductions.Keys)
                {
                    var item = await db.InventoryItems
                        .FindAsync(inventoryItemId);

                    if (item != null)
                        inventoryItems[inventoryItemId] = item;
                }

                // Nothing is saved unless every required item is available
                // in this transaction; stock is deducted as each item passes.
                foreach (var requirement in aggregatedDeductions)
                {
                    // Checks run against the summed requirement; two items needing 0.6 and 0.4 of
                    // one ingredient require 1.0 in stock even though each alone might fit.
                    if (!inventoryItems.TryGetValue(requirement.Key, out var currentItem))
                    {
                        throw new InvalidOperationException(
                            $"No existe el insumo #{requirement.Key} requerido por la venta #{order.Id}.");
                    }

                    // Because an exception ends the delegate before SaveChangesAsync, any stock
                    // already reduced in this loop is discarded with the uncommitted transaction.
                    if (currentItem.CurrentStock < requirement.Value)
                    {
                        throw new InvalidOperationException(
                            $"Existencia insuficiente de '{currentItem.Name}'. " +
                            $"Disponible: {currentItem.CurrentStock:0.###} {currentItem.LegacyUnit}; " +
                            $"requerido: {requirement.Value:0.###}.");
                    }

                    if (currentItem.IsArchived)
                    {
                        throw new InvalidOperationException(
                            $"El insumo '{currentItem.Name}' está archivado y no puede consumirse.");
                    }

                    // The aggregated total is subtracted once per ingredient, while the movements
                    // below keep the per-item split; both sum to the same amount.
                    currentItem.CurrentStock -= requirement.Value;
                    currentItem.LastUpdated = DateTime.Now;
                }

                // One movement per order item and inventory item keeps traceability
                // detailed while the balance is calculated from one aggregated quantity.
                foreach (var deduction in deductions)
                {
                    // In the example above, the ingredient gets two movements, -0.6 and -0.4, each
                    // tied to its order item and to this order through ReferenceId.
                    var (orderItemId, inventoryItemId) = deduction.Key;
                    var quantity = deduction.Value;

                    // Quantity is stored negative so sale movements reduce stock when summed,
                    // matching the sign convention AdjustStockAsync uses for its signed input.
                    db.InventoryTransactions.Add(
                        new InventoryTransaction
                        {
                            InventoryItemId = inventoryItemId,
                            OrderItemId = orderItemId,
                            Type = TransactionType.Sale,
                            Quantity = -quantity,
                            ReferenceId = order.Id,
                            Date = DateTime.Now,
                            Note = $"Venta #{order.Id}"
                        });
                }

                // Stock updates and movements are saved together and committed in one step; a
                // failure here rolls back both and the strategy may retry the delegate.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
            });
        }
        finally
        {
            // Released in finally so a failed or retried deduction never leaves later sales
            // waiting forever.
            _saleLock.Release();
        }
    }

    /// <summary>
    /// Applies a signed change to one ingredient: a positive quantity adds stock and a negative one
    /// removes it, and the same signed value is recorded on the movement.
    /// </summary>
    public async Task AdjustStockAsync(
        int inventoryItemId,
        decimal quantity,
        TransactionType type,
        string? note = null,
        int? referenceId = null)
    {
        using var strategyScope = _scopeFactory.CreateScope();

        var db = strategyScope.ServiceProvider
            .GetRequiredService<RestaurantDbContext>();

        // Same pattern as ProcessSaleAsync: the outer context only supplies the strategy, and each
        // attempt gets its own context and transaction.
        var strategy = db.Database.CreateExecutionStrategy();

        await strategy.ExecuteAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();

            var db = scope.ServiceProvider
                .GetRequiredService<RestaurantDbContext>();

            // Uses the provider's default isolation level, and this path does not take the sale
            // lock.
            await using var transaction =
                await db.Database.BeginTransactionAsync();

            var item = await db.InventoryItems.FindAsync(inventoryItemId);

            // An unknown ingredient throws before anything changes, so no movement is recorded
            // without a matching stock row.
            if (item == null)
            {
                throw new InvalidOperationException(
                    $"No existe el insumo #{inventoryItemId}.");
            }

            item.CurrentStock += quantity;
            item.LastUpdated = DateTime.Now;

            db.InventoryTransactions.Add(
                new InventoryTransaction
                {
                    InventoryItemId = inventoryItemId,
                    Type = type,
                    Quantity = quantity,
                    ReferenceId = referenceId,
                    Note = note,
                    Date = DateTime.Now
                });

            // The stock change and its movement are saved and committed together.
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
        });
    }

    /// <summary>
    /// Zero or negative quantities return false without touching the database.
    /// </summary>
    public async Task<bool> CheckStockAsync(int productId, int quantity)
    {
        if (quantity <= 0)
            return false;

        // The synthetic order is never saved; its default id sends ValidateOrderStockAsync down
        // the in-memory branch that reads these items directly.
        var order = new Order
        {
            OrderItems =
            [
                new OrderItem
                {
                    ProductId = productId,
                    Quantity = quantity
                }
            ]
        };

        // Any returned message, whether about stock, configuration or a missing product, counts as
        // not available.
        return await ValidateOrderStockAsync(order) == null;
    }

    /// <summary>
    /// Read-only counterpart of ProcessSaleAsync: it returns null when every active item can be
    /// covered and otherwise the first problem found as a message. Nothing is locked, so
    /// ProcessSaleAsync checks again inside its transaction.
    /// </summary>
    public async Task<string?> ValidateOrderStockAsync(Order order)
    {
        if (order == null)
            return "No se encontró la venta que se va a cobrar.";

        using var scope = _scopeFactory.CreateScope();

        var db = scope.ServiceProvider
            .GetRequiredService<RestaurantDbContext>();

        // A saved order is reread from the database with its extras, while an unsaved one uses its
        // in-memory items; both drop cancelled items and those with quantity zero or less.
        var activeItems = (order.Id > 0
            ? await db.OrderItems
                .AsNoTracking()
                .Include(item => item.Extras)
                .Where(item => item.OrderId == order.Id)
                .ToListAsync()
            : [.. order.OrderItems])
            .Where(item =>
                item.Status != ItemStatus.Cancelled &&
                item.Quantity > 0)
            .ToList();

        // An order with no active items needs no stock and passes.
        if (activeItems.Count == 0)
            return null;

        // Products are keyed by id so each item's inventory type can be looked up; an item whose
        // product row is missing yields a message in the loop below.
        var products = await db.Products
            .AsNoTracking()
            .Where(product => activeItems
                .Select(item => item.ProductId)
                .Contains(product.Id))
            .ToDictionaryAsync(product => product.Id);

        // Only recipe products need recipe lines, so direct and other products are left out of
        // this filter.
        var productIds = products.Values
            .Where(product => product.InventoryType == InventoryType.Recipe)
            .Select(product => product.Id)
            .Distinct()
            .ToList();

        var extraIds = activeItems
            .SelectMany(item => item.Extras)
            .Select(extra => extra.ExtraId)
            .Distinct()
            .ToList();

        var recipeDetails = await db.RecipeDetails
            .AsNoTracking()
            .Where(detail =>
                (detail.Type == "producto" && productIds.Contains(detail.ReferenceId)) ||
                (detail.Type == "extra" && extraIds.Contains(detail.ReferenceId)))
            .ToListAsync();

        // Requirements are summed per ingredient only, since this check needs totals and not
        // traceability.
        var requirements = new Dictionary<int, decimal>();

        foreach (var item in activeItems)
        {
            if (!products.TryGetValue(item.ProductId, out var product))
                return $"No se encontró el producto #{item.ProductId}.";

            if (product.InventoryType == InventoryType.Direct)
            {
                if (!product.StockInventoryItemId.HasValue)
                {
                    return $"El producto '{product.Name}' tiene descuento directo sin insumo asociado.";
                }

                AddDeduction(requirements,
                    product.StockInventoryItemId.Value,
                    item.Quantity);
            }
            else if (product.InventoryType == InventoryType.Recipe)
            {
                var recipe = recipeDetails
                    .Where(detail =>
                        detail.Type == "producto" &&
                        detail.ReferenceId == product.Id)
                    .ToList();

                if (recipe.Count == 0)
                    return $"El producto '{product.Name}' está configurado como receta, pero no tiene insumos.";

                foreach (var component in recipe)
                {
                    AddDeduction(
                        requirements,
                        component.InventoryItemId,
                        component.Quantity * item.Quantity);
                }
            }

            // Extras are counted for every item regardless of product type, scaled by the extra's
            // quantity just as in ProcessSaleAsync.
            foreach (var extra in item.Extras)
            {
                var extraRecipe = recipeDetails
                    .Where(detail =>
                        detail.Type == "extra" &&
                        detail.ReferenceId == extra.ExtraId);

                foreach (var component in extraRecipe)
                {
                    AddDeduction(
                        requirements,
                        component.InventoryItemId,
                        component.Quantity * extra.Quantity);
                }
            }
        }

        // Ingredients are read untracked, since this method only compares totals and never saves.
        var inventoryItems = await db.InventoryItems
            .AsNoTracking()
            .Where(item => requirements.Keys.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id);

        // The first failing ingredient stops the check; here archived status is tested before
        // stock, so an archived ingredient reports as archived even when stock is short.
        foreach (var requirement in requirements)
        {
            if (!inventoryItems.TryGetValue(requirement.Key, out var inventoryItem))
                return $"No existe el insumo #{requirement.Key} requerido por la venta.";

            if (inventoryItem.IsArchived)
                return $"El insumo '{inventoryItem.Name}' de la receta está archivado.";

            if (inventoryItem.CurrentStock < requirement.Value)
            {
                return $"Existencia insuficiente de '{inventoryItem.Name}'. " +
                       $"Disponible: {inventoryItem.CurrentStock:0.###} {inventoryItem.LegacyUnit}; " +
                       $"requerido: {requirement.Value:0.###}.";
            }
        }

        return null;
    }

    /// <summary>
    /// Accumulates by ingredient id; the first call for an id sets its quantity and later calls add
    /// to it.
    /// </summary>
    private static void AddDeduction(
        IDictionary<int, decimal> deductions,
        int inventoryItemId,
        decimal quantity)
    {
        deductions[inventoryItemId] =
            deductions.TryGetValue(inventoryItemId, out var current)
                ? current + quantity
                : quantity;
    }

    /// <summary>
    /// Accumulates by the pair of order item and ingredient, so the same ingredient reached from
    /// one item's recipe and its extras merges into one entry.
    /// </summary>
    private static void AddDeduction(
        IDictionary<(int OrderItemId, int InventoryItemId), decimal> deductions,
        int orderItemId,
        int inventoryItemId,
        decimal quantity)
    {
        var key = (orderItemId, inventoryItemId);

        deductions[key] =
            deductions.TryGetValue(key, out var current)
                ? current + quantity
                : quantity;
    }

    /// <summary>
    /// Unsubscribing first stops new sales from starting deductions before the semaphore is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _salesEventService.SaleCompleted -= OnSaleCompleted;
        _saleLock.Dispose();
    }
}
