/*
 * Bundles the ticket-printing inputs into one record and forwards its fields, in order, to a
 * static print helper, returning the helper's boolean result unchanged.
 */
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Groups the twelve values the helper takes, so callers pass one object.
/// </summary>
public sealed record TicketPrintRequest(
    Order Order,
    IEnumerable<OrderItem> Items,
    decimal Total,
    decimal CashAmount,
    decimal CardAmount,
    int? OrderNumber,
    string Title,
    string PrinterName,
    int PaperWidth,
    PrintCutMode CutMode,
    string FolioText,
    DateTime PrintedAt);

public sealed class TicketPrintService
{
    public bool Print(TicketPrintRequest request)
    {
        // Arguments must match the helper's parameter order; swapping same-typed ones such as
        // CashAmount and CardAmount would still compile.
        return PrintHelper.PrintTicket(
            request.Order,
            request.Items,
            request.Total,
            request.CashAmount,
            request.CardAmount,
            request.OrderNumber,
            request.Title,
            request.PrinterName,
            request.PaperWidth,
            request.CutMode,
            request.FolioText,
            request.PrintedAt);
    }
}
