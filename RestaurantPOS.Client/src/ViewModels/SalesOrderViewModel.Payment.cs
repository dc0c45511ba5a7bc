/*
 * Runs the pay command for the current sales order and splits it into a counter path (takeaway,
 * external order or bar account) and a table path. The counter path collects amounts in a payment
 * dialog and hands them, with a folio and a bundle of preparation callbacks, to the checkout
 * service, which performs the sale and reports success or offline fallback. The table path takes
 * two presses: on a table that is not occupied it prints a ticket with zero paid amounts and marks
 * the table occupied; on an occupied table it records a payment, closes the order, frees the table
 * and persists the payment. A transient network failure on a non-standalone station diverts the
 * sale to the offline outbox, while any other persistence failure restores the order, table and
 * payment and rethrows to the outer handler. After a successful persist, inventory, the sale event
 * and preparation completion run in that order, and the final ticket prints in queued work after
 * navigation back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.Features.Kds;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Realtime;
using RestaurantPOS.Client.Views;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace RestaurantPOS.Client.ViewModels;

public partial class SalesOrderViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates an async command from this method; with no current order, or when the
    /// open-shift check fails, it exits without showing anything.
    /// </summary>
    [RelayCommand]
    private async Task PayOrderAsync()
    {
        // The shift check is awaited only when an order exists, because the null test
        // short-circuits first.
        if (CurrentOrder == null || !await ValidateOpenShiftForSaleAsync())
        {
            return;
        }

        // Any exception that escapes, including the one rethrown after the rollback further down,
        // ends in the message at the bottom of this method.
        try
        {
            Terminal terminal;
            // If the terminal cannot be resolved through the database context, a Terminal with Id
            // 0 is built from local settings so its Code and Mode still feed folio generation and
            // the payment.
            try
            {
                terminal = _terminalContext.GetCurrentTerminal(_context!);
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

            // Counter-style orders finish in a single press through the checkout service and never
            // touch table status here.
            if (IsTakeaway || IsExternalOrder || IsBarAccount)
            {
                // The reference-folio requirement is read from payment settings on each press, so
                // a settings change applies to the next payment.
                bool requireReferenceFolio = new PaymentSettingsService().GetSettings().RequireReferenceFolio;

                var dialog = new PaymentDialog(TotalAmount, requireReferenceFolio)
                {
                    Owner = WpfApplication.Current.MainWindow
                };

                bool? result = dialog.ShowDialog();
                if (result != true)
                {
                    return;
                }

                // For cash the entered cash amount must cover the total; for example a total of
                // 250 with 200 cash is rejected before any folio is taken or anything is written.
                if (dialog.Method == "Efectivo" && dialog.CashAmount < TotalAmount)
                {
                    WpfMessageBox.Show("El monto en efectivo no puede ser menor al total de la cuenta.");
                    return;
                }

                // For cash the dialog's received amount is passed as received cash; for any other
                // method the cash amount is passed instead.
                decimal cash = dialog.Method == "Efectivo" ? dialog.CashReceivedAmount : dialog.CashAmount;

                // A blank method from the dialog is treated as cash.
                string method = string.IsNullOrWhiteSpace(dialog.Method)
                    ? "Efectivo"
                    : dialog.Method;

                // Only takeaway orders get an order number, which is also used for the "Orden #n"
                // label in the request.
                int? takeawayOrderNumber = IsTakeaway
                    ? await ComputeTakeawayOrderNumberAsync(CurrentOrder!)
                    : null;

                (int counterFolioNumber, string counterFolioText) = _terminalStateService.NextSaleFolio(terminal.Code);

                // The callbacks point back into this view model so the checkout service can notify
                // the KDS, resolve counter customer references and build preparation print orders.
                var preparationDispatchContext = new SalesPreparationDispatchContext(
                    _context!,
                    _printerService,
                    _operationSettingsService,
                    sectorId => NotifyKds(sectorId),
                    () => EnsureCounterCustomerReferenceAsync(),
                    order => ComputeTakeawayOrderNumberAsync(order),
                    sectorId => GetCounterCustomerReferenceAsync(sectorId),
                    (order, takeawayOrderNumber, counterReference) =>
                        BuildPreparationPrintOrder(order, takeawayOrderNumber, counterReference));

                // Cancelled items are excluded from the sale. Takeaway orders are sent to
                // preparation only when CounterAutoSendToKitchenAfterPayment is on, while external
                // and bar orders are always sent. UseOfflineFallback lets the service handle
                // connectivity loss itself and report it through WasOffline.
                SalesCheckoutResult checkoutResult = await _salesCheckoutService.FinalizePaymentAsync(new SalesPaymentCheckoutRequest(
                    CurrentOrder!,
                    CurrentTable,
                    terminal,
                    _mainViewModel.CurrentUser?.Id,
                    IsTakeaway,
                    IsExternalOrder,
                    TotalAmount,
                    method,
                    dialog.CashAmount,
                    cash,
                    dialog.CardAmount,
                    dialog.TransferAmount,
                    dialog.ReferenceFolio,
                    true,
                    (CurrentOrder.OrderItems ?? new List<OrderItem>())
                        .Where(i => i.Status != ItemStatus.Cancelled)
                        .ToList(),
                    counterFolioNumber,
                    counterFolioText,
                    takeawayOrderNumber,
                    takeawayOrderNumber.HasValue ? $"Orden #{takeawayOrderNumber.Value}" : null,
                    "Ticket",
                    _cajaPrinterName,
                    _cajaPaperWidth,
                    _cajaCutMode,
                    DateTime.Now,
                    SendPreparationAfterPayment: !IsTakeaway || _operationSettingsService.GetSettings().CounterAutoSendToKitchenAfterPayment,
                    PreparationContext: preparationDispatchContext,
                    PrintTicket: ShouldPrintFinalTicket(),
                    UseOfflineFallback: true));

                // On failure the service's message is shown as a warning and the screen stays
                // open.
                if (!checkoutResult.Success)
                {
                    WpfMessageBox.Show(checkoutResult.Message, "No se pudo completar la venta", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The caption is "Pedido cobrado" for external orders, otherwise "Modo Offline" or
                // "Venta Completada"; the warning icon follows WasOffline even for external
                // orders.
                WpfMessageBox.Show(checkoutResult.Message, IsExternalOrder ? "Pedido cobrado" : checkoutResult.WasOffline ? "Modo Offline" : "Venta Completada", MessageBoxButton.OK, checkoutResult.WasOffline ? MessageBoxImage.Warning : MessageBoxImage.Information);
                GoBack();
                return;
            }

            // The table path needs a table; without one the press does nothing.
            if (CurrentTable == null)
            {
                return;
            }

            // First press on a table not yet occupied: print the ticket with zero cash and card
            // amounts and no folio, then mark the table occupied. A print error is only reported
            // and does not stop the status change.
            if (CurrentTable.Status != TableStatus.Occupied)
            {
                var blockedItems = (CurrentOrder!.OrderItems ?? new List<OrderItem>())
                    .Where(i => i.Status != ItemStatus.Cancelled)
                    .ToList();

                try
                {
                    _ticketPrintService.Print(new TicketPrintRequest(
                        CurrentOrder!,
                        blockedItems,
                        TotalAmount,
                        0,
                        0,
                        null,
                        "Ticket",
                        _cajaPrinterName,
                        _cajaPaperWidth,
                        _cajaCutMode,
                        null,
                        DateTime.Now));
                }
                catch (Exception exPrint)
                {
                    WpfMessageBox.Show("Error al imprimir: " + exPrint.Message);
                }

                // The status is set on the tracked table and through the linked-table service
                // before saving, so both views of the table agree.
                CurrentTable.Status = TableStatus.Occupied;
                await _openAccountService.SetLinkedTableStatusAsync(CurrentOrder.Id, TableStatus.Occupied);
                await _context!.SaveChangesAsync();

                try
                {
                    // Notification errors are swallowed because the new status is already saved.
                    KdsServerHost.RaiseTableStatusChanged(CurrentTable.Id, CurrentTable.Status);
                }
                catch
                {
                }

                // The button text is refreshed because the next press on this table will collect
                // payment.
                UpdatePayButtonText();
                return;
            }

            bool requireReferenceFolioForTableClose = new PaymentSettingsService().GetSettings().RequireReferenceFolio;
            // The flag is captured here and read again inside the queued print work below.
            bool printFinalTicket = ShouldPrintFinalTicket();

            string tableMethod;
            decimal tableCash;
            decimal tableCardAmount;
            decimal tableTransferAmount;
            string tableRef;

            // Both branches show the same dialog with the same cash check; the flag itself decides
            // only whether the final ticket is printed later.
            if (printFinalTicket)
            {
                var dialog = new PaymentDialog(TotalAmount, requireReferenceFolioForTableClose)
                {
                    Owner = WpfApplication.Current.MainWindow
                };

                bool? result = dialog.ShowDialog();
                if (result != true)
                {
                    return;
                }

                if (dialog.Method == "Efectivo" && dialog.CashAmount < TotalAmount)
                {
                    WpfMessageBox.Show("El monto en efectivo no puede ser menor al total de la cuenta.");
                    return;
                }

                tableMethod = string.IsNullOrWhiteSpace(dialog.Method)
                    ? "Efectivo"
                    : dialog.Method;

                tableCash = dialog.CashAmount;
                decimal cashReceivedAmount = dialog.Method == "Efectivo" ? dialog.CashReceivedAmount : dialog.CashAmount;
                tableCardAmount = dialog.CardAmount;
                tableTransferAmount = dialog.TransferAmount;
                tableRef = dialog.ReferenceFolio;
            }
            else
            {
                var dialog = new PaymentDialog(TotalAmount, requireReferenceFolioForTableClose)
                {
                    Owner = WpfApplication.Current.MainWindow
                };

                bool? result = dialog.ShowDialog();
                if (result != true)
                {
                    return;
                }

                if (dialog.Method == "Efectivo" && dialog.CashAmount < TotalAmount)
                {
                    WpfMessageBox.Show("El monto en efectivo no puede ser menor al total de la cuenta.");
                    return;
                }

                tableMethod = string.IsNullOrWhiteSpace(dialog.Method)
                    ? "Efectivo"
                    : dialog.Method;

                tableCash = dialog.CashAmount;
                decimal cashReceivedAmount = dialog.Method == "Efectivo" ? dialog.CashReceivedAmount : dialog.CashAmount;
                tableCardAmount = dialog.CardAmount;
                tableTransferAmount = dialog.TransferAmount;
                tableRef = dialog.ReferenceFolio;
            }

            // The payment schema is ensured before a Payment entity is added to the context.
            await PaymentSchemaService.EnsureAsync(_context!);

            // One operation id ties together the payment, the order (when it has none yet) and any
            // offline outbox entry for this sale.
            var saleOperationId = Guid.NewGuid();
            (int virtualFolioNumber, string virtualFolioText) = _terminalStateService.NextSaleFolio(terminal.Code);

            // The payment links to the order by OrderId only, with Order left null, and carries no
            // tip.
            var payment = SalesPaymentFactory.Create(new SalesPaymentRequest(
                saleOperationId,
                _mainViewModel.CurrentUser?.Id,
                terminal,
                virtualFolioNumber,
                virtualFolioText,
                tableMethod,
                TotalAmount,
                tableCash,
                tableCardAmount,
                tableTransferAmount,
                tableRef,
                Tip: 0m,
                DateTime.Now,
                Order: null,
                OrderId: CurrentOrder!.Id));

            _context!.Payments.Add(payment);

            // Items whose preparation is marked complete are gathered now, but notification for
            // them waits until the payment is persisted.
            var itemsForPreparationComplete = CompletePreparationForReleasedTable(CurrentOrder.OrderItems);

            // The prior order values are kept so the non-transient catch below can restore them
            // exactly.
            var previousOrderStatus = CurrentOrder.Status;
            var previousClosedAt = CurrentOrder.ClosedAt;
            var previousOperationId = CurrentOrder.OperationId;

            CurrentOrder.Status = OrderStatus.Closed;
            CurrentOrder.ClosedAt = DateTime.Now;
            // The null-coalescing assignment keeps an operation id the order already has.
            CurrentOrder.OperationId ??= saleOperationId;

            CurrentTable.Status = TableStatus.Free;
            await _openAccountService.SetLinkedTableStatusAsync(CurrentOrder.Id, TableStatus.Free);

            // The TableFreed broadcast and the status event are sent before persisting; if
            // persistence then fails for a non-transient reason, the rollback raises a status
            // change back to Occupied. Errors here are ignored.
            try
            {
                var hubContext = KdsServerHost.PosHubContext;
                if (hubContext != null)
                {
                    await hubContext.Clients.All.SendAsync("TableFreed", new KdsTableStatusEventDto
                    {
                        TableId = CurrentTable.Id,
                        TableName = CurrentTable.Name,
                        Status = (int)CurrentTable.Status
                    });
                }

                KdsServerHost.RaiseTableStatusChanged(CurrentTable.Id, CurrentTable.Status);
            }
            catch
            {
            }

            try
            {
                // Only recoverable network failures on a non-standalone station drop into the
                // offline path. Any other error restores the order, table and payment before
                // reaching the outer catch.
                await _salesPaymentPersistenceService.PersistAsync(payment, terminal);
            }
            catch (Exception onlineEx) when (IsTransientReadFailure(onlineEx) && !_terminalContext.IsStandaloneStation)
            {
                // The outbox copy uses only non-cancelled items, and an item with no extras gets
                // an empty extras list.
                var itemsForOutbox = (CurrentOrder.OrderItems ?? new List<OrderItem>())
                    .Where(i => i.Status != ItemStatus.Cancelled)
                    .Select(i => new OfflineSaleItemLine
                    {
                        ProductId = i.ProductId,
                        Quantity = i.Quantity,
                        UnitPrice = i.UnitPrice,
                        Notes = i.Notes,
                        Extras = (i.Extras ?? new List<OrderItemExtra>())
                            .Select(e => new OfflineSaleExtraLine
                            {
                                ExtraId = e.ExtraId,
                                Quantity = e.Quantity,
                                UnitPrice = e.UnitPrice
                            })
                            .ToList()
                    })
                    .ToList();

                // The queued payload combines payment amounts, order totals and discounts, and the
                // local folio, keyed by the shared operation id; a null reference folio is stored
                // as an empty string.
                _offlineOutboxService.EnqueueSale(new OfflineSaleOutboxItem
                {
                    OperationId = saleOperationId,
                    TerminalCode = terminal.Code,
                    CreatedAt = DateTime.Now,
                    Status = OfflineOutboxStatus.Pending,
                    Sale = new OfflineSalePayload
                    {
                        ServerOrderId = CurrentOrder.Id,
                        CashierUserId = payment.CashierUserId,
                        WaiterUserId = CurrentOrder.UserId,
                        PaymentMethod = payment.PaymentMethod,
                        CashAmount = payment.CashAmount,
                        CardAmount = payment.CardAmount,
                        TransferAmount = payment.TransferAmount,
                        ReferenceFolio = payment.ReferenceFolio ?? string.Empty,
                        Tip = payment.Tip,
                        Subtotal = CurrentOrder.Subtotal,
                        Tax = CurrentOrder.Tax,
                        Total = payment.Amount,
                        PromotionDiscountAmount = CurrentOrder.PromotionDiscountAmount,
                        DiscountType = CurrentOrder.DiscountType,
                        DiscountValue = CurrentOrder.DiscountValue,
                        DiscountAmount = CurrentOrder.DiscountAmount,
                        LocalFolioNumber = virtualFolioNumber,
                        LocalFolioText = virtualFolioText,
                        CreatedAt = CurrentOrder.CreatedAt,
                        ClosedAt = DateTime.Now,
                        Items = itemsForOutbox
                    }
                });

                WpfMessageBox.Show("Sin conexión: la venta se guardó en modo offline y se sincronizará automáticamente cuando regrese la red.", "Modo Offline", MessageBoxButton.OK, MessageBoxImage.Warning);

                // The cash drawer opens for the cash amount even when the sale was only queued
                // offline.
                await OpenCashDrawerForPaymentAsync(payment.CashAmount);
                try
                {
                    // Clearing the change tracker detaches the payment and the closed order so a
                    // later save on this context does not write them; any error from clearing is
                    // ignored.
                    _context!.ChangeTracker.Clear();
                }
                catch
                {
                }

                // The offline path returns here and skips inventory, the sale event, preparation
                // completion and the final ticket print.
                GoBack();
                return;
            }
            catch
            {
                // Non-transient failure: the payment is removed from the context, the order and
                // table are restored, observers hear Occupied again, and the exception is rethrown
                // to the outer handler.
                _context!.Payments.Remove(payment);
                CurrentOrder.Status = previousOrderStatus;
                CurrentOrder.ClosedAt = previousClosedAt;
                CurrentOrder.OperationId = previousOperationId;
                CurrentTable.Status = TableStatus.Occupied;
                await _openAccountService.SetLinkedTableStatusAsync(CurrentOrder.Id, TableStatus.Occupied);

                try
                {
                    KdsServerHost.RaiseTableStatusChanged(CurrentTable.Id, CurrentTable.Status);
                }
                catch
                {
                }

                throw;
            }

            // These steps run only after the payment has been persisted, in this order.
            await ProcessInventoryForPaidOrderAsync(CurrentOrder);
            _salesEventService.NotifySaleCompleted(CurrentOrder);

            await NotifyPreparationCompletedAsync(itemsForPreparationComplete);

            // The non-cancelled item list is built now, before navigating back, for use by the
            // queued ticket print.
            List<OrderItem>? itemsForFinalTicket = (CurrentOrder.OrderItems ?? new List<OrderItem>())
                .Where(i => i.Status != ItemStatus.Cancelled)
                .ToList();

            WpfMessageBox.Show("Mesa liberada. Venta completada.", "Liberar mesa", MessageBoxButton.OK, MessageBoxImage.Information);
            // Navigation happens before printing, so the user is not held up by the printer.
            GoBack();

            QueuePostPaymentWork(async () =>
            {
                // When the flag captured earlier is false, the queued work does nothing.
                if (!printFinalTicket)
                {
                    return;
                }

                try
                {
                    // Card and transfer are printed together as one non-cash amount, and the folio
                    // and timestamp come from the payment rather than the current time.
                    _ticketPrintService.Print(new TicketPrintRequest(
                        CurrentOrder,
                        itemsForFinalTicket!,
                        TotalAmount,
                        payment.CashAmount,
                        payment.CardAmount + payment.TransferAmount,
                        null,
                        "Ticket",
                        _cajaPrinterName,
                        _cajaPaperWidth,
                        _cajaCutMode,
                        payment.LocalFolioText,
                        payment.CreatedAt));
                }
                catch (Exception ex)
                {
                    WpfMessageBox.Show("Error al imprimir ticket final: " + ex.Message);
                }
            });

            return;
        }
        catch (Exception ex)
        {
            // The first non-empty stack-trace line is shown as the error source, or an empty
            // string when the exception has no stack trace.
            string source = ex.StackTrace?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)?.FirstOrDefault() ?? "";
            WpfMessageBox.Show($"Error al procesar cobro ({source}): {ex.Message}");
            return;
        }
    }
}
