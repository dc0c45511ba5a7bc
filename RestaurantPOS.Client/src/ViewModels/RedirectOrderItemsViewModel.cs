/*
 * Lets a user move chosen items of one kitchen order group to another preparation area and
 * announce them there again. The constructor copies the group's order id, table id and items into
 * selectable rows, and fills a case-insensitively de-duplicated list of destination areas. Confirm
 * checks the selection, then in one database scope sets each chosen item's redirect area and
 * status and saves. After that, for each item it sends a remove followed by an add to the KDS
 * notifier, and finally prints the items on the destination printer if one is configured.
 * CloseAction reports false on cancel and true once the items were saved.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class RedirectOrderItemsViewModel : ObservableObject
    {
        /// <summary>
        /// A factory is held instead of a context, so each Confirm creates and disposes its own
        /// scope with a fresh DbContext and printer service.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IKdsNotifier _notifier;
        /// <summary>
        /// Only the ids are kept from the group; Confirm reloads the order from the database rather
        /// than reusing the group's object.
        /// </summary>
        private readonly int _orderId;
        private readonly int? _tableId;

        /// <summary>
        /// Set by the hosting view. It is invoked with false on Cancel and with true after a
        /// redirect, including when printing is skipped; it is not invoked on a validation message
        /// or an exception.
        /// </summary>
        public Action<bool?>? CloseAction { get; set; }

        public ObservableCollection<RedirectOrderItemSelection> Items { get; } = new();
        public ObservableCollection<string> DestinationAreas { get; } = new();

        [ObservableProperty] private string _sourceAreaName = string.Empty;
        [ObservableProperty] private string _orderLabel = string.Empty;
        [ObservableProperty] private string? _selectedDestinationArea;

        public RedirectOrderItemsViewModel(
            IServiceScopeFactory scopeFactory,
            IKdsNotifier notifier,
            KitchenOrderGroup group,
            IEnumerable<string> destinationAreas)
        {
            _scopeFactory = scopeFactory;
            _notifier = notifier;
            _orderId = group.Order.Id;
            _tableId = group.Order.TableId;

            SourceAreaName = group.AreaName;
            OrderLabel = group.TableName;

            // Distinct keeps the first spelling it meets, so "Barra" and "barra" give a single
            // entry.
            foreach (var area in destinationAreas.Distinct(StringComparer.OrdinalIgnoreCase))
                DestinationAreas.Add(area);

            // Preselects the first area; when the list is empty this is null, which Confirm
            // rejects.
            SelectedDestinationArea = DestinationAreas.FirstOrDefault();

            foreach (var item in group.Items)
            {
                // Extras whose name is null or blank are left out of ExtrasText; for example
                // extras named "Queso" and null give "Queso".
                Items.Add(new RedirectOrderItemSelection
                {
                    OrderItemId = item.Id,
                    Quantity = item.Quantity,
                    ProductName = item.Product?.Name ?? string.Empty,
                    Notes = item.Notes,
                    ExtrasText = item.Extras != null && item.Extras.Any()
                        ? string.Join(", ", item.Extras.Select(x => x.Extra?.Name).Where(x => !string.IsNullOrWhiteSpace(x)))
                        : string.Empty
                });
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            CloseAction?.Invoke(false);
        }

        [RelayCommand]
        private async Task Confirm()
        {
            // Rows start selected, so confirming without changes redirects every item of the
            // group.
            var selectedItems = Items.Where(i => i.IsSelected).ToList();

            if (string.IsNullOrWhiteSpace(SelectedDestinationArea))
            {
                MessageBox.Show("Selecciona el área destino.");
                return;
            }

            if (!selectedItems.Any())
            {
                MessageBox.Show("Selecciona al menos un producto para redirigir.");
                return;
            }

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
                var printer = scope.ServiceProvider.GetRequiredService<IPrinterService>();

                // Table is included because ResolveTableTitle and ResolvePrintTitleAsync read its
                // name.
                var order = await db.Orders
                    .Include(o => o.Table)
                    .FirstOrDefaultAsync(o => o.Id == _orderId);

                if (order == null)
                {
                    MessageBox.Show("No se encontró la orden.");
                    return;
                }

                var ids = selectedItems.Select(i => i.OrderItemId).ToList();
                // Order items are loaded with their product and extras and then filtered in memory
                // to this order and the selected ids; a selected id with no matching row is
                // skipped without a message.
                var dbItems = await db.OrderItems
                    .Include(i => i.Product)
                    .Include(i => i.Extras).ThenInclude(e => e.Extra)
                    .ToListAsync();

                dbItems = dbItems.Where(i => i.OrderId == _orderId && ids.Contains(i.Id)).ToList();

                foreach (var item in dbItems)
                {
                    item.RedirectAreaName = SelectedDestinationArea;
                    // Setting Pending makes the item count as new work in the destination area.
                    item.Status = ItemStatus.Pending;
                }

                // Saving comes before notifying, so the KDS messages describe stored state; if
                // saving throws, nothing is notified or printed.
                await db.SaveChangesAsync();

                foreach (var item in dbItems)
                {
                    // Removing then adding makes displays drop the item from its old area and show
                    // it in the new one, as Pending with zero priority seconds.
                    await _notifier.NotifyOrderRemoved(item.Id);
                    await _notifier.NotifyOrderAdded(new OrderItemDto
                    {
                        OrderItemId = item.Id,
                        OrderId = order.Id,
                        TableName = ResolveTableTitle(order),
                        ProductName = item.Product?.Name ?? string.Empty,
                        Quantity = item.Quantity,
                        Observations = item.Notes,
                        CreatedAt = item.CreatedAt,
                        State = OrderState.Pending,
                        Area = ResolveDeviceRole(SelectedDestinationArea!, item.Product),
                        PrioritySeconds = 0,
                        CustomAreaName = ResolveCustomAreaName(SelectedDestinationArea!),
                        Extras = item.Extras.Select(ex => new KdsExtraDto
                        {
                            Name = ex.Extra?.Name ?? string.Empty,
                            Quantity = ex.Quantity,
                            UnitPrice = ex.UnitPrice
                        }).ToList()
                    });
                }

                var destinationConfig = await ResolveDestinationPrinterAsync(db, SelectedDestinationArea!);

                // A missing config or blank printer name still closes with true, because the items
                // were already saved and notified.
                if (destinationConfig == null || string.IsNullOrWhiteSpace(destinationConfig.PrinterName))
                {
                    MessageBox.Show($"Los productos fueron redirigidos, pero el área destino no tiene impresora configurada.");
                    CloseAction?.Invoke(true);
                    return;
                }

                var printTitle = await ResolvePrintTitleAsync(db, order, SelectedDestinationArea!);

                await printer.PrintAsync(
                    order,
                    dbItems,
                    destinationConfig.PrinterName,
                    printTitle,
                    false,
                    destinationConfig.PaperWidth,
                    destinationConfig.CutMode);

                CloseAction?.Invoke(true);
            }
            catch (Exception ex)
            {
                // Any failure, including one after saving, is only shown; the dialog stays open
                // and saved changes stay in place.
                MessageBox.Show("Error al redirigir productos: " + ex.Message);
            }
        }

        /// <summary>
        /// The two built-in areas, matched case-insensitively, return null so they are told apart
        /// by DeviceRole alone; any other name is sent as a custom area.
        /// </summary>
        private static string? ResolveCustomAreaName(string destinationArea)
        {
            if (string.Equals(destinationArea, "Cocina", StringComparison.OrdinalIgnoreCase)) return null;
            if (string.Equals(destinationArea, "Barra", StringComparison.OrdinalIgnoreCase)) return null;
            return destinationArea;
        }

        /// <summary>
        /// Built-in names map straight to a role; for a custom area the role comes from the product
        /// through KitchenAreaHelper, with Kitchen when the product was not loaded.
        /// </summary>
        private static DeviceRole ResolveDeviceRole(string destinationArea, Product? product)
        {
            if (string.Equals(destinationArea, "Barra", StringComparison.OrdinalIgnoreCase))
                return DeviceRole.Bar;

            if (string.Equals(destinationArea, "Cocina", StringComparison.OrdinalIgnoreCase))
                return DeviceRole.Kitchen;

            if (product == null) return DeviceRole.Kitchen;
            return KitchenAreaHelper.GetDeviceRole(product);
        }

        /// <summary>
        /// External orders use the location display, the table named "TAKEAWAY_INTERNAL" gets a
        /// fixed counter label, and other orders use the table name, or "Mesa" when there is no
        /// table.
        /// </summary>
        private static string ResolveTableTitle(Order order)
        {
            if (order.ServiceMode == OrderServiceMode.External)
                return OrderLocationDisplay.Get(order, null);

            if (string.Equals(order.Table?.Name, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase))
                return "EN MOSTRADOR";

            return order.Table?.Name ?? "Mesa";
        }

        /// <summary>
        /// Titles start with the uppercased area. For the internal takeaway table an ordinal is
        /// added: the count of orders on that table with an id up to this one, so with orders 4, 9
        /// and 12 on it, order 9 gives "Orden #2"; Math.Max keeps the number at least 1 if the
        /// count is zero.
        /// </summary>
        private async Task<string> ResolvePrintTitleAsync(RestaurantDbContext db, Order order, string destinationArea)
        {
            if (order.ServiceMode == OrderServiceMode.External)
                return $"{destinationArea.ToUpperInvariant()} — {OrderLocationDisplay.Get(order, null)}";

            if (!string.Equals(order.Table?.Name, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase))
                return destinationArea.ToUpperInvariant();

            var count = await db.Orders.AsNoTracking()
                .Where(o => o.TableId == _tableId && o.Id <= order.Id)
                .CountAsync();

            return $"{destinationArea.ToUpperInvariant()} — Orden #{Math.Max(1, count)}";
        }

        /// <summary>
        /// The two built-in areas take the first printer config of their zone; any other name needs
        /// an active preparation area with that name. A paper width of zero or less falls back to
        /// 58, and null is returned when no row is found.
        /// </summary>
        private static async Task<RedirectPrinterTarget?> ResolveDestinationPrinterAsync(RestaurantDbContext db, string destinationArea)
        {
            if (string.Equals(destinationArea, "Cocina", StringComparison.OrdinalIgnoreCase))
            {
                var module = await db.PrinterConfigs.AsNoTracking().FirstOrDefaultAsync(c => c.Zone == PrintZone.Cocina);
                return module == null ? null : new RedirectPrinterTarget(
                    module.PrinterName,
                    module.PaperWidth > 0 ? module.PaperWidth : 58,
                    module.CutMode);
            }

            if (string.Equals(destinationArea, "Barra", StringComparison.OrdinalIgnoreCase))
            {
                var bar = await db.PrinterConfigs.AsNoTracking().FirstOrDefaultAsync(c => c.Zone == PrintZone.Barra);
                return bar == null ? null : new RedirectPrinterTarget(
                    bar.PrinterName,
                    bar.PaperWidth > 0 ? bar.PaperWidth : 58,
                    bar.CutMode);
            }

            var area = await db.PreparationAreas.AsNoTracking()
                .FirstOrDefaultAsync(a => a.IsActive && a.Name == destinationArea);

            return area == null ? null : new RedirectPrinterTarget(
                area.PrinterName,
                area.PaperWidth > 0 ? area.PaperWidth : 58,
                area.CutMode);
        }
    }

    public partial class RedirectOrderItemSelection : ObservableObject
    {
        public int OrderItemId { get; set; }
        public int Quantity { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string? Notes { get; set; }
        public string ExtrasText { get; set; } = string.Empty;
        /// <summary>
        /// Starts true, so every item is preselected for redirecting.
        /// </summary>
        [ObservableProperty] private bool _isSelected = true;
    }

    public sealed record RedirectPrinterTarget(
        string? PrinterName,
        int PaperWidth,
        PrintCutMode CutMode);
}
