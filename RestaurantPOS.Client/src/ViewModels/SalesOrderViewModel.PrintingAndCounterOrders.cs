/*
 * Sends the current order's items to preparation areas and sets the customer reference for counter
 * (takeaway) orders. Dispatch is done by SalesPreparationDispatchService, which gets the database
 * context, printer, settings and a set of view-model callbacks through a
 * SalesPreparationDispatchContext. It calls back here to notify the KDS, prompt for a counter
 * reference, compute takeaway numbers and build print orders. The remaining members forward to the
 * counter-order and external-sale catalog services, plus an inventory step that only warns when it
 * fails.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Infrastructure.Services;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Views;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class SalesOrderViewModel : ObservableObject
    {
        private async Task PrintPendingCustomAreasAsync()
        {
            // The callbacks let the static dispatch service prompt the user and reach order data
            // through this view model. The same set of arguments is built again in
            // SendToCustomArea.
            var dispatchContext = new SalesPreparationDispatchContext(
                _context,
                _printerService,
                _operationSettingsService,
                NotifyKds,
                EnsureCounterCustomerReferenceAsync,
                ComputeTakeawayOrderNumberAsync,
                GetCounterCustomerReferenceAsync,
                BuildPreparationPrintOrder);

            // The service decides which areas still have pending items. This method neither saves
            // nor recalculates afterwards.
            await SalesPreparationDispatchService.PrintPendingCustomAreasAsync(
                CurrentOrder,
                IsTakeaway,
                dispatchContext);
        }

        /// <summary>
        /// A failed inventory deduction does not throw or undo the sale. The user only gets a
        /// warning that the sale was recorded but stock was not deducted, with the exception
        /// message.
        /// </summary>
        private async Task ProcessInventoryForPaidOrderAsync(Order order)
        {
            var result = await _paidOrderInventoryService.ProcessAsync(order);
            if (!result.Succeeded)
            {
                MessageBox.Show(
                    $"La venta se registró, pero no se pudo descontar inventario: {result.Exception.Message}",
                    "Inventario",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The toolkit generates SendToCustomAreaCommand, and its parameter is the target area
        /// name.
        /// </summary>
        [RelayCommand]
        private async Task SendToCustomArea(string areaName)
        {
            try
            {
                var dispatchContext = new SalesPreparationDispatchContext(
                    _context,
                    _printerService,
                    _operationSettingsService,
                    NotifyKds,
                    EnsureCounterCustomerReferenceAsync,
                    ComputeTakeawayOrderNumberAsync,
                    GetCounterCustomerReferenceAsync,
                    BuildPreparationPrintOrder);

                await SalesPreparationDispatchService.SendToCustomAreaAsync(
                    areaName,
                    CurrentOrder,
                    IsTakeaway,
                    dispatchContext);

                // Commits what the dispatch changed on the shared context before totals are
                // recalculated and saved again.
                await _context.SaveChangesAsync();

                // Recalculate to sync UI
                await RecalculateTotals(saveToDb: true);
                UpdateSendCounts(); // Call this to ensure UI updates
            }
            catch (Exception ex)
            {
                // Any failure from dispatch, saving or recalculation is shown and swallowed, so
                // the command never faults.
                MessageBox.Show($"Error al enviar a {areaName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Only acts on a takeaway order that is loaded. The schema check runs before the lookup so
        /// the reference can be read.
        /// </summary>
        private async Task EnsureCounterCustomerReferenceAsync()
        {
            if (CurrentOrder == null || !IsTakeaway)
            {
                return;
            }

            await _salesCounterOrderService.EnsureOrderOperationalDetailsSchemaAsync();
            var existingReference = await _salesCounterOrderService.GetCounterCustomerReferenceAsync(CurrentOrder.Id);
            // An order that already has a reference is never prompted again.
            if (!string.IsNullOrWhiteSpace(existingReference))
            {
                return;
            }

            var orderNumber = await _salesCounterOrderService.ComputeTakeawayOrderNumberAsync(CurrentOrder);
            // For example, takeaway number 12 gives the default "Orden 12". A null number gives an
            // empty default.
            var defaultReference = orderNumber.HasValue ? $"Orden {orderNumber.Value}" : "";
            var dialog = new InputBoxWindow("Nombre o referencia del cliente:", "En mostrador", defaultReference)
            {
                Owner = Application.Current.MainWindow
            };
            // On cancel the default is still stored when it isn't blank. With an empty default
            // nothing is saved, so the next call prompts again.
            if (dialog.ShowDialog() != true)
            {
                if (!string.IsNullOrWhiteSpace(defaultReference))
                {
                    await SaveCounterCustomerReferenceAsync(CurrentOrder.Id, defaultReference);
                }

                return;
            }

            // Blank input falls back to the default; other input is trimmed, e.g. "  pickup "
            // becomes "pickup".
            var customerName = string.IsNullOrWhiteSpace(dialog.ResultText)
                ? defaultReference
                : dialog.ResultText.Trim();

            if (!string.IsNullOrWhiteSpace(customerName))
            {
                await _salesCounterOrderService.SaveCounterCustomerReferenceAsync(CurrentOrder.Id, customerName);
            }
        }

        private Task<string> BuildCounterOrderLabelAsync(Order order)
            => _salesCounterOrderService.BuildCounterOrderLabelAsync(order);

        /// <summary>
        /// IsTakeaway is read when the call is made, not when the wrapper is created.
        /// </summary>
        private Task<Order> BuildPreparationPrintOrderAsync(Order order)
            => _salesCounterOrderService.BuildPreparationPrintOrderAsync(order, IsTakeaway);

        /// <summary>
        /// This synchronous overload is the one handed to the dispatch context as a delegate.
        /// </summary>
        private Order BuildPreparationPrintOrder(Order order, int? orderNumber, string reference)
            => _salesCounterOrderService.BuildPreparationPrintOrder(order, orderNumber, reference);

        private Task<string> GetCounterCustomerReferenceAsync(int orderId)
            => _salesCounterOrderService.GetCounterCustomerReferenceAsync(orderId);

        private Task SaveCounterCustomerReferenceAsync(int orderId, string customerName)
            => _salesCounterOrderService.SaveCounterCustomerReferenceAsync(orderId, customerName);

        private Task EnsureOrderOperationalDetailsSchemaAsync()
            => _salesCounterOrderService.EnsureOrderOperationalDetailsSchemaAsync();

        private Task<int?> ComputeTakeawayOrderNumberAsync(Order order)
            => _salesCounterOrderService.ComputeTakeawayOrderNumberAsync(order);

        private Task<Product> EnsureExternalSaleProductAsync()
            => _externalSaleCatalogService.EnsureExternalSaleProductAsync();
    }
}
