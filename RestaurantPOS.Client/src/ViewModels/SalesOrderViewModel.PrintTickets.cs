/*
 * Reprints the caja ticket for the current order from fresh database data. It reloads the order
 * untracked with its table, user, items, products and extras, plus its payments oldest first. From
 * these it picks one of three kinds. An abono reprint shows only the latest payment and no items.
 * A closed-ticket reprint shows summed payments, and an account reprint shows the order total with
 * zero cash and card.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Core.Models;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

public partial class SalesOrderViewModel
{
    [RelayCommand]
    private async Task PrintTicketPendingOrderAsync()
    {
        if (CurrentOrder == null)
        {
            return;
        }

        try
        {
            // The caja printer fields passed to the print request are filled by this call, so it
            // has to run first.
            await LoadPrinterConfigAsync();

            var order = await _context.Orders
                .AsNoTracking()
                .Include(value => value.Table)
                .Include(value => value.User)
                .Include(value => value.OrderItems).ThenInclude(item => item.Product)
                .Include(value => value.OrderItems).ThenInclude(item => item.Extras).ThenInclude(extra => extra.Extra)
                .FirstOrDefaultAsync(value => value.Id == CurrentOrder.Id);

            if (order == null)
            {
                System.Windows.MessageBox.Show("No se encontró la cuenta para reimprimir.", "Impresión", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var items = order.OrderItems
                .Where(item => item.Status != ItemStatus.Cancelled)
                .ToList();
            // Ordering by CreatedAt makes LastOrDefault below the most recent payment.
            var payments = await _context.Payments
                .AsNoTracking()
                .Where(payment => payment.OrderId == order.Id)
                .OrderBy(payment => payment.CreatedAt)
                .ToListAsync();
            var isClosedTicketReprint = order.Status is OrderStatus.Paid or OrderStatus.Closed;
            var lastPayment = payments.LastOrDefault();
            // For example, an open order with payments of 100 then 50 gives an abono reprint of
            // 50, and a paid order with one payment gives a full ticket.
            var isPartialPaymentReprint = lastPayment is not null
                && (!isClosedTicketReprint || payments.Count > 1);
            IEnumerable<OrderItem> reprintItems = isPartialPaymentReprint
                ? Array.Empty<OrderItem>()
                : items;
            // For a closed order without payments this falls through to order.Total, while the
            // cash and card amounts below sum to 0.
            var reprintTotal = isPartialPaymentReprint
                ? lastPayment!.Amount
                : isClosedTicketReprint && payments.Count > 0
                    ? payments.Sum(payment => payment.Amount)
                    : order.Total;
            var reprintCashAmount = isPartialPaymentReprint
                ? lastPayment!.CashAmount
                : isClosedTicketReprint
                    ? payments.Sum(payment => payment.CashAmount)
                    : 0m;
            // Transfers are added into the card amount because the print request has no separate
            // transfer field.
            var reprintCardAmount = isPartialPaymentReprint
                ? lastPayment!.CardAmount + lastPayment.TransferAmount
                : isClosedTicketReprint
                    ? payments.Sum(payment => payment.CardAmount + payment.TransferAmount)
                    : 0m;
            var title = isPartialPaymentReprint
                ? "REIMPRESIÓN DE ABONO"
                : isClosedTicketReprint
                    ? "REIMPRESIÓN DE TICKET"
                    : "REIMPRESIÓN DE CUENTA";
            var ticketOrderNumber = IsTakeaway ? await ComputeTakeawayOrderNumberAsync(order) : null;

            // The folio and printed time come from the latest payment, and without payments the
            // order's creation time is used.
            _ticketPrintService.Print(new TicketPrintRequest(
                Order: order,
                Items: reprintItems,
                Total: reprintTotal,
                CashAmount: reprintCashAmount,
                CardAmount: reprintCardAmount,
                OrderNumber: ticketOrderNumber,
                Title: title,
                PrinterName: _cajaPrinterName,
                PaperWidth: _cajaPaperWidth,
                CutMode: _cajaCutMode,
                FolioText: lastPayment?.LocalFolioText,
                PrintedAt: lastPayment?.CreatedAt ?? order.CreatedAt));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"No se pudo reimprimir el ticket: {ex.Message}",
                "Impresión",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
