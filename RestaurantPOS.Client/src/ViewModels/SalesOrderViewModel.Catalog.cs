/*
 * Loads the sales screen's menu and turns catalog picks into order lines. Category and promotion
 * loads refill the bound Products collection, add or remove a synthetic promotions category in
 * Categories, rebuild the per-product compatible-extras caches through the catalog service, and
 * then raise change events for the menu empty-state properties. Adding a product, adding a combo
 * promotion and editing a pending line all pass through a modal extras-and-note dialog and then
 * the order item service. The returned item is written back into CurrentOrder.OrderItems and its
 * bound row before totals are recalculated and saved. Quantity, extra toggles and notes are
 * persisted by item id, and a table-release helper marks unfinished lines Ready for a separate
 * kitchen-display notification.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class SalesOrderViewModel
    {
        /// <summary>
        /// Products is cleared before the await, so the list stays empty until the service returns.
        /// The extras lookup is then rebuilt only for the ids just loaded; for example, a category
        /// returning products 4 and 9 rebuilds lookups for [4, 9].
        /// </summary>
        private async Task LoadProductsForCategory(int categoryId)
        {
            Products.Clear();

            var loaded = await _salesOrderCatalogService.LoadProductsForCategoryAsync(categoryId);

            foreach (var product in loaded)
            {
                Products.Add(product);
            }

            NotifyMenuAvailabilityChanged();
            // This runs after Products is filled and notified, so the
            // CompatibleExtrasForSelectedItem event raised inside it reads the new lookup.
            await BuildCompatibleExtrasLookup(loaded.Select(p => p.Id).ToList());
        }

        /// <summary>
        /// Refreshes the promotion map first, then keeps the synthetic promotions category in step
        /// with the result. That category is matched by PromotionsCategoryId, not by name.
        /// </summary>
        private async Task LoadPromotionsList()
        {
            var result = await _salesOrderCatalogService.LoadPromotionsListAsync();

            UpdatePromotionMap(result);

            var existingPromosCat = Categories.FirstOrDefault(c => c.Id == PromotionsCategoryId);
            // A category is added only when promotions exist and it is missing, and removed only
            // when none exist and it is present. Repeated loads therefore never create a second
            // Promos entry.
            if (result.Products.Count > 0 && existingPromosCat == null)
            {
                Categories.Add(new Category { Id = PromotionsCategoryId, Name = "Promos", IsActive = true });
            }
            else if (result.Products.Count == 0 && existingPromosCat != null)
            {
                Categories.Remove(existingPromosCat);
            }

            // If Promos is the category on screen, the product list must follow the new result. It
            // shows the fresh promotion products, or falls back to another category when
            // promotions are gone.
            if (SelectedCategory?.Id == PromotionsCategoryId)
            {
                if (result.Products.Count > 0)
                {
                    SetPromotionProducts(result.Products);
                }
                else
                {
                    // Example: with Categories [Drinks, Promos] and no promotions left, Promos was
                    // removed above, so Drinks becomes selected and its products load. With no
                    // category left, Products is emptied instead.
                    SelectedCategory = Categories.FirstOrDefault(category => category.Id != PromotionsCategoryId);
                    if (SelectedCategory != null)
                    {
                        await LoadProductsForCategory(SelectedCategory.Id);
                    }
                    else
                    {
                        Products.Clear();
                        NotifyMenuAvailabilityChanged();
                    }
                }
            }

            NotifyMenuAvailabilityChanged();
        }

        /// <summary>
        /// The map is replaced, not merged, so a promotion missing from the new result stops
        /// resolving in ResolvePromotionProductIds.
        /// </summary>
        private void UpdatePromotionMap(SalesPromotionCatalogLoadResult result)
        {
            _promotionMap.Clear();
            foreach (var kvp in result.PromotionMap)
            {
                _promotionMap[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Fills Products like a category load but does not rebuild the compatible-extras lookup.
        /// </summary>
        private void SetPromotionProducts(IEnumerable<Product> promotionProducts)
        {
            Products.Clear();
            foreach (var product in promotionProducts)
            {
                Products.Add(product);
            }

            NotifyMenuAvailabilityChanged();
        }

        /// <summary>
        /// Raises the three computed menu properties together. Call it after any change to
        /// Categories or Products so the empty-menu message matches the lists.
        /// </summary>
        private void NotifyMenuAvailabilityChanged()
        {
            OnPropertyChanged(nameof(HasCategories));
            OnPropertyChanged(nameof(HasProducts));
            OnPropertyChanged(nameof(EmptyMenuMessage));
        }

        /// <summary>
        /// This method and the ones below, through ResolveCompatibleExtrasForProduct, forward
        /// directly to the catalog service and add no logic.
        /// </summary>
        private async Task<List<Product>> LoadProductsSafe(List<int> productIds)
        {
            return await _salesOrderCatalogService.LoadProductsSafeAsync(productIds);
        }

        private async Task<List<Product>> LoadComboProductsSafe(List<int> productIds)
        {
            return await _salesOrderCatalogService.LoadComboProductsSafeAsync(productIds);
        }

        private async Task ReloadActiveExtrasAsync()
        {
            // The bound Extras collection itself is handed over, so the service refreshes it in
            // place.
            await _salesOrderCatalogService.ReloadActiveExtrasAsync(Extras);
        }

        private async Task BuildCompatibleExtrasLookup(List<int> productIds)
        {
            // The service fills both collections in place; the notification afterwards makes the
            // selected item's extras list re-read them.
            await _salesOrderCatalogService.BuildCompatibleExtrasLookupAsync(
                productIds,
                CompatibleExtrasByProduct,
                ProductsWithCompatibleExtras);

            OnPropertyChanged(nameof(CompatibleExtrasForSelectedItem));
        }

        private async Task<bool> HasCompatibleExtraConfigurationAsync(int productId)
        {
            return await _salesOrderCatalogService.HasCompatibleExtraConfigurationAsync(productId);
        }

        private async Task<List<Extra>> GetCompatibleExtrasForProduct(int productId)
        {
            return await _salesOrderCatalogService.GetCompatibleExtrasForProductAsync(productId);
        }

        private async Task<List<Extra>> ResolveCompatibleExtrasForProduct(int productId)
        {
            return await _salesOrderCatalogService.ResolveCompatibleExtrasForProductAsync(productId);
        }

        /// <summary>
        /// Returns the items it changed so the caller can pass them to
        /// NotifyPreparationCompletedAsync. When the setting is off, the order is takeaway or
        /// external, or no table is current, it returns an empty list and leaves every item
        /// untouched.
        /// </summary>
        private List<OrderItem> CompletePreparationForReleasedTable(IEnumerable<OrderItem> items)
        {
            if (!_operationSettingsService.GetSettings().AutoCompletePreparationOnTableRelease ||
                IsTakeaway ||
                IsExternalOrder ||
                CurrentTable == null)
            {
                return new List<OrderItem>();
            }

            var completedItems = new List<OrderItem>();
            // A null sequence counts as empty. Served and Ready lines are skipped and every other
            // line becomes Ready; for example, statuses Pending, Ready and Served yield one
            // changed item.
            foreach (var item in items ?? Enumerable.Empty<OrderItem>())
            {
                if (item.Status == ItemStatus.Served ||
                    item.Status == ItemStatus.Ready)
                {
                    continue;
                }
                item.Status = ItemStatus.Ready;
                completedItems.Add(item);
            }

            return completedItems;
        }

        /// <summary>
        /// Items whose Id is not positive are skipped. Each remaining item is reported with
        /// OrderState.Served, one awaited call at a time, and a failure for one item does not stop
        /// the rest.
        /// </summary>
        private async Task NotifyPreparationCompletedAsync(IEnumerable<OrderItem> items)
        {
            foreach (var item in items.Where(i => i.Id > 0))
            {
                try
                {
                    await _kdsNotifier.NotifyOrderStateChanged(item.Id, OrderState.Served);
                }
                catch
                {
                    // KDS no bloquea la operacion del POS
                }
            }
        }

        /// <summary>
        /// Opens the dialog modally over the main window. ShowDialog blocks until it closes, so the
        /// returned Task is already complete. Cancelling yields (false, empty list, empty note). On
        /// accept the note is trimmed and a whitespace-only note becomes empty, so "  no onions "
        /// is returned as "no onions".
        /// </summary>
        private Task<(bool added, List<(int extraId, int quantity)> extras, string note)> ShowProductConfigurationDialog(
            Product product,
            List<Extra> compatibleExtras,
            string? initialNote = null,
            IEnumerable<(int extraId, int quantity)>? initialExtras = null)
        {
            var dialog = new ProductExtrasDialog(
                product.Name,
                compatibleExtras,
                initialExtras,
                initialNote ?? string.Empty)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            if (dialog.ShowDialog() != true)
            {
                return Task.FromResult((false, new List<(int, int)>(), string.Empty));
            }

            return Task.FromResult((true, dialog.SelectedExtras, string.IsNullOrWhiteSpace(dialog.NoteText) ? string.Empty : dialog.NoteText.Trim()));
        }

        /// <summary>
        /// Removing and reinserting at the same index makes a list bound to OrderItems receive
        /// remove and add events, so it redraws the row even when only the item's fields changed.
        /// An item not in OrderItems is ignored and the selection is left as it was.
        /// </summary>
        private void RefreshOrderItemRow(OrderItem item)
        {
            var index = OrderItems.IndexOf(item);
            if (index < 0)
            {
                return;
            }

            OrderItems.RemoveAt(index);
            OrderItems.Insert(index, item);
            SelectedOrderItem = item;
        }

        /// <summary>
        /// Returns false only when there is no order or no product. Every other outcome returns
        /// true, including error messages, a cancelled dialog or an empty selection, so true means
        /// the click was taken as a combo whether or not lines were added.
        /// </summary>
        private async Task<bool> AddComboPromotion(Product promotionProduct)
        {
            if (CurrentOrder == null || promotionProduct == null)
            {
                return false;
            }

            var comboGroups = await _salesOrderCatalogService.ResolvePromotionComboGroupsAsync(promotionProduct.Id);
            // The combo is rejected if any group has a non-positive quantity or no product ids.
            // For example, groups (2 of [5, 6]) and (1 of []) fail on the second group.
            if (comboGroups.Count == 0 || comboGroups.Any(g => g.Quantity <= 0 || g.ProductIds.Count == 0))
            {
                System.Windows.MessageBox.Show("No se encontraron productos configurados para este combo.");
                return true;
            }

            // Ids are de-duplicated across groups so each product loads once; groups [5, 6] and
            // [6, 7] load [5, 6, 7].
            var comboProductIds = comboGroups
                .SelectMany(g => g.ProductIds)
                .Distinct()
                .ToList();

            var loadedProducts = await LoadComboProductsSafe(comboProductIds);

            // Products the service did not return are absent here and fail the ContainsKey filter
            // below.
            var productsById = loadedProducts.ToDictionary(p => p.Id);

            // Each group keeps its quantity but only the products that actually loaded. A group
            // left empty means the combo cannot be offered.
            var groupedProducts = comboGroups
                .Select(g => (g.Quantity, (IEnumerable<Product>)g.ProductIds
                    .Distinct()
                    .Where(productsById.ContainsKey)
                    .Select(id => productsById[id])))
                .ToList();

            if (groupedProducts.Any(g => !g.Item2.Any()))
            {
                System.Windows.MessageBox.Show("No se pudieron cargar todos los productos de este combo. Revisa que sigan activos en Productos.");
                return true;
            }

            var dlg = new PromotionComboSelectionDialog(promotionProduct.Name, groupedProducts)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            if (dlg.ShowDialog() != true)
            {
                return true;
            }

            // Selected ids missing from productsById are dropped. An id selected twice stays
            // twice, so that product is configured and passed to AddOrMergeConfiguredItem twice.
            var selected = dlg.SelectedProductIds
                .Select(id => productsById.GetValueOrDefault(id))
                .Where(p => p != null)
                .Cast<Product>()
                .ToList();

            if (!selected.Any())
            {
                return true;
            }

            // All configurations are collected before any line is added, so cancelling one
            // product's dialog returns without adding any part of the combo.
            var configurations = new List<ComboProductConfiguration>();
            foreach (var comboProduct in selected)
            {
                var compatibleExtras = await ResolveCompatibleExtrasForProduct(comboProduct.Id);

                // A product with no compatible extras skips the dialog and is added with no extras
                // and an empty note.
                if (compatibleExtras.Count == 0)
                {
                    configurations.Add(new ComboProductConfiguration
                    {
                        Product = comboProduct
                    });
                    continue;
                }

                var configDialog = await ShowProductConfigurationDialog(comboProduct, compatibleExtras);
                if (!configDialog.added)
                {
                    return true;
                }

                configurations.Add(new ComboProductConfiguration
                {
                    Product = comboProduct,
                    Extras = configDialog.extras,
                    Note = configDialog.note,
                    ExtraLookup = compatibleExtras.ToDictionary(e => e.Id, e => e)
                });
            }

            foreach (var configuredProduct in configurations)
            {
                await AddOrMergeConfiguredItem(
                    configuredProduct.Product,
                    configuredProduct.Extras,
                    configuredProduct.Note,
                    configuredProduct.ExtraLookup);
            }

            // Totals are recalculated and saved once more after all combo lines are in.
            await RecalculateTotals(saveToDb: true);
            return true;
        }

        // Configuración temporal de una promoción combo en el cliente: platos seleccionados y sus extras posicionales.
        private sealed class ComboProductConfiguration
        {
            /// <summary>
            /// When Product is null, AddOrMergeConfiguredItem returns before adding anything.
            /// </summary>
            public Product? Product { get; init; }
            public List<(int ExtraId, int Qty)> Extras { get; init; } = new();
            public string Note { get; init; } = string.Empty;
            public Dictionary<int, Extra> ExtraLookup { get; init; } = new();
        }

        private async Task AddOrMergeConfiguredItem(Product? product, IReadOnlyCollection<(int ExtraId, int Qty)> selectedExtras, string? note, IReadOnlyDictionary<int, Extra> extraLookup)
        {
            // Agrega o fusiona la línea configurada, la deja seleccionada y recalcula los totales.
            if (CurrentOrder == null || product == null) return;

            // The table id comes from the current table and falls back to the order's own TableId.
            var result = await _salesOrderItemService.AddOrMergeConfiguredItemAsync(CurrentOrder, product, selectedExtras, note, extraLookup, CurrentTable?.Id ?? CurrentOrder.TableId);
            if (result.Success && result.Item != null)
            {
                // The service can return a line that is already in the order. A line is appended
                // only when its id is not yet present, so a merge does not duplicate it.
                if (!CurrentOrder.OrderItems.Any(i => i.Id == result.Item.Id))
                {
                    CurrentOrder.OrderItems.Add(result.Item);
                }
                SelectedOrderItem = result.Item;
                // Invoke runs the row refresh on the UI thread because it changes the OrderItems
                // collection.
                System.Windows.Application.Current.Dispatcher.Invoke(() => RefreshOrderItemRow(result.Item));
            }

            await RecalculateTotals(true);
        }

        private async Task<List<int>> ResolvePromotionProductIds(int pseudoProductId)
        {
            // The current promotion map is passed, so the result depends on the last
            // LoadPromotionsList call.
            return await _salesOrderCatalogService.ResolvePromotionProductIdsAsync(_promotionMap, pseudoProductId);
        }

        [RelayCommand]
        private async Task AddProductAndConfigureExtras(Product product)
        {
            try
            {
                if (CurrentOrder == null || product == null)
                {
                    return;
                }

                var compatibleExtras = await ResolveCompatibleExtrasForProduct(product.Id);
                if (compatibleExtras.Count == 0)
                {
                    return;
                }

                var configDialog = await ShowProductConfigurationDialog(product, compatibleExtras);
                if (!configDialog.added)
                {
                    return;
                }

                var extraLookup = compatibleExtras.ToDictionary(e => e.Id, e => e);
                await AddOrMergeConfiguredItem(product, configDialog.extras, configDialog.note, extraLookup);
                // UpdateSendCounts runs after the add so the counts include the new line.
                UpdateSendCounts();
            }
            catch
            {
                // Protect UI click from unhandled exceptions.
            }
        }

        [RelayCommand]
        private async Task AddProductAndOpenNote(Product product)
        {
            try
            {
                if (CurrentOrder == null || product == null)
                {
                    return;
                }

                var compatibleExtras = await ResolveCompatibleExtrasForProduct(product.Id);
                var configDialog = await ShowProductConfigurationDialog(product, compatibleExtras);
                if (!configDialog.added)
                {
                    return;
                }

                var extraLookup = compatibleExtras.ToDictionary(e => e.Id, e => e);
                await AddOrMergeConfiguredItem(product, configDialog.extras, configDialog.note, extraLookup);
                UpdateSendCounts();
            }
            catch
            {
                // Protect UI click from unhandled exceptions.
            }
        }

        /// <summary>
        /// Only the early check needs CurrentOrder. A null result from the service skips the local
        /// update, but totals are still recalculated and saved, and any exception is shown in a
        /// message box.
        /// </summary>
        public async Task UpdateOrderItemQuantityAsync(int orderItemId, int quantity)
        {
            if (CurrentOrder == null)
            {
                return;
            }

            try
            {
                var updated = await _salesOrderItemService.UpdateOrderItemQuantityAsync(orderItemId, quantity);
                if (updated != null)
                {
                    var orderItem = CurrentOrder?.OrderItems.FirstOrDefault(i => i.Id == orderItemId);
                    if (orderItem != null)
                    {
                        orderItem.Quantity = updated.Quantity;
                        // ToList gives the local item its own list instead of the service's
                        // collection.
                        orderItem.Extras = updated.Extras.ToList();
                        RefreshOrderItemRow(orderItem);
                    }
                }

                await RecalculateTotals(saveToDb: true);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error actualizando cantidad: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task ToggleItemExtra(object param)
        {
            try
            {
                if (SelectedOrderItem == null)
                {
                    return;
                }

                var extraId = 0;
                if (param is int id)
                {
                    extraId = id;
                }
                else if (param is string s && int.TryParse(s, out int parsed))
                {
                    extraId = parsed;
                }
                else if (param is Extra extra)
                {
                    extraId = extra.Id;
                }

                if (extraId <= 0)
                {
                    return;
                }

                // The toggle targets the selected item's id. The returned item is matched back to
                // CurrentOrder by id, and its extras replace the local ones, with a null list
                // treated as empty.
                var dbItem = await _orderItemExtrasService.ToggleExtraAsync(SelectedOrderItem.Id, extraId);
                if (dbItem == null)
                {
                    return;
                }

                var orderItem = CurrentOrder?.OrderItems.FirstOrDefault(i => i.Id == dbItem.Id);
                if (orderItem != null)
                {
                    orderItem.Extras = (dbItem.Extras ?? new List<OrderItemExtra>()).ToList();
                }

                await RecalculateTotals(saveToDb: true);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error actualizando extras: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task UpdateItemNote(OrderItem item)
        {
            try
            {
                await _orderItemExtrasService.UpdateNoteAsync(item.Id, item.Notes);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error guardando nota: {ex.Message}");
            }
        }

        /// <summary>
        /// Only Pending items can be edited; others return silently. The item is reloaded from
        /// _context with its product and extras, so the dialog is prefilled from stored data rather
        /// than from the in-memory copy.
        /// </summary>
        public async Task EditOrderItemConfigurationAsync(OrderItem item)
        {
            if (CurrentOrder == null || item == null)
            {
                return;
            }

            if (item.Status != ItemStatus.Pending)
            {
                return;
            }

            try
            {
                var dbItem = await _context.OrderItems
                    .Include(i => i.Product)
                    .Include(i => i.Extras)
                        .ThenInclude(e => e.Extra)
                    .FirstOrDefaultAsync(i => i.Id == item.Id);

                if (dbItem?.Product == null)
                {
                    return;
                }

                var compatibleExtras = await ResolveCompatibleExtrasForProduct(dbItem.ProductId);
                // Stored extras become (id, quantity) pairs that prefill the dialog; for example,
                // two of extra 7 gives (7, 2).
                var existingExtras = dbItem.Extras
                    .Select(e => (e.ExtraId, e.Quantity))
                    .ToList();

                var configDialog = await ShowProductConfigurationDialog(dbItem.Product, compatibleExtras, dbItem.Notes, existingExtras);
                if (!configDialog.added)
                {
                    return;
                }

                var mutation = await _salesOrderItemService.ApplyEditedConfigurationAsync(
                    CurrentOrder,
                    dbItem,
                    configDialog.extras,
                    configDialog.note,
                    compatibleExtras);
                // If a local line has the returned id, its notes, extras and quantity are copied
                // in place. Otherwise the edited item is swapped for the returned one, and that
                // item becomes selected.
                if (mutation.Success && mutation.Item != null)
                {
                    var targetItem = CurrentOrder.OrderItems.FirstOrDefault(i => i.Id == mutation.Item.Id);
                    if (targetItem != null)
                    {
                        targetItem.Notes = mutation.Item.Notes;
                        targetItem.Extras = mutation.Item.Extras;
                        targetItem.Quantity = mutation.Item.Quantity;
                        SelectedOrderItem = targetItem;
                    }
                    else
                    {
                        CurrentOrder.OrderItems.Remove(item);
                        CurrentOrder.OrderItems.Add(mutation.Item);
                        SelectedOrderItem = mutation.Item;
                    }
                }

                // Totals are recalculated and saved even when the mutation did not succeed.
                await RecalculateTotals(saveToDb: true);
                UpdateSendCounts();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error editando item: {ex.Message}");
            }
        }
    }
}
