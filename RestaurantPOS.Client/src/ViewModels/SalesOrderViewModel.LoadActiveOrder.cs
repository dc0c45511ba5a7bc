/*
 * Loads the open order for the current table or order id into the sales screen, then rebuilds the
 * menu: root categories, a promotions category, a product name lookup, extras, and the first
 * category's products. A gate makes a call that overlaps a running load return at once instead of
 * waiting. The order is found untracked first, then fetched again with FindAsync so later edits
 * act on the context's entity. Errors in the main path show a message box. Errors while building
 * the name and compatible-extras lookups are ignored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Services;
using RestaurantPOS.Infrastructure.Services;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class SalesOrderViewModel : ObservableObject
    {
        [RelayCommand]
        public async Task LoadActiveOrderAsync()
        {
            // WaitAsync(0) does not wait, so a call made while another load holds the gate just
            // returns.
            if (!await _loadGate.WaitAsync(0)) return;
            // The gate is taken before this try, so the finally releases it only after a
            // successful acquire, including on the early return below.
            try
            {
                try
                {
                    await LoadPrinterConfigAsync();
                    await PaymentSchemaService.EnsureAsync(_context);

                    CurrentTable = _tableId.HasValue
                        ? await _context.Tables.FindAsync(_tableId.Value)
                        : null;

                    // An explicit order id wins over the table lookup. Otherwise the query takes
                    // the first order on the table that is not merged into another order,
                    // cancelled or paid.
                    if (_orderId.HasValue)
                    {
                        CurrentOrder = await _context.Orders
                            .AsNoTracking()
                            .FirstOrDefaultAsync(o => o.Id == _orderId.Value);
                    }
                    else
                    {
                        CurrentOrder = await _context.Orders
                            .AsNoTracking()
                            .FirstOrDefaultAsync(o => o.TableId == _tableId &&
                                                      o.MergedIntoOrderId == null &&
                                                      o.Status != OrderStatus.Cancelled &&
                                                      o.Status != OrderStatus.Paid);
                    }

                    // The untracked result only supplies the id. FindAsync then returns the
                    // tracked instance, or the one already held by the context.
                    if (CurrentOrder != null)
                    {
                        CurrentOrder = await _context.Orders.FindAsync(CurrentOrder.Id);
                    }

                    // When no order is found, the screen navigates back. The finally still
                    // releases the gate.
                    if (CurrentOrder == null)
                    {
                        MessageBox.Show("No hay una orden activa para esta mesa.");
                        GoBack();
                        return;
                    }

                    // A UserId of 0 is treated as no waiter, and the user is loaded separately
                    // instead of through an Include.
                    if (CurrentOrder.UserId != 0)
                    {
                        var waiter = await _context.Users.FindAsync(CurrentOrder.UserId);
                        if (waiter != null)
                        {
                            CurrentOrder.User = waiter;
                        }
                    }

                    // Checks run in order: external, bar account, takeaway, account label, table.
                    // For example, a dine-in order with a blank AccountLabel shows the table's
                    // display name.
                    DisplayTableName = IsExternalOrder
                        ? "Pedido"
                        : IsBarAccount
                            ? OpenAccountService.Location(CurrentOrder)
                        : IsTakeaway
                            ? "En mostrador"
                        : string.IsNullOrWhiteSpace(CurrentOrder.AccountLabel)
                            ? TableDisplayHelper.GetDisplayName(CurrentTable)
                            : CurrentOrder.AccountLabel;
                    DisplayUserLabel = IsTakeaway || IsExternalOrder ? "Cajero" : "Mesero";
                    // Takeaway, bar and external orders show the logged-in user, and other orders
                    // show the order's waiter. A missing name shows as an empty string.
                    HeaderUserName = IsTakeaway || IsBarAccount || IsExternalOrder
                        ? _mainViewModel.CurrentUser?.FullName ?? string.Empty
                        : CurrentOrder.User?.FullName ?? string.Empty;
                    UpdatePayButtonText();

                    // Items are loaded with their products and extras and attached to the tracked
                    // order before totals are recalculated.
                    var items = await _context.OrderItems
                        .Include(oi => oi.Product)
                        .Include(oi => oi.Extras).ThenInclude(e => e.Extra)
                        .Where(oi => oi.OrderId == CurrentOrder.Id)
                        .ToListAsync();
                    CurrentOrder.OrderItems = items;
                    await RecalculateTotals(false);

                    // Menu state is cleared first so a repeated load does not duplicate categories
                    // or products.
                    Categories.Clear();
                    ExpandedSubcategories.Clear();
                    _expandedRootCategoryId = null;
                    Products.Clear();
                    CompatibleExtrasByProduct.Clear();
                    ProductsWithCompatibleExtras.Clear();
                    var cats = await _context.Categories.AsNoTracking().Where(c => c.IsActive).ToListAsync();
                    foreach (var cat in cats.Where(c => c.ParentCategoryId == null))
                    {
                        Categories.Add(cat);
                    }

                    var promotionCatalog = await _salesOrderCatalogService.LoadPromotionsListAsync();
                    UpdatePromotionMap(promotionCatalog);
                    // The Promos category is added last, and only when promotions exist and no
                    // category already has that id.
                    if (promotionCatalog.Products.Count > 0 && !Categories.Any(c => c.Id == PromotionsCategoryId))
                        Categories.Add(new Category { Id = PromotionsCategoryId, Name = "Promos", IsActive = true });
                    NotifyMenuAvailabilityChanged();

                    // If this query fails, Clear is never reached, so the previous name lookup
                    // stays in place.
                    try
                    {
                        var names = await _context.Products
                            .AsNoTracking()
                            .Where(p => p.IsActive)
                            .Select(p => new { p.Id, p.Name })
                            .ToListAsync();
                        ProductNameLookup.Clear();
                        foreach (var p in names)
                            ProductNameLookup[p.Id] = p.Name;
                    }
                    catch { }

                    await ReloadActiveExtrasAsync();

                    if (Categories.Any())
                    {
                        // Promos is selected first only when no active root category exists,
                        // because it is appended after them.
                        SelectedCategory = Categories.First();
                        if (SelectedCategory.Id == PromotionsCategoryId)
                            SetPromotionProducts(promotionCatalog.Products);
                        else
                            await LoadProductsForCategory(SelectedCategory.Id);
                    }
                    else
                    {
                        Products.Clear();
                        NotifyMenuAvailabilityChanged();
                    }

                    try
                    {
                        // Compatible extras are looked up only for the products now shown.
                        await BuildCompatibleExtrasLookup(Products.Select(p => p.Id).ToList());
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    // The message includes the stack trace.
                    MessageBox.Show($"Error cargando orden (Detalle): {ex.Message}\n{ex.StackTrace}");
                }
            }
            finally
            {
                _loadGate.Release();
            }
        }
    }
}
