/*
 * Partial view-model logic for a point-of-sale order screen. It cancels order items, pays split
 * bills by person or by amount, sends pending items to kitchen or bar, and navigates back. It also
 * recomputes UI state derived from the order: pending send counts, the send permission and the pay
 * button caption. Every method works on the shared CurrentOrder, CurrentTable and _context and on
 * the IsTakeaway, IsExternalOrder and IsBarAccount flags. After a change to the order or its
 * payments, the methods refresh that derived state with UpdateSendCounts or UpdatePayButtonText.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Features.Kds;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Realtime;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class SalesOrderViewModel
    {
        /// <summary>
        /// Cancels one order item through the item service, saves the new totals and pushes the
        /// removal to KDS clients. If the item had already gone to preparation, it prints a
        /// cancellation ticket in the background. Any exception not caught further in is shown in a
        /// message box.
        /// </summary>
        [RelayCommand]
        private async Task DeleteOrderItem(OrderItem? item)
        {
            try
            {
                // A null item or no open order makes the command do nothing.
                if (item is null || CurrentOrder is null)
                    return;

                // The service decides whether the cancellation is allowed. A failed result or a
                // missing item ends the command before totals or notifications are touched.
                var cancellation = await _salesOrderItemService.CancelOrderItemAsync(item.Id);
                if (!cancellation.Success || cancellation.Item is null)
                    return;

                var dbItem = cancellation.Item;

                // Totals are recalculated and saved before broadcasting, so the OrderTotalsUpdated
                // event below carries the post-cancellation Subtotal, Tax and Total.
                await RecalculateTotals(saveToDb: true);

                try
                {
                    // Exceptions from this block are caught and discarded, so a notification
                    // problem does not stop the send counts or the cancellation ticket that
                    // follow.
                    await _kdsNotifier.NotifyOrderRemoved(item.Id);

                    // A missing order yields 0, which the check below uses to skip both hub
                    // broadcasts.
                    var orderId = CurrentOrder?.Id ?? 0;

                    if (orderId > 0)
                    {
                        // The static hub context may be null, and then no realtime event is sent.
                        var hub = RestaurantPOS.Client.KDS.KdsServerHost.PosHubContext;

                        if (hub is not null)
                        {
                            await hub.Clients.All.SendAsync(
                                "OrderItemRemoved",
                                new KdsOrderItemRemovedEventDto
                                {
                                    OrderId = orderId,
                                    OrderItemId = item.Id
                                });

                            // Sends the order totals as they stand after the RecalculateTotals
                            // call above. A null order maps each amount to 0.
                            await hub.Clients.All.SendAsync(
                                "OrderTotalsUpdated",
                                new KdsOrderTotalsEventDto
                                {
                                    OrderId = orderId,
                                    Subtotal = CurrentOrder?.Subtotal ?? 0m,
                                    Tax = CurrentOrder?.Tax ?? 0m,
                                    Total = CurrentOrder?.Total ?? 0m
                                });
                        }
                    }
                }
                catch
                {
                }

                // Refreshes the pending counts so the removed item no longer shows as waiting to
                // be sent.
                UpdateSendCounts();

                var orderToPrint = await BuildPreparationPrintOrderAsync(CurrentOrder);

                // A cancellation ticket is printed only when all three hold: the item was already
                // sent to preparation, it is now CancelPending, and a printable order could be
                // built.
                if (cancellation.WasSentToPreparation
                    && dbItem.SendState == SendState.CancelPending
                    && orderToPrint is not null)
                {
                    // Printing runs on a thread-pool thread so the UI does not wait on the
                    // printer. Any exception inside is caught and discarded.
                    await Task.Run(async () =>
                    {
                        try
                        {
                            var customName = dbItem.Product?.CustomAreaName;

                            // An item with a custom area name prints only to that area's printer.
                            // If the area or its printer name is not found, nothing is printed and
                            // there is no fallback to the kitchen or bar zone.
                            if (!string.IsNullOrWhiteSpace(customName))
                            {
                                var customArea = await _context.PreparationAreas
                                    .AsNoTracking()
                                    .FirstOrDefaultAsync(a => a.Name == customName);

                                if (customArea is not null && !string.IsNullOrWhiteSpace(customArea.PrinterName))
                                {
                                    await _printerService.PrintAsync(
                                        orderToPrint,
                                        new List<OrderItem> { dbItem },
                                        customArea.PrinterName,
                                        customName.ToUpperInvariant(),
                                        isCancellation: true,
                                        paperWidth: customArea.PaperWidth,
                                        cutMode: customArea.CutMode);

                                    return;
                                }
                            }
                            else
                            {
                                // Items without a custom area are routed by product KitchenArea.
                                // Bar maps to the Barra zone and any other value maps to Cocina.
                                var zone = dbItem.Product!.KitchenArea == KitchenArea.Bar
                                    ? PrintZone.Barra
                                    : PrintZone.Cocina;

                                // The uppercase zone name is passed to the printer as the ticket's
                                // area heading, the same role customName.ToUpperInvariant() plays
                                // in the custom-area branch.
                                var zoneName = zone == PrintZone.Barra
                                    ? "BARRA"
                                    : "COCINA";

                                // The first printer config for the zone is used. Without a config
                                // or printer name, the cancellation is not printed.
                                var zoneConfig = await _context.PrinterConfigs
                                    .AsNoTracking()
                                    .FirstOrDefaultAsync(c => c.Zone == zone);

                                if (zoneConfig is not null && !string.IsNullOrWhiteSpace(zoneConfig.PrinterName))
                                {
                                    await _printerService.PrintAsync(
                                        orderToPrint,
                                        new List<OrderItem> { dbItem },
                                        zoneConfig.PrinterName,
                                        zoneName,
                                        isCancellation: true,
                                        paperWidth: zoneConfig.PaperWidth,
                                        cutMode: zoneConfig.CutMode);
                                }
                            }
                        }
                        catch
                        {
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error eliminando producto: " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards an added item to the KDS notification service with the current order context.
        /// BuildCounterOrderLabelAsync is passed as a delegate for the service to call.
        /// </summary>
        private async Task NotifyKds(int orderItemId)
        {
            await _salesKdsNotificationService.NotifyOrderItemAddedAsync(
                orderItemId,
                IsTakeaway,
                IsExternalOrder,
                DisplayTableName,
                BuildCounterOrderLabelAsync);
        }


        /// <summary>
        /// Gatekeeps every payment path. It returns true when the setting does not require an open
        /// shift, or when the current terminal has one. Otherwise it warns and returns false.
        /// </summary>
        private async Task<bool> ValidateOpenShiftForSaleAsync()
        {
            // Settings are read fresh on each call, so a change to RequireOpenShiftForSales
            // applies to the next payment attempt.
            var paymentSettings = new RestaurantPOS.Client.Helpers.PaymentSettingsService().GetSettings();
            if (!paymentSettings.RequireOpenShiftForSales)
                return true;

            try
            {
                // If resolving the terminal or querying the shift throws, the exception is
                // discarded and the code falls through to the warning. The sale is then blocked,
                // not allowed.
                var terminal = _terminalContext.GetCurrentTerminal(_context);
                if (await _openShiftQueryService.HasOpenShiftAsync(terminal))
                    return true;
            }
            catch
            {
            }

            System.Windows.MessageBox.Show(
                "No se puede cobrar porque esta caja no tiene un turno abierto. Abre un turno en Caja para continuar.",
                "Turno de caja requerido",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return false;
        }


        /// <summary>
        /// Opens the cash drawer for a cash payment. The warning appears only when the drawer was
        /// required and failed to open, because the sale is already recorded at that point.
        /// </summary>
        private async Task OpenCashDrawerForPaymentAsync(decimal cashAmount)
        {
            var result = await _salesCashDrawerService.OpenForCashPaymentAsync(cashAmount);
            if (result.Required && !result.Succeeded)
            {
                MessageBox.Show("La venta se registró, pero no se pudo abrir el cajón: " + result.Message,
                    "Cajón de dinero", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Schedules work on the UI dispatcher at Background priority and returns at once without
        /// awaiting it. Exceptions from the work are discarded.
        /// </summary>
        private void QueuePostPaymentWork(Func<Task> work)
        {
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try { await work(); } catch { }
            }, DispatcherPriority.Background);
        }
        /// <summary>
        /// Builds the split-bill view model from the current order, its promotion discount and the
        /// amount already paid. It wires the callbacks that pay a person, pay an amount and mark
        /// the bill printed.
        /// </summary>
        [RelayCommand]
        private async Task OpenSplitBill()
        {
            if (CurrentOrder is null)
                return;

            // Awaited before the split-bill view model is constructed, which receives
            // _cajaPrinterName and _cajaPaperWidth.
            await LoadPrinterConfigAsync();
            var promotions = await CalculatePromotions(CurrentOrder);
            // The promotion discount is stored on the order itself as well as passed to the split
            // view model below.
            CurrentOrder.PromotionDiscountAmount = promotions.TotalDiscount;

            // The nullable cast makes SumAsync return null over no rows, which becomes 0. For
            // example, payments of 100 and 50 give paidAmount 150, and an order with no payments
            // gives 0.
            var paidAmount = await _context.Payments
                .AsNoTracking()
                .Where(payment => payment.OrderId == CurrentOrder.Id)
                .SumAsync(payment => (decimal?)payment.Amount) ?? 0m;

            var splitVm = new SplitBillViewModel(
                CurrentOrder,
                ProductNameLookup,
                _cajaPrinterName,
                _cajaPaperWidth,
                promotions.TotalDiscount,
                promotions.PromotedProductIds,
                paidAmount);
            // Closing the split view clears SplitBillViewModel, which removes it from the screen.
            splitVm.CloseAction = () => SplitBillViewModel = null;
            splitVm.PayPersonAsync = PaySplitBillPersonAsync;
            splitVm.PayAmountAsync = PaySplitBillAmountAsync;
            // After the split bill is printed, the table and any tables linked to the order are
            // marked BillOpen and saved. The pay button then switches to COBRO FINAL or LIBERAR
            // MESA. Without a table, the callback does nothing.
            splitVm.PrintedAsync = async () =>
            {
                if (CurrentTable is null) return;
                CurrentTable.Status = TableStatus.BillOpen;
                if (CurrentOrder != null) {
                    await _openAccountService.SetLinkedTableStatusAsync(CurrentOrder.Id, TableStatus.BillOpen);
                }
                try { await _context.SaveChangesAsync(); } catch { }
                UpdatePayButtonText();
            };

            // The view model is published only when ShowSplitBill is true. Otherwise the built
            // instance is dropped.
            if (ShowSplitBill)
                SplitBillViewModel = splitVm;
        }

        /// <summary>
        /// Registers one partial payment of a fixed amount against the order. It returns true on
        /// success, and navigates back when that payment settles the order.
        /// </summary>
        private async Task<bool> PaySplitBillAmountAsync(decimal amount)
        {
            // A payment needs an order, a table or bar account, and a positive amount. For
            // example, 0 or -5 returns false before any dialog appears.
            if (CurrentOrder is null || (CurrentTable is null && !IsBarAccount) || amount <= 0)
                return false;

            if (!await ValidateOpenShiftForSaleAsync())
                return false;

            try
            {
                var paymentSettings = new RestaurantPOS.Client.Helpers.PaymentSettingsService().GetSettings();
                var dialog = new PaymentDialog(amount, paymentSettings.RequireReferenceFolio)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                if (dialog.ShowDialog() != true)
                    return false;

                // For cash, the entered cash must cover this payment. For example, an amount of
                // 300 with cash of 250 is rejected.
                if (dialog.Method == "Efectivo" && dialog.CashAmount < amount)
                {
                    System.Windows.MessageBox.Show("El monto en efectivo no puede ser menor al importe de este pago.");
                    return false;
                }

                // If the terminal cannot be resolved from the database, a Terminal with Id 0 is
                // built from local settings, so the folio and payment can still go ahead.
                Terminal actualTerminal;
                try
                {
                    actualTerminal = _terminalContext.GetCurrentTerminal(_context);
                }
                catch
                {
                    var terminalSettings = _terminalContext.GetSettings();
                    actualTerminal = new Terminal
                    {
                        Id = 0,
                        Code = terminalSettings.Code,
                        Name = terminalSettings.Name,
                        Mode = terminalSettings.Mode
                    };
                }
                // The sale folio is taken from the terminal code before the checkout service is
                // called.
                var (folioNumber, folioText) = _terminalStateService.NextSaleFolio(actualTerminal.Code);
                // An empty method from the dialog defaults to Efectivo.
                var method = string.IsNullOrWhiteSpace(dialog.Method) ? "Efectivo" : dialog.Method!;
                // For cash, the received amount passed on is CashReceivedAmount. For other
                // methods, it is CashAmount.
                var result = await _salesCheckoutService.RegisterSplitAmountPaymentAsync(new SalesSplitAmountPaymentRequest(
                    CurrentOrder,
                    CurrentTable,
                    actualTerminal,
                    _mainViewModel.CurrentUser?.Id,
                    amount,
                    method,
                    dialog.CashAmount,
                    method == "Efectivo" ? dialog.CashReceivedAmount : dialog.CashAmount,
                    dialog.CardAmount,
                    dialog.TransferAmount,
                    dialog.ReferenceFolio,
                    true,
                    folioNumber,
                    folioText,
                    _cajaPrinterName,
                    _cajaPaperWidth,
                    _cajaCutMode,
                    DateTime.Now));

                // A rejected payment shows the service message and returns false. Table status and
                // button text stay unchanged.
                if (!result.Success)
                {
                    System.Windows.MessageBox.Show(result.Message, "Dividir cuenta", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                // Table status changes are broadcast to realtime listeners. A failure here does
                // not undo the recorded payment.
                try
                {
                    if (CurrentTable is not null)
                        KdsServerHost.RaiseTableStatusChanged(CurrentTable.Id, CurrentTable.Status);
                }
                catch
                {
                }

                UpdatePayButtonText();

                System.Windows.MessageBox.Show(result.Message, "Dividir cuenta", MessageBoxButton.OK, MessageBoxImage.Information);
                // Only a payment that settles the whole order leaves the screen. Partial payments
                // keep it open for the next one.
                if (result.IsSettled)
                    GoBack();
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error al registrar el pago: " + ex.Message, "Dividir cuenta", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Charges one split-bill person for their selected items, applying their discount. It
        /// returns true on success, and navigates back once no items remain unpaid.
        /// </summary>
        private async Task<bool> PaySplitBillPersonAsync(SplitBillPerson person)
        {
            if (CurrentOrder is null || (CurrentTable is null && !IsBarAccount) || person is null || person.Items.Count == 0)
                return false;

            if (!await ValidateOpenShiftForSaleAsync())
                return false;

            // The person's total is refreshed before it is read, so the dialog and the checkout
            // request use the current discount.
            person.UpdateTotal();
            var selectedItems = person.Items.ToList();
            // The subtotal is the plain sum of item prices, while selectedTotal is the person's
            // discounted Total. For example, items 80 and 40 with a 20 discount give a subtotal of
            // 120 and a total of 100.
            var selectedSubtotal = selectedItems.Sum(i => i.Price);
            var selectedTotal = person.Total;
            if (selectedTotal <= 0)
                return false;

            try
            {
                var paymentSettings = new RestaurantPOS.Client.Helpers.PaymentSettingsService().GetSettings();
                var dialog = new PaymentDialog(selectedTotal, paymentSettings.RequireReferenceFolio)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                if (dialog.ShowDialog() != true)
                    return false;

                // For cash, the entered amount must cover the person's discounted total, not the
                // subtotal.
                if (dialog.Method == "Efectivo" && dialog.CashAmount < selectedTotal)
                {
                    System.Windows.MessageBox.Show("El monto en efectivo no puede ser menor al total de la cuenta.");
                    return false;
                }

                var method = string.IsNullOrWhiteSpace(dialog.Method) ? "Efectivo" : dialog.Method!;
                var cashReceived = method == "Efectivo" ? dialog.CashReceivedAmount : dialog.CashAmount;

                // The same fallback as the amount payment: a settings-based Terminal with Id 0
                // when the database lookup throws.
                Terminal terminal;
                try
                {
                    terminal = _terminalContext.GetCurrentTerminal(_context);
                }
                catch
                {
                    var settings = _terminalContext.GetSettings();
                    terminal = new Terminal
                    {
                        Id = 0,
                        Code = settings.Code,
                        Name = settings.Name,
                        Mode = settings.Mode
                    };
                }

                var (folioNumber, folioText) = _terminalStateService.NextSaleFolio(terminal.Code);
                var paidAt = DateTime.Now;

                // Stock is validated against the whole current order, not only the person's
                // selected items. Any error message blocks the charge.
                var stockSplitError = await _paidOrderInventoryService.ValidateStockAsync(CurrentOrder);
                if (stockSplitError is not null)
                {
                    System.Windows.MessageBox.Show(stockSplitError, "Existencias insuficientes", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // The checkout service receives the selected items, the discount details and the
                // takeaway and external flags.
                var result = await _salesCheckoutService.FinalizeSplitBillPaymentAsync(new SalesSplitBillCheckoutRequest(
                    CurrentOrder,
                    CurrentTable,
                    person,
                    selectedItems,
                    terminal,
                    _mainViewModel.CurrentUser?.Id,
                    selectedTotal,
                    selectedSubtotal,
                    person.DiscountType,
                    person.DiscountValue,
                    person.DiscountAmount,
                    method,
                    dialog.CashAmount,
                    cashReceived,
                    dialog.CardAmount,
                    dialog.TransferAmount,
                    dialog.ReferenceFolio,
                    true,
                    folioNumber,
                    folioText,
                    "Ticket " + person.Name,
                    _cajaPrinterName,
                    _cajaPaperWidth,
                    _cajaCutMode,
                    paidAt,
                    IsTakeaway,
                    IsExternalOrder));
                if (!result.Success)
                {
                    System.Windows.MessageBox.Show(result.Message, "No se pudo completar el cobro", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                try
                {
                    if (CurrentTable is not null)
                        KdsServerHost.RaiseTableStatusChanged(CurrentTable.Id, CurrentTable.Status);
                }
                catch
                {
                }

                UpdatePayButtonText();

                // Both branches show the service message. Only the branch with no remaining items
                // also leaves the screen.
                if (result.HasRemainingItems)
                {
                    System.Windows.MessageBox.Show(result.Message, "Dividir cuenta", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(result.Message, "Dividir cuenta", MessageBoxButton.OK, MessageBoxImage.Information);
                    GoBack();
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error al cobrar cuenta dividida: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Hands the current order to the dispatch service for kitchen items, then saves the
        /// context, recalculates and saves totals, and refreshes the pending counts.
        /// </summary>
        [RelayCommand]
        private async Task SendToKitchen()
        {
            try
            {
                // The dispatch context carries the database context, printer and settings
                // services, plus delegates back into this view model for KDS notification, counter
                // references, takeaway numbering and print order building.
                var appContext = new SalesPreparationDispatchContext(
                    _context,
                    _printerService,
                    _operationSettingsService,
                    id => NotifyKds(id),
                    () => EnsureCounterCustomerReferenceAsync(),
                    order => ComputeTakeawayOrderNumberAsync(order),
                    id => GetCounterCustomerReferenceAsync(id),
                    BuildPreparationPrintOrder);

                await SalesPreparationDispatchService.SendToKitchenAsync(CurrentOrder!, IsTakeaway, appContext);
                // Saves whatever the dispatch service changed on the tracked order items before
                // totals are recalculated.
                await _context.SaveChangesAsync();
                await RecalculateTotals(saveToDb: true);
                UpdateSendCounts();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al enviar a Cocina: " + ex.Message);
            }
        }

        /// <summary>
        /// Same sequence as SendToKitchen, but dispatches items for the bar.
        /// </summary>
        [RelayCommand]
        private async Task SendToBar()
        {
            try
            {
                var appContext = new SalesPreparationDispatchContext(
                    _context,
                    _printerService,
                    _operationSettingsService,
                    id => NotifyKds(id),
                    () => EnsureCounterCustomerReferenceAsync(),
                    order => ComputeTakeawayOrderNumberAsync(order),
                    id => GetCounterCustomerReferenceAsync(id),
                    BuildPreparationPrintOrder);

                await SalesPreparationDispatchService.SendToBarAsync(CurrentOrder!, IsTakeaway, appContext);
                await _context.SaveChangesAsync();
                await RecalculateTotals(saveToDb: true);
                UpdateSendCounts();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al enviar a Barra: " + ex.Message);
            }
        }


        /// <summary>
        /// Reprints preparation tickets with the same dispatch context. Nothing is saved or
        /// recalculated afterward.
        /// </summary>
        [RelayCommand]
        private async Task ReprintPreparationTickets()
        {
            try
            {
                var appContext = new SalesPreparationDispatchContext(
                    _context,
                    _printerService,
                    _operationSettingsService,
                    id => NotifyKds(id),
                    () => EnsureCounterCustomerReferenceAsync(),
                    order => ComputeTakeawayOrderNumberAsync(order),
                    id => GetCounterCustomerReferenceAsync(id),
                    BuildPreparationPrintOrder);

                await SalesPreparationDispatchService.ReprintPreparationTicketsAsync(CurrentOrder, IsTakeaway, appContext);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("No se pudo reimprimir la comanda: " + ex.Message, "Comandas", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The external order check comes first, so an order that is both external and takeaway
        /// returns to Pedidos. Takeaway goes to Para Llevar and everything else to Ventas.
        /// </summary>
        [RelayCommand]
        private void GoBack()
        {
            _mainViewModel.NavigateCommand.Execute(
                IsExternalOrder ? "Pedidos" :
                IsTakeaway ? "Para Llevar" :
                "Ventas");
        }


        /// <summary>
        /// Counter history is reachable only from a takeaway order. Otherwise the command does
        /// nothing.
        /// </summary>
        [RelayCommand]
        private void OpenCounterHistory()
        {
            if (!IsTakeaway)
                return;

            _mainViewModel.NavigateCommand.Execute(
                "CounterHistory");
        }

        /// <summary>
        /// Recomputes the pending counts for kitchen, bar and custom areas, the sent flag and
        /// CanSend from the items of the current order. Cancelled items are excluded from every
        /// count.
        /// </summary>
        private void UpdateSendCounts()
        {
            if (CurrentOrder is null)
            {
                CocinaPendingCount = 0;
                BarraPendingCount = 0;
                HasCocinaPending = false;
                HasBarraPending = false;
                HasSentItems = false;
                CustomAreaPendings.Clear();
                // With no order, there is no paid status to check. Sending is therefore blocked
                // only for a counter takeaway when payment is required before the kitchen.
                CanSend = !IsTakeaway || IsExternalOrder ||
                          !_operationSettingsService.GetSettings().CounterRequirePaymentBeforeKitchen;
                return;
            }

            // Kitchen counts pending items whose product is Kitchen or missing, since a null
            // product defaults to Kitchen. Items with a custom area name are excluded.
            CocinaPendingCount = CurrentOrder.OrderItems
                .Count(i => i.Status != ItemStatus.Cancelled
                    && i.SendState == SendState.Pending
                    && (i.Product?.KitchenArea ?? KitchenArea.Kitchen) == KitchenArea.Kitchen
                    && string.IsNullOrWhiteSpace(i.Product?.CustomAreaName));

            // Bar counts only pending items whose product is explicitly Bar. An item without a
            // product is never counted here.
            BarraPendingCount = CurrentOrder.OrderItems
                .Count(i => i.Status != ItemStatus.Cancelled
                    && i.SendState == SendState.Pending
                    && i.Product?.KitchenArea == KitchenArea.Bar
                    && string.IsNullOrWhiteSpace(i.Product?.CustomAreaName));

            HasCocinaPending = CocinaPendingCount > 0;
            HasBarraPending = BarraPendingCount > 0;

            // True when at least one non-cancelled item has already reached the Sent state.
            HasSentItems = CurrentOrder.OrderItems.Any(i =>
                i.Status != ItemStatus.Cancelled &&
                i.SendState == SendState.Sent);

            var operationSettings = _operationSettingsService.GetSettings();
            // Sending is allowed unless this is a counter takeaway, the settings require payment
            // before the kitchen, and the order is not yet Paid. For example, an unpaid counter
            // takeaway with that setting on gives false.
            CanSend = !IsTakeaway || IsExternalOrder ||
                      !operationSettings.CounterRequirePaymentBeforeKitchen ||
                      CurrentOrder.Status == OrderStatus.Paid;

            // CustomAreaPendings
            var areas = CurrentOrder.OrderItems
                .Where(i =>
                    i.Status != ItemStatus.Cancelled &&
                    i.SendState == SendState.Pending &&
                    !string.IsNullOrWhiteSpace(i.Product?.CustomAreaName))
                .GroupBy(i => i.Product.CustomAreaName)
                .Select(g => new AreaPending { AreaName = g.Key, Count = g.Count() })
                .OrderBy(a => a.AreaName)
                .ToList();

            // The collection is cleared and refilled rather than replaced, so bindings to the same
            // instance see the new entries sorted by area name.
            CustomAreaPendings.Clear();
            foreach (var a in areas)
                CustomAreaPendings.Add(a);
        }

        /// <summary>
        /// Chooses the pay button caption. Takeaway and bar accounts come first, then external
        /// orders, then the table status.
        /// </summary>
        private void UpdatePayButtonText()
        {
            if (IsTakeaway || IsBarAccount)
            {
                PayButtonText = "COBRAR";
                return;
            }

            if (IsExternalOrder)
            {
                PayButtonText = "COBRAR PEDIDO";
                return;
            }

            // Without a table, the status counts as Free and the caption becomes IMPRIMIR TICKET.
            var tableStatus = CurrentTable?.Status ?? TableStatus.Free;

            // Only BillOpen consults the ticket settings: a printed final ticket gives COBRO
            // FINAL, otherwise LIBERAR MESA. Every other status prints the ticket.
            PayButtonText = tableStatus switch
            {
                TableStatus.BillOpen => ShouldPrintFinalTicket() ? "COBRO FINAL" : "LIBERAR MESA",
                _ => "IMPRIMIR TICKET"
            };
        }

        /// <summary>
        /// Reads the final-ticket flag from a JSON file. A missing file, unreadable content or a
        /// null result all give false.
        /// </summary>
        private static bool ShouldPrintFinalTicket()
        {
            try
            {
                // The relative path is resolved against the process working directory.
                var path = "ticket_settings.json";
                if (!System.IO.File.Exists(path))
                    return false;

                var json = System.IO.File.ReadAllText(path);

                // Deserialization uses the default options, so the JSON property name must be
                // exactly PrintFinalTicket. Other properties in the file are ignored.
                var settings = System.Text.Json.JsonSerializer
                    .Deserialize<TicketSettingsDto>(json);

                return settings?.PrintFinalTicket ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Holds only the one setting this view model reads from the ticket settings file.
        /// </summary>
        private sealed class TicketSettingsDto
        {
            public bool PrintFinalTicket { get; set; }
        }
    }
}
