/*
 * Records a one-line external sale as an already closed order and hands it to the checkout
 * service. It resolves a user id and a terminal, falling back when either is missing, then builds
 * an order holding one served item for the external-sale product. It takes a local folio for the
 * terminal and passes the order, the payment split from the payment dialog and the caja printer
 * settings in one checkout request. The result message, or any exception's message, is shown in a
 * message box.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

public partial class SalesOrderViewModel
{
    /// <summary>
    /// Reads quantity, unit price, concept, total and the print flag from the sale window, and the
    /// method and amounts from the payment dialog.
    /// </summary>
    private async Task NewExternalSaleAsync(ExternalSaleWindow saleWindow, PaymentDialog paymentDialog)
    {
        try
        {
            // With nobody logged in, this falls back to the active user with the lowest Id; the
            // cast to int? makes an empty result null rather than 0, which the HasValue check
            // depends on.
            var currentUserId = _mainViewModel.CurrentUser?.Id
                ?? await _context.Users
                    .AsNoTracking()
                    .Where(u => u.IsActive)
                    .OrderBy(u => u.Id)
                    .Select(u => (int?)u.Id)
                    .FirstOrDefaultAsync();

            if (!currentUserId.HasValue)
            {
                System.Windows.MessageBox.Show("No hay un usuario activo para registrar la venta externa.", "Venta externa", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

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

            var externalProduct = await EnsureExternalSaleProductAsync();
            var now = DateTime.Now;
            // Rounds to cents with midpoints away from zero, so 10.005 becomes 10.01 and 10.004
            // becomes 10.00.
            var total = decimal.Round(saleWindow.TotalAmount, 2, MidpointRounding.AwayFromZero);
            // When FindAsync finds no row, a new User carrying the resolved id is attached, named
            // after the logged-in user or "Sistema".
            User user = await _context.Users.FindAsync(currentUserId.Value)
                ?? new User { Id = currentUserId.Value, FullName = _mainViewModel.CurrentUser?.FullName ?? "Sistema" };

            // CreatedAt and ClosedAt share one timestamp because the sale is complete when
            // recorded; the single item is marked Served and Sent.
            var order = new Order
            {
                UserId = currentUserId.Value,
                User = user,
                IsExternalSale = true,
                CreatedAt = now,
                ClosedAt = now,
                OrderItems = new List<OrderItem>
                {
                    new()
                    {
                        ProductId = externalProduct.Id,
                        Product = externalProduct,
                        Quantity = saleWindow.Quantity,
                        UnitPrice = saleWindow.UnitPrice,
                        CustomName = saleWindow.Concept,
                        Status = ItemStatus.Served,
                        SendState = SendState.Sent,
                        CreatedAt = now
                    }
                }
            };

            // The folio is keyed by the terminal code, so a fallback terminal built from settings
            // still gets a sequence.
            var (folioNumber, folioText) = _terminalStateService.NextSaleFolio(terminal.Code);
            // A blank or whitespace method from the dialog defaults to "Efectivo".
            var paymentMethod = string.IsNullOrWhiteSpace(paymentDialog.Method) ? "Efectivo" : paymentDialog.Method;

            // The cashier is the logged-in user when there is one, otherwise the same fallback
            // user as the order.
            var result = await _salesCheckoutService.RegisterExternalSaleAsync(new SalesPaymentCheckoutRequest(
                Order: order,
                Table: CurrentTable,
                Terminal: terminal,
                CashierUserId: _mainViewModel.CurrentUser?.Id ?? currentUserId.Value,
                IsTakeaway: false,
                IsExternalOrder: true,
                TotalAmount: total,
                PaymentMethod: paymentMethod,
                CashAmount: paymentDialog.CashAmount,
                CashReceivedAmount: paymentDialog.CashReceivedAmount,
                CardAmount: paymentDialog.CardAmount,
                TransferAmount: paymentDialog.TransferAmount,
                ReferenceFolio: paymentDialog.ReferenceFolio,
                AllowCashDrawer: true,
                ItemsForTicket: order.OrderItems.ToList(),
                LocalFolioNumber: folioNumber,
                LocalFolioText: folioText,
                null,
                null,
                TicketTitle: "Venta externa",
                PrinterName: _cajaPrinterName,
                PaperWidth: _cajaPaperWidth,
                CutMode: _cajaCutMode,
                PaidAt: now,
                SendPreparationAfterPayment: false,
                PreparationContext: null!,
                PrintTicket: saleWindow.PrintTicketRequested,
                ProcessInventory: true,
                UseOfflineFallback: true,
                NotifyPreparationCompletedAsync: null,
                PreparationCompletedItems: null,
                StockValidated: false),
                externalProduct,
                user);

            // The Warning icon signals that the checkout reported an offline result; otherwise
            // Information is used.
            System.Windows.MessageBox.Show(
                result.Message,
                "Venta externa",
                System.Windows.MessageBoxButton.OK,
                result.WasOffline ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"No se pudo registrar la venta externa: {ex.Message}",
                "Venta externa",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }
}
