/*
 * Prints split-bill tickets in two ways. PrintPerson rebuilds one person's share as a separate
 * Order and sends it through the general TicketPrintService. PrintSections passes the whole list
 * of people to PrintHelper for a sectioned split ticket.
 */
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

public sealed class SplitTicketPrintService
{
    private readonly TicketPrintService _ticketPrintService = new();

    /// <summary>
    /// The person's share becomes a copy of the order that keeps its id, table, mode, account label
    /// and user but takes its amounts from the person. Each item is turned into a one-unit
    /// OrderItem. The item sequence is a deferred LINQ query, so it is rebuilt each time it is
    /// enumerated.
    /// </summary>
    public void PrintPerson(SplitBillPerson person, Order order, string printerName, int paperWidth, DateTime? printedAt = null)
    {
        var items = person.Items.Select(item => new OrderItem
        {
            Product = new Product { Name = item.Name },
            Quantity = 1,
            UnitPrice = item.Price
        });

        var personOrder = new Order
        {
            Id = order.Id,
            TableId = order.TableId,
            ServiceMode = order.ServiceMode,
            AccountLabel = order.AccountLabel,
            Table = order.Table,
            UserId = order.UserId,
            User = order.User,
            CreatedAt = order.CreatedAt,
            Subtotal = person.Subtotal,
            Total = person.Total,
            PromotionDiscountAmount = person.PromotionDiscountAmount,
            DiscountType = person.DiscountType,
            DiscountValue = person.DiscountValue,
            DiscountAmount = person.DiscountAmount
        };

        // The request carries the person's total, the title "Ticket <name>", the SinCorte cut mode
        // and the print time, which defaults to now.
        _ticketPrintService.Print(new TicketPrintRequest(
            personOrder,
            items,
            person.Total,
            0,
            0,
            null,
            $"Ticket {person.Name}",
            printerName,
            paperWidth,
            PrintCutMode.SinCorte,
            null,
            printedAt ?? DateTime.Now));
    }

    public void PrintSections(IEnumerable<SplitBillPerson> people, Order order, string printerName, int paperWidth, DateTime? printedAt = null)
    {
        PrintHelper.PrintSplitTicketSectioned(people, order, printerName, paperWidth, printedAt);
    }
}
