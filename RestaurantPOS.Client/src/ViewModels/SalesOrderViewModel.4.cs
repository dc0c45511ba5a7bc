/*
 * Adds a tapped product to the current order, treating negative product ids as promotions and
 * other ids as regular items. A promotion is tried first as a combo, then through the cached
 * promotion-to-product map, then through the same map after reloading promotions, and finally by
 * looking the promotion up in the database. Each component product either bumps the quantity of a
 * matching pending, unsent line or becomes a new line priced from the product, with a save after
 * each change and one totals recalculation at the end. Regular products go through a configuration
 * dialog when compatible extras exist; otherwise they are merged as plain items.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Client.Models;
using RestaurantPOS.Client.Services;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Text.Json;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class SalesOrderViewModel : ObservableObject
    {
        public ObservableCollection<ProductCategory> Categories { get; set; } = new();
        public ProductCategory? SelectedCategory { get; set; }
        public ObservableCollection<Product> Products { get; set; } = new();
        public ObservableCollection<Product> Products2 { get; set; } = new();
        public ObservableCollection<Promotion> Promotions { get; set; } = new();
        public Table? CurrentTable { get; set; }
        /// <summary>
        /// Starts as null through the null-forgiving initializer, so callers must assign an order
        /// before adding products; AddProductToOrder returns silently while it is null.
        /// </summary>
        public Order CurrentOrder { get; set; } = null!;
        public ObservableCollection<OrderItem> OrderItems { get; set; } = new();
        public ObservableCollection<User> Users { get; set; } = new();
        public User? SelectedWaiter { get; set; }
        /// <summary>
        /// Backs a counter bound to the send-all button; the setter uses SetProperty, so bound
        /// views are notified only when the value actually changes.
        /// </summary>
        private int _sendAllButtonCount = 0;
        public int SendAllButtonCount { get => _sendAllButtonCount; set => SetProperty(ref _sendAllButtonCount, value); }
        private int _cancelOrderButtonCount = 0;
        public int CancelOrderButtonCount { get => _cancelOrderButtonCount; set => SetProperty(ref _cancelOrderButtonCount, value); }
        private OrderItem? _selectedOrderItem;
        public OrderItem? SelectedOrderItem { get => _selectedOrderItem; set => SetProperty(ref _selectedOrderItem, value); }
        /// <summary>
        /// Recomputed on every read by scanning OrderItems; it raises no change notification of its
        /// own, so views only see a new value when something else signals it.
        /// </summary>
        public bool IsSelected => OrderItems.Any(x => x.IsSelected);
        public bool NotIsSelected => !IsSelected;

        public PaymentSummary Summary { get; private set; } = new();
        public ObservableCollection<TableTab> ActiveTableTabs { get; } = new();
        /// <summary>
        /// These preformatted currency strings start at "RD$0.00"; the discount field holds a
        /// visibility name as text rather than a Visibility value.
        /// </summary>
        private string _orderSubtotal = "RD$0.00";
        private string _orderIttbis = "RD$0.00";
        private string _discountSummaryVisibility = "Collapsed";
        private string _totalWithDiscount = "RD$0.00";
        private string _orderTotal = "RD$0.00";

        public async Task AddProductToOrder(Product product)
        {
            // A missing order or product is ignored without any message.
            if (CurrentOrder == null || product == null)
                return;

            try
            {
                // A negative id sends the product to promotion handling. If none of the promotion
                // lookups matches, execution falls through to the regular product path below.
                if (product.Id < 0)
                {
                    // A true result means the combo was fully handled, so the map and database
                    // lookups are skipped.
                    if (await AddComboPromotion(product))
                    {
                        UpdateSendCounts();
                        return;
                    }

                    // The map holds the component product ids for a promotion id; an empty list
                    // counts as a miss, the same as no entry.
                    if (_promotionMap.TryGetValue(product.Id, out var mappedIds) && mappedIds.Any())
                    {
                        foreach (var pid in mappedIds)
                        {
                            // The selected table's id takes precedence; the order's own TableId is
                            // used only when no table is selected.
                            var originTableId = CurrentTable?.Id ?? CurrentOrder.TableId;

                            // Only a line for the same product and origin table that is still
                            // Pending and has the default SendState can be merged into; a sent
                            // line always causes a new line to be created.
                            var localItem = CurrentOrder.OrderItems.FirstOrDefault(oi =>
                                oi.ProductId == pid &&
                                oi.OriginTableId == originTableId &&
                                oi.Status == ItemStatus.Pending &&
                                oi.SendState == default);

                            if (localItem != null)
                            {
                                // The in-memory match only decides whether to merge. The increment
                                // itself is applied to the database row found with the same filter
                                // plus OrderId, so if no such row exists, nothing changes for this
                                // product.
                                var existing = await _context.OrderItems.FirstOrDefaultAsync(oi =>
                                    oi.OrderId == CurrentOrder.Id &&
                                    oi.ProductId == pid &&
                                    oi.OriginTableId == originTableId &&
                                    oi.Status == ItemStatus.Pending &&
                                    oi.SendState == default);

                                if (existing != null)
                                {
                                    // Each tap adds one unit, for example quantity 2 becomes 3,
                                    // and this is saved immediately.
                                    existing.Quantity++;
                                    await _context.SaveChangesAsync();
                                }
                            }
                            else
                            {
                                // The product is loaded only to read its price; a product that
                                // cannot be loaded is skipped and the loop continues.
                                var loaded = (await LoadProductsSafe(new List<int> { pid })).FirstOrDefault();
                                if (loaded == null)
                                    continue;

                                var newItem = new OrderItem
                                {
                                    OrderId = CurrentOrder.Id,
                                    OriginTableId = originTableId,
                                    ProductId = pid,
                                    Quantity = 1,
                                    UnitPrice = loaded.Price,
                                    Status = ItemStatus.Pending
                                };
                                // The line is added both to the in-memory order, so later lookups
                                // and the UI see it, and to the context, so it is saved. Saving
                                // happens per item, so a failure partway through leaves the
                                // earlier items saved.
                                CurrentOrder.OrderItems.Add(newItem);
                                _context.OrderItems.Add(newItem);
                                await _context.SaveChangesAsync();
                            }
                        }

                        // Totals are recalculated once, after every component has been processed.
                        await RecalculateTotals(true);
                        UpdateSendCounts();
                        return;
                    }

                    // On a miss, the promotion list is reloaded and the same map lookup is
                    // repeated. The loop that follows behaves exactly like the one above.
                    await LoadPromotionsList();

                    if (_promotionMap.TryGetValue(product.Id, out mappedIds) && mappedIds.Any())
                    {
                        foreach (var pid in mappedIds)
                        {
                            var originTableId = CurrentTable?.Id ?? CurrentOrder.TableId;

                            var localItem = CurrentOrder.OrderItems.FirstOrDefault(oi =>
                                oi.ProductId == pid &&
                                oi.OriginTableId == originTableId &&
                                oi.Status == ItemStatus.Pending &&
                                oi.SendState == default);

                            if (localItem != null)
                            {
                                var existing = await _context.OrderItems.FirstOrDefaultAsync(oi =>
                                    oi.OrderId == CurrentOrder.Id &&
                                    oi.ProductId == pid &&
                                    oi.OriginTableId == originTableId &&
                                    oi.Status == ItemStatus.Pending &&
                                    oi.SendState == default);

                                if (existing != null)
                                {
                                    existing.Quantity++;
                                    await _context.SaveChangesAsync();
                                }
                            }
                            else
                            {
                                var loaded = (await LoadProductsSafe(new List<int> { pid })).FirstOrDefault();
                                if (loaded == null)
                                    continue;

                                var newItem = new OrderItem
                                {
                                    OrderId = CurrentOrder.Id,
                                    OriginTableId = originTableId,
                                    ProductId = pid,
                                    Quantity = 1,
                                    UnitPrice = loaded.Price,
                                    Status = ItemStatus.Pending
                                };
                                CurrentOrder.OrderItems.Add(newItem);
                                _context.OrderItems.Add(newItem);
                                await _context.SaveChangesAsync();
                            }
                        }

                        await RecalculateTotals(true);
                        UpdateSendCounts();
                        return;
                    }

                    try
                    {
                        // The promotion id is recovered from the negative product id, so it equals
                        // the base plus the id's magnitude; for example, id -7 gives
                        // PromotionProductIdBase + 7.
                        var promoIdCandidate = PromotionProductIdBase - product.Id;
                        // A candidate that is zero or negative skips the database lookup and
                        // continues to the regular product path.
                        if (promoIdCandidate > 0)
                        {
                            // The promotion is only read here, so it is loaded without change
                            // tracking.
                            var promo = await _context.Promotions
                                .AsNoTracking()
                                .FirstOrDefaultAsync(p => p.Id == promoIdCandidate);

                            // A promotion that is missing or has no applicable products falls
                            // through to the regular product path.
                            if (promo != null && !string.IsNullOrWhiteSpace(promo.ApplicableProductIds))
                            {
                                // Splits on commas, semicolons, pipes and spaces, and drops tokens
                                // that are not positive integers; "3, 5;x|0" yields [3, 5].
                                // Duplicates are kept, so a product listed twice is first created
                                // and then incremented to quantity 2.
                                var productIds = promo.ApplicableProductIds
                                    .Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(s => int.TryParse(s.Trim(), out var parsed) ? parsed : 0)
                                    .Where(n => n > 0)
                                    .ToList();

                                foreach (var pid in productIds)
                                {
                                    var originTableId = CurrentTable?.Id ?? CurrentOrder.TableId;

                                    var localItem = CurrentOrder.OrderItems.FirstOrDefault(oi =>
                                        oi.ProductId == pid &&
                                        oi.OriginTableId == originTableId &&
                                        oi.Status == ItemStatus.Pending &&
                                        oi.SendState == default);

                                    if (localItem != null)
                                    {
                                        var existing = await _context.OrderItems.FirstOrDefaultAsync(oi =>
                                            oi.OrderId == CurrentOrder.Id &&
                                            oi.ProductId == pid &&
                                            oi.OriginTableId == originTableId &&
                                            oi.Status == ItemStatus.Pending &&
                                            oi.SendState == default);

                                        if (existing != null)
                                        {
                                            existing.Quantity++;
                                            await _context.SaveChangesAsync();
                                        }
                                    }
                                    else
                                    {
                                        var loaded = (await LoadProductsSafe(new List<int> { pid })).FirstOrDefault();
                                        if (loaded == null)
                                            continue;

                                        var newItem = new OrderItem
                                        {
                                            OrderId = CurrentOrder.Id,
                                            OriginTableId = CurrentTable?.Id ?? CurrentOrder.TableId,
                                            ProductId = pid,
                                            Quantity = 1,
                                            UnitPrice = loaded.Price,
                                            Status = ItemStatus.Pending
                                        };
                                        CurrentOrder.OrderItems.Add(newItem);
                                        _context.OrderItems.Add(newItem);
                                        await _context.SaveChangesAsync();
                                    }
                                }

                                await RecalculateTotals(true);
                                UpdateSendCounts();
                                return;
                            }
                        }
                    }
                    catch
                    {
                        // Rethrows unchanged so that the outer handler reports the error.
                        throw;
                    }
                }

                // From here on the product is handled as a regular item, either because its id is
                // not negative or because no promotion lookup matched.
                var compatibleExtras = await ResolveCompatibleExtrasForProduct(product.Id);
                if (compatibleExtras.Count > 0)
                {
                    var (confirmed, selections, notes) = await ShowProductConfigurationDialog(product, compatibleExtras, null, null);
                    // Cancelling the dialog adds nothing and leaves the send counts untouched.
                    if (!confirmed)
                        return;

                    // ToDictionary throws on duplicate extra ids; that exception is reported by
                    // the outer catch.
                    var extrasById = compatibleExtras.ToDictionary(e => e.Id, e => e);
                    await AddOrMergeConfiguredItem(product, selections, notes, extrasById);
                    UpdateSendCounts();
                    return;
                }

                // Without compatible extras, the product is merged with no selections, an empty
                // note and an empty extras lookup.
                await AddOrMergeConfiguredItem(product, Array.Empty<(int, int)>(), string.Empty, new Dictionary<int, Extra>());
                UpdateSendCounts();
            }
            catch (Exception ex)
            {
                // The inner exception's message, when present, is appended on a new line because
                // wrapped exceptions often carry the more useful detail.
                var inner = ex.InnerException != null ? "\nInner: " + ex.InnerException.Message : "";
                // Every failure ends here as a message box, so the caller never sees an exception.
                // Items saved before the failure stay in the order.
                MessageBox.Show("Error agregando producto: " + ex.Message + inner);
            }
        }
    }
}
