/*
 * Keeps ingredient stock in step with sales: when the sales event service raises SaleCompleted,
 * the saved order is reloaded in a fresh DI scope, and each line that is not cancelled deducts
 * stock according to its product's inventory type, plus the recipes of its extras. Every stock
 * change goes through AdjustStockInternalAsync, which runs changes one at a time behind a single
 * semaphore, reloads the item, applies a signed delta and writes an InventoryTransaction row,
 * saving each change on its own. ValidateOrderStockAsync does the same consumption math read-only:
 * it sums the needs per inventory item before comparing them with current stock, and returns the
 * first problem as text or null. The constructor subscribes to the event and Dispose unsubscribes.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Infrastructure.Data;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection; // Needed for CreateScope
using System;

namespace RestaurantPOS.Infrastructure.Services
{
    /// <summary>
    /// Gestiona el movimiento de inventario (Kardex) y descuenta ingredientes automática-
    /// mente cuando se confirma una venta. Guarda nueva referencia al IServiceScopeFactory.
    /// </summary>
    public class InventoryService : IInventoryService, IDisposable
    {
        /// <summary>
        /// Each public entry point creates its own scope from this factory, so a DbContext never
        /// outlives one operation and is not shared between calls that the event handler may run
        /// concurrently.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ISalesEventService _salesEventService; // Inyección del servicio de eventos
        /// <summary>
        /// It has a single permit, so within this instance every stock adjustment runs one at a
        /// time, across all inventory items. The read-modify-write in AdjustStockInternalAsync
        /// depends on this.
        /// </summary>
        private readonly SemaphoreSlim _stockLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// A null event service is accepted; in that case no automatic deduction happens, and
        /// ProcessSaleAsync has to be called directly.
        /// </summary>
        public InventoryService(IServiceScopeFactory scopeFactory, ISalesEventService salesEventService)
        {
            _scopeFactory = scopeFactory;
            _salesEventService = salesEventService;

            // Suscribirse al evento
            if (_salesEventService != null)
            {
                _salesEventService.SaleCompleted += OnSaleCompleted;
            }
        }

        /// <summary>
        /// Event handlers return void, so the task is discarded rather than awaited. The code
        /// raising the event carries on at once, and errors are absorbed inside ProcessSaleAsync.
        /// </summary>
        private void OnSaleCompleted(object? sender, Order order)
        {
            // El evento dispara sin await. Necesitamos invocar el método asíncrono.
            // Es crítico manejar el ciclo de vida del servicio/scope aquí.
            // Como ProcessSaleAsync maneja su propio scope, esto es seguro.
            _ = ProcessSaleAsync(order);
        }

        // Método que procesa la venta y descuenta el stock
        public async Task ProcessSaleAsync(Order order)
        {
            if (order == null) return; 

            // Any exception is swallowed by the empty catch below, so neither the discarded task
            // nor a direct caller sees a failure.
            try
            {
                // Only the Id of the incoming order is used. The order is reloaded with its items,
                // products and extras through this scope's context.
                using var scope = _scopeFactory.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();

                // Recargar la orden completa con sus extras y productos
                var fullOrder = await context.Orders
                    .Include(o => o.OrderItems)
                        .ThenInclude(oi => oi.Extras)
                            .ThenInclude(oie => oie.Extra)
                    .Include(o => o.OrderItems)
                        .ThenInclude(oi => oi.Product)
                    .FirstOrDefaultAsync(o => o.Id == order.Id); // Usar el ID de la orden guardada

                // If no order is saved under that Id, nothing is deducted.
                if (fullOrder == null || fullOrder.OrderItems == null) return;
                
                foreach (var item in fullOrder.OrderItems)
                {
                    // Las cancelaciones parciales y totales ya repusieron en CancelOrderAsync;
                    // aquí nunca se debe descontar doble.
                    if (item.Status == ItemStatus.Cancelled) continue;

                    var product = item.Product;
                    if (product == null)
                    {
                        // Fallback for when the Product navigation was not loaded.
                        product = await context.Products.FindAsync(item.ProductId);
                    }

                    // 1. Descuento del Producto Principal
                    if (product != null)
                    {
                        switch (product.InventoryType)
                        {
                            case InventoryType.None:
                                // No descuenta, pero procede a los extras.
                                break;
                            case InventoryType.Recipe:
                                // Descontar ingredientes de la receta del producto
                                var recipeDetails = await context.RecipeDetails
                                    .Where(rd => rd.Type == "producto" && rd.ReferenceId == product.Id)
                                    .ToListAsync();

                                foreach (var detail in recipeDetails)
                                {
                                    // For example, a recipe line of 0.2 per unit with an item
                                    // quantity of 3 gives 0.6. The negative sign passed below
                                    // makes AdjustStockInternalAsync subtract it.
                                    var totalDeduct = detail.Quantity * item.Quantity;
                                    // Each call saves on its own, so deductions made before a
                                    // later exception stay committed.
                                    await AdjustStockInternalAsync(context, detail.InventoryItemId, -totalDeduct,
                                        TransactionType.Sale, $"Venta Receta: {product.Name}", order.Id);
                                }
                                break;
                            case InventoryType.Direct:
                                // Descontar el stock directo del producto (bebida, pan, etc.)
                                if (product.StockInventoryItemId.HasValue)
                                {
                                    // Direct products use one inventory unit per unit sold. When
                                    // no StockInventoryItemId is linked, nothing is deducted here.
                                    var directDeduct = item.Quantity; // 1:1
                                    await AdjustStockInternalAsync(context, product.StockInventoryItemId.Value, -directDeduct,
                                        TransactionType.Sale, $"Venta Directa: {product.Name}", order.Id);
                                }
                                break;
                        }
                    }
                    
                    // 2. Descuento de Extras (ingredientes adicionales)
                    if (item.Extras != null && item.Extras.Any()) // Necesitas OrderItemExtras cargado
                    {
                        // Extras are deducted even when the product's type is None or the product
                        // was not found.
                        foreach (var extraItem in item.Extras)
                        {
                            // Buscamos la receta del extra
                            // Nota: Asumimos Type = "extra"
                            var extraRecipeDetails = await context.RecipeDetails
                                .Where(rd => rd.Type == "extra" && rd.ReferenceId == extraItem.ExtraId)
                                .ToListAsync();

                            // The amount is the ingredient quantity times the extra's own
                            // quantity, not also times the item's quantity. For example, 30 per
                            // extra with an extra quantity of 2 deducts 60.
                            foreach (var detail in extraRecipeDetails)
                            {
                                // Cantidad del ingrediente * Cantidad de extras pedidos
                                var totalExtraDeduct = detail.Quantity * extraItem.Quantity;

                                await AdjustStockInternalAsync(context, detail.InventoryItemId, -totalExtraDeduct,
                                    TransactionType.Sale, $"Venta Extra: {extraItem.Extra?.Name ?? "Extra"}", order.Id);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Esto debe fallar silenciosamente para no romper la venta POS.
            }
        }

        // Siempre usamos scopes nuevos para mayor seguridad thread-safe
        public async Task AdjustStockAsync(int inventoryItemId, decimal quantity, TransactionType type, string? note = null, int? referenceId = null)
        {
             // Public path for manual adjustments: a positive quantity adds stock and a negative
             // one removes it. Like the sale path, it uses its own scope.
             using var scope = _scopeFactory.CreateScope();
             var context = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
             await AdjustStockInternalAsync(context, inventoryItemId, quantity, type, note, referenceId);
        }

        private async Task AdjustStockInternalAsync(RestaurantDbContext context, int inventoryItemId, decimal quantity, TransactionType type, string? note = null, int? referenceId = null)
        {
            // Acquired before the read, so two concurrent deductions cannot read the same stock
            // and overwrite each other's result.
            await _stockLock.WaitAsync();
            try
            {
                var item = await context.InventoryItems.FindAsync(inventoryItemId);
                // An unknown id is ignored without a ledger row; the finally still releases the
                // lock.
                if (item == null) return;
                // FindAsync can return an entity this context already tracks, so reloading picks
                // up the latest saved value before the delta is added. For example, a stock of 10
                // saved by another scope, with a delta of -0.6, becomes 9.4.
                await context.Entry(item).ReloadAsync();

                item.CurrentStock += quantity;
                item.LastUpdated = DateTime.Now;

                // The ledger row records the same signed delta that was applied to CurrentStock.
                var transaction = new InventoryTransaction
                {
                    InventoryItemId = inventoryItemId,
                    Type = type,
                    Quantity = quantity,
                    Date = DateTime.Now,
                    ReferenceId = referenceId,
                    Note = note
                };

                context.InventoryTransactions.Add(transaction);
                // The stock change and its ledger row are saved together in this one call.
                await context.SaveChangesAsync();
            }
            finally
            {
                // Released in finally so that a failed save cannot leave the semaphore held and
                // block every later adjustment.
                _stockLock.Release();
            }
        }

        // Verificar si hay suficiente stock para un producto y cantidad dada
        public async Task<bool> CheckStockAsync(int productId, int quantity)
        {
            // A zero or negative quantity reports no stock rather than trivially succeeding.
            if (quantity <= 0) return false;

            // An in-memory order has Id 0, so ValidateOrderStockAsync uses these items instead of
            // querying the database.
            var order = new Order
            {
                OrderItems = new List<OrderItem>
                {
                    new OrderItem
                    {
                        ProductId = productId,
                        Quantity = quantity
                    }
                }
            };

            // Null means no problem was found; any message maps to false.
            return await ValidateOrderStockAsync(order) == null;
        }

        // Valida que haya stock suficiente para todos los items de la orden
        public async Task<string?> ValidateOrderStockAsync(Order order)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();

            // For a saved order (Id > 0), the items and extras are re-read from the database and
            // the passed items are ignored. A new order's in-memory list is used as given.
            var items = order.Id > 0
                ? await context.OrderItems
                    .AsNoTracking()
                    .Include(item => item.Extras)
                    .Where(item => item.OrderId == order.Id)
                    .ToListAsync()
                : order.OrderItems.ToList();

            // Acumulamos consumo por insumo antes de consultar inventario. Así dos extras
            // del mismo ingrediente se validan como una sola operación.
            var requirements = new Dictionary<int, decimal>();

            // Cancelled lines and non-positive quantities add no requirement.
            foreach (var item in items.Where(item =>
                item.Status != ItemStatus.Cancelled && item.Quantity > 0))
            {
                var product = await context.Products
                    .AsNoTracking()
                    .FirstOrDefaultAsync(value => value.Id == item.ProductId);

                if (product == null)
                    return $"No se encontró el producto #{item.ProductId}.";

                // Products of type None add no requirement of their own, but their extras are
                // still counted below.
                if (product.InventoryType == InventoryType.Direct)
                {
                    if (!product.StockInventoryItemId.HasValue)
                        return $"El producto '{product.Name}' no tiene insumo directo asociado.";

                    // For example, two lines of the same direct product with quantities 2 and 3
                    // add up to 5 against one inventory item.
                    requirements[product.StockInventoryItemId.Value] =
                        requirements.GetValueOrDefault(product.StockInventoryItemId.Value) + item.Quantity;
                }
                else if (product.InventoryType == InventoryType.Recipe)
                {
                    var details = await context.RecipeDetails
                        .AsNoTracking()
                        .Where(detail => detail.Type == "producto" && detail.ReferenceId == product.Id)
                        .ToListAsync();

                    // A recipe product with no details is reported as a configuration error rather
                    // than treated as zero consumption.
                    if (details.Count == 0)
                        return $"El producto '{product.Name}' está configurado como receta, pero no tiene insumos.";

                    foreach (var detail in details)
                        requirements[detail.InventoryItemId] =
                            requirements.GetValueOrDefault(detail.InventoryItemId) + (detail.Quantity * item.Quantity);
                }

                foreach (var extra in item.Extras)
                {
                    var extraDetails = await context.RecipeDetails
                        .AsNoTracking()
                        .Where(detail => detail.Type == "extra" && detail.ReferenceId == extra.ExtraId)
                        .ToListAsync();

                    // As in ProcessSaleAsync, this uses the extra's quantity only, so validation
                    // and deduction agree.
                    foreach (var detail in extraDetails)
                        requirements[detail.InventoryItemId] =
                            requirements.GetValueOrDefault(detail.InventoryItemId) + (detail.Quantity * extra.Quantity);
                }
            }

            // Stock is compared only after every line has been summed, and the first failing
            // inventory item ends the check.
            foreach (var requirement in requirements)
            {
                var insumo = await context.InventoryItems
                    .AsNoTracking()
                    .FirstOrDefaultAsync(value => value.Id == requirement.Key);

                if (insumo == null)
                    return $"No existe el insumo #{requirement.Key} requerido por la venta.";
                if (insumo.IsArchived)
                    return $"El insumo '{insumo.Name}' está archivado.";
                // For example, 1.5 available against 2 required fails, while an equal amount
                // passes. The 0.### format shows up to three decimals.
                if (insumo.CurrentStock < requirement.Value)
                    return $"Existencia insuficiente de '{insumo.Name}'. " +
                           $"Disponible: {insumo.CurrentStock:0.###}; requerido: {requirement.Value:0.###}.";
            }

            return null;
        }

        public void Dispose()
        {
            // Desuscribir el evento para evitar memory leaks
            if (_salesEventService != null)
            {
                // Detaching removes the event service's reference to this instance, so no further
                // sales trigger deductions here.
                _salesEventService.SaleCompleted -= OnSaleCompleted;
            }
        }
    }
}
