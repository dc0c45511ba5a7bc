/*
 * Drives checkout through the order, payment and adjustment services in the same order of calls
 * the checkout windows use. OpenOrderAsync builds a take-away order from pairs of product number
 * and quantity. Each test then pays, splits or corrects payments and checks the outcome against
 * the receipt's VAT breakdown, the history rows, the overview and the payment audit table.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using Xunit;

namespace RestaurantPOS.POS.Tests;

/// <summary>
/// The checkout screens' jobs through the services they call: the receipt after paying, a split
/// bill paid part by part, and the order history and overview after a payment is corrected.
/// </summary>
public class CheckoutTests
{
    /// <summary>
    /// The first pair has to open the order through CreateOrderWithFirstItemAsync and the rest are
    /// added to it; lines[0] is read unchecked, so at least one pair is required.
    /// </summary>
    private static async Task<Order> OpenOrderAsync(PosDb pos, params (int Product, int Quantity)[] lines)
    {
        var order = new Order { RestaurantId = pos.RestaurantId, Type = OrderType.TakeAway };
        await pos.Orders.CreateOrderWithFirstItemAsync(order, new OrderItem { ProductId = (await pos.ProductAsync(lines[0].Product)).Id, Quantity = lines[0].Quantity });
        foreach (var (product, quantity) in lines.Skip(1))
            await pos.Orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = (await pos.ProductAsync(product)).Id, Quantity = quantity });
        // The order is reloaded so that Items and totals include every added line, not just the
        // first.
        return (await pos.Orders.GetByIdAsync(order.Id))!;
    }

    [Fact]
    public async Task TheReceiptsVatLinesForTwoRatesAndADiscountAddUpToThePaidTotal()
    {
        using var pos = await PosDb.CreateAsync();
        var order = await OpenOrderAsync(pos, (6, 1), (11, 1));     // pizza at 7 %, cola at 19 %
        await pos.Orders.ApplyDiscountAsync(order.Id, 15m);

        var payment = await pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Card);
        var paid = (await pos.Orders.GetByIdAsync(order.Id))!;
        // What ReceiptWindow prints under the total.
        var breakdown = new ReceiptTaxBreakdownCalculator(new TaxCalculator()).Calculate(paid.Items, paid.DiscountPercentage);

        // 12.70 less 15 % (1.905, rounded once to 1.91); rounding each line apart would give 10.80.
        Assert.Equal(paid.SubtotalAmount - 1.91m, payment.Amount);
        // The tax groups come out ordered by rate, 7 then 19.
        Assert.Equal([7m, 19m], breakdown.TaxGroups.Select(g => g.TaxRate));
        // The gross amounts of the groups add up exactly to the 10.79 paid (12.70 − 1.91), so no
        // cent is lost in spreading the discount.
        Assert.Equal(payment.Amount, breakdown.TaxGroups.Sum(g => g.GrossAmount));
        Assert.All(breakdown.TaxGroups, g => Assert.Equal(g.GrossAmount, g.NetAmount + g.TaxAmount));
        Assert.False(breakdown.HasLegacyItems);
    }

    [Fact]
    public async Task ASplitPartPaidInCashWithATipGivesChangeAndLeavesTheRestOpenUntilTheLastPart()
    {
        using var pos = await PosDb.CreateAsync();
        var order = await OpenOrderAsync(pos, (6, 2), (11, 2));
        await pos.Orders.ApplyDiscountAsync(order.Id, 10m);
        var billTotal = (await pos.Orders.GetByIdAsync(order.Id))!.TotalAmount;
        // Each line holds 2, so paying one of each pays half the bill.
        var oneOfEach = order.Items.Select(i => new SplitPaymentItem(i.Id, 1)).ToList();
        // (9.50 + 3.20) × 0.9 = 11.43.
        var partTotal = order.Items.Sum(i => i.UnitPrice) * 0.9m;

        // As SplitPaymentWindow pays: cash given, the tip and its recipient from the payment window.
        var part = await pos.Payments.ProcessSplitPaymentAsync(order.Id, oneOfEach, PaymentMethod.Cash, 20.00m,
            new TipPaymentRequest(1.50m, TipRecipient.BusinessOwner));

        Assert.Equal(partTotal, part.Amount);
        // The change is the cash given less the part and the tip: 20.00 − 11.43 − 1.50 = 7.07.
        Assert.Equal(20.00m - partTotal - 1.50m, part.ChangeAmount);
        Assert.Equal((1.50m, TipRecipient.BusinessOwner), (part.TipAmount, part.TipRecipient!.Value));
        var rest = (await pos.Orders.GetByIdAsync(order.Id))!;
        Assert.Equal(OrderStatus.Open, rest.Status);
        // The paid units come off each line, leaving 1 of each and the order still open.
        Assert.All(rest.Items, i => Assert.Equal(1, i.Quantity));

        // A zero tip is passed with a recipient (the window's fallback) and keeps none.
        var last = await pos.Payments.ProcessSplitPaymentAsync(order.Id, rest.Items.Select(i => new SplitPaymentItem(i.Id, i.Quantity)).ToList(),
            PaymentMethod.Card, null, new TipPaymentRequest(0m, TipRecipient.BusinessOwner));

        Assert.Null(last.TipRecipient);
        Assert.Equal(OrderStatus.Paid, (await pos.Orders.GetByIdAsync(order.Id))!.Status);
        // 25.40 less 10 percent is 22.86 = 11.43 + 11.43, so the last part takes exactly the
        // remainder.
        Assert.Equal(billTotal, part.Amount + last.Amount);
    }

    [Fact]
    public async Task AVoidAndAMethodChangeShowInTheHistoryRowsAndTheOverviewWithTheirAuditEntries()
    {
        using var pos = await PosDb.CreateAsync();
        // Three paid orders: one to move from cash to card, one to void and one left as it is.
        var changed = await pos.Payments.ProcessPaymentAsync((await OpenOrderAsync(pos, (6, 1))).Id, PaymentMethod.Cash, 10.00m);
        var voided = await pos.Payments.ProcessPaymentAsync((await OpenOrderAsync(pos, (11, 2))).Id, PaymentMethod.Card);
        var kept = await pos.Payments.ProcessPaymentAsync((await OpenOrderAsync(pos, (11, 1))).Id, PaymentMethod.Cash, 5.00m);

        // What OrderHistoryView does after ChangePaymentMethodWindow and VoidPaymentWindow.
        await pos.PaymentAdjustments.ChangePaymentMethodAsync(changed.Id, PaymentMethod.Card, "wrong key");
        await pos.PaymentAdjustments.VoidPaymentAsync(voided.Id, "guest left");

        // The bounds are the local day converted to UTC.
        var rows = await pos.Orders.GetHistoryRowsAsync(pos.RestaurantId, DateTime.Today.ToUniversalTime(), DateTime.Today.AddDays(1).ToUniversalTime());
        var changedRow = rows.Single(r => r.OrderId == changed.OrderId);
        // After the change the row shows the whole amount as card and none as cash, and the order
        // stays Paid.
        Assert.Equal((OrderStatus.Paid, 0m, changed.Amount), (changedRow.Status, changedRow.CashPaid, changedRow.CardPaid));
        // Voiding the order's only payment leaves the order Cancelled.
        Assert.Equal(OrderStatus.Cancelled, rows.Single(r => r.OrderId == voided.OrderId).Status);

        // What OverviewView loads: the register's current period, from the restaurant's setup on.
        var register = await pos.Registers.EnsureAsync(pos.RestaurantId);
        // The range runs from the restaurant's creation, given Utc kind, to now, which covers all
        // three payments.
        var overview = await new OverviewService(pos.Scope(), pos.Auth).GetCurrentPaymentsAsync(pos.RestaurantId, register.Id,
            DateTime.SpecifyKind(pos.Restaurant.CreatedAt, DateTimeKind.Utc), DateTime.UtcNow);
        // Voided payments stay in the overview and are flagged rather than left out.
        Assert.Equal(3, overview.Count);
        Assert.Equal((PaymentMethod.Card, false), overview.Where(p => p.PaymentId == changed.Id).Select(p => (p.Method, p.IsVoided)).Single());
        Assert.True(overview.Single(p => p.PaymentId == voided.Id).IsVoided);
        Assert.False(overview.Single(p => p.PaymentId == kept.Id).IsVoided);

        var audit = await pos.Db.PaymentAuditEntries.AsNoTracking().ToListAsync();
        // There is one audit entry for each correction and none for the payment left as it was.
        Assert.Equal(2, audit.Count);
        var change = audit.Single(a => a.PaymentId == changed.Id);
        Assert.Equal((PaymentAuditAction.PaymentMethodChanged, PaymentMethod.Cash, PaymentMethod.Card, "wrong key"),
            (change.Action, change.PreviousPaymentMethod!.Value, change.NewPaymentMethod!.Value, change.Reason));
        var cancel = audit.Single(a => a.PaymentId == voided.Id);
        Assert.Equal((PaymentAuditAction.Voided, "guest left"), (cancel.Action, cancel.Reason));
    }
}
