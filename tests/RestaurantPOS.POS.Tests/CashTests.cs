/*
 * Integration tests for the cash book, cash closings, business receipts and the DSFinV-K export,
 * each run against a fresh PosDb with its own restaurant. Two helpers ring up fixed sales, and the
 * tests then check the amounts and tax splits those sales produce in closing reports and in the
 * exported CSV files. Sales, closings and exports are called in sequence because a closing only
 * takes payments made before it, and each export test reads files back from a temporary folder
 * that it deletes afterwards.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class CashTests
{
    /// <summary>
    /// Evaluated on every access, so each use gives a later time, and windows such as
    /// Now.AddHours(-1) to Now.AddHours(1) bracket everything created during the test.
    /// </summary>
    private static DateTime Now => DateTime.UtcNow;

    [Fact]
    public async Task CashBookEntriesAreNumberedAndAReversalCancelsOneOnce()
    {
        using var pos = await PosDb.CreateAsync();
        await pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.Deposit, 100.00m, "change float");
        var expense = await pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.Expense, 30.00m, " milk ");
        // An amount with a third decimal place, 10.005, is expected to be rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.Expense, 10.005m, "x"));

        var reversal = await pos.CashBook.ReverseAsync(pos.RestaurantId, expense.Id, "typo");
        // The deposit is entry 1 and the expense entry 2, so the reversal becomes entry 3 and
        // carries +30.00 to offset the -30.00 expense.
        Assert.Equal((3L, 30.00m), (reversal.Number, reversal.SignedAmount));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.CashBook.ReverseAsync(pos.RestaurantId, expense.Id, "again"));
        // Reversing an expense a second time and reversing a reversal are both expected to fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.CashBook.ReverseAsync(pos.RestaurantId, reversal.Id, "back"));

        var totals = await pos.CashBook.GetTotalsAsync(pos.RestaurantId, Now.AddHours(-1), Now.AddHours(1));
        // Once the expense is reversed, it and its reversal cancel out, so Out is 0 and Net equals
        // the 100.00 deposit, while all 3 entries are still counted.
        Assert.Equal((100.00m, 0m, 100.00m, 3), (totals.In, totals.Out, totals.Net, totals.Entries));
        // Index 1 is the expense, and its reason " milk " is expected back trimmed.
        Assert.Equal("milk", (await pos.CashBook.GetAsync(pos.RestaurantId, Now.AddHours(-1), Now.AddHours(1)))[1].Reason);
    }

    /// <summary>A cash sale of a pizza (7 %) and a card sale of a cola (19 %).</summary>
    private static async Task SellAsync(PosDb pos)
    {
        var pizza = await pos.OrderAsync(OrderType.TakeAway, 6);
        await pos.Payments.ProcessPaymentAsync(pizza.Id, PaymentMethod.Cash, 10.00m);
        var cola = await pos.OrderAsync(OrderType.TakeAway, 11);
        // Card payment with no amount given and a 0.80 tip for an employee.
        await pos.Payments.ProcessPaymentAsync(cola.Id, PaymentMethod.Card, null, new TipPaymentRequest(0.80m, TipRecipient.Employee));
    }

    [Fact]
    public async Task ACashClosingChainsOnTheLastOneAndKeepsItsReport()
    {
        using var pos = await PosDb.CreateAsync();
        var register = await pos.Registers.EnsureAsync(pos.RestaurantId);
        var start = Now.AddHours(-1);
        await SellAsync(pos);

        var closing = await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now, null!, " all fine ");
        var report = await pos.CashClosings.GetReportAsync(closing.Id);

        // Cash is 9.50, the pizza's price, rather than the 10.00 handed over, and the 0.80 tip is
        // reported separately from the 3.20 card sale.
        Assert.Equal((1L, 9.50m, 3.20m, 0.80m, 2), (report.ClosingNumber, report.Cash, report.Card, report.Tips, report.PaymentCount));
        Assert.Equal(("all fine", "Anna Admin", register.SerialNumber), (report.Comment, report.Operator, report.RegisterSerial));
        // Tax is taken out of gross: 9.50 × 7 / 107 = 0.6215, giving 0.62, and 3.20 × 19 / 119 =
        // 0.5109, giving 0.51.
        Assert.Equal([(7m, 9.50m, 0.62m), (19m, 3.20m, 0.51m)],
            report.TaxRows.OrderBy(r => r.Rate).Select(r => (r.Rate, r.Gross, r.Tax)));
        // A closing whose period ends where the previous one ended is expected to be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, closing.PeriodEndUtc));

        await SellAsync(pos);
        var next = await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now);
        Assert.Equal(2L, next.ClosingNumber);
        // The same start is passed again, yet the second closing is expected to begin exactly
        // where the first one ended.
        Assert.Equal(DateTime.SpecifyKind(closing.PeriodEndUtc, DateTimeKind.Utc), DateTime.SpecifyKind(next.PeriodStartUtc, DateTimeKind.Utc));
    }

    [Fact]
    public async Task BusinessReceiptsAreNumberedOncePerPayment()
    {
        using var pos = await PosDb.CreateAsync();
        await SellAsync(pos);
        // Ordering by amount gives a fixed order, so payments[0] refers to the same sale on every
        // run.
        var payments = await pos.Db.Payments.AsNoTracking().OrderBy(p => p.Amount).ToListAsync();

        var first = await pos.BusinessReceipts.CreateAsync(payments[0].Id, "Firma GmbH", "Weg 1", DateTime.Today);
        var second = await pos.BusinessReceipts.CreateAsync(payments[1].Id, "Firma GmbH", "Weg 1", DateTime.Today);
        // A second request for an already receipted payment returns the existing receipt, even
        // with other buyer details, and uses up no new invoice number.
        var again = await pos.BusinessReceipts.CreateAsync(payments[0].Id, "Other", "", DateTime.Today);

        Assert.Equal((1L, 2L), (first.InvoiceNumber, second.InvoiceNumber));
        Assert.Equal(first.Id, again.Id);
        Assert.Equal(first.Id, (await pos.BusinessReceipts.GetByPaymentIdAsync(payments[0].Id))!.Id);
    }

    [Fact]
    public async Task TheDsfinvkExportWritesItsTablesForADayWithSales()
    {
        using var pos = await PosDb.CreateAsync();
        var restaurant = await pos.Db.Restaurants.SingleAsync();
        // The export refuses to run unless a tax number or a VAT ID is present.
        restaurant.TaxNumber = "12/345/67890";
        await pos.Db.SaveChangesAsync();
        var register = await pos.Registers.EnsureAsync(pos.RestaurantId);
        var start = Now.AddHours(-1);
        await SellAsync(pos);
        await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now);

        var folder = Path.Combine(Directory.CreateTempSubdirectory("dsfinvk-").FullName, "export");
        try
        {
            // The trailing separator is trimmed by the export, so the ZIP is expected beside the
            // folder as folder + ".zip".
            var result = await pos.Dsfinvk.ExportAsync(pos.RestaurantId, start, Now.AddMinutes(1), folder + Path.DirectorySeparatorChar);

            Assert.Equal((2, 2, 1), (result.ExportedOrders, result.ExportedPayments, result.ExportedCashClosings));
            Assert.Equal(folder + ".zip", result.ZipFilePath);
            Assert.True(File.Exists(result.ZipFilePath));
            foreach (var table in new[] { "cashpointclosing", "transactions", "lines", "payment", "vat", "businesscases" })
                Assert.True(File.Exists(Path.Combine(folder, table + ".csv")), table);
            var transactions = File.ReadAllLines(Path.Combine(folder, "transactions.csv"));
            Assert.StartsWith("Z_KASSE_ID;Z_ERSTELLUNG;Z_NR;BON_ID", transactions[0]);
            // One header line plus one row for each of the two paid orders.
            Assert.Equal(3, transactions.Length);
            // The pizza's sales amount in German number format, with a decimal comma.
            Assert.Contains(";9,50", string.Join('\n', transactions));
        }
        finally
        {
            // Deletes the temporary parent, which holds both the export folder and the ZIP.
            Directory.Delete(Path.GetDirectoryName(folder)!, true);
        }
    }

    /// <summary>A cash order of a pizza (7 %) and a cola (19 %) with a cash tip, and a card order of two pizzas.</summary>
    private static async Task<(Order Mixed, Order Card)> SellMixedAsync(PosDb pos)
    {
        var mixed = await pos.OrderAsync(OrderType.TakeAway, 6);
        await pos.Orders.AddItemToOrderAsync(mixed.Id, new OrderItem { ProductId = (await pos.ProductAsync(11)).Id, Quantity = 1 });
        await pos.Payments.ProcessPaymentAsync(mixed.Id, PaymentMethod.Cash, 20.00m, new TipPaymentRequest(1.30m, TipRecipient.Employee));
        // Same pizza with quantity 2, paid by card without an amount, giving 2 × 9.50 = 19.00.
        var card = await pos.OrderAsync(OrderType.TakeAway, 6, 2);
        await pos.Payments.ProcessPaymentAsync(card.Id, PaymentMethod.Card);
        return (mixed, card);
    }

    [Fact]
    public async Task ADayWithCashBookEntriesClosesToItsExpectedCashAndTheNextClosingTakesOnlyTheNewPeriod()
    {
        using var pos = await PosDb.CreateAsync();
        var register = await pos.Registers.EnsureAsync(pos.RestaurantId);
        var start = Now.AddHours(-1);
        await SellMixedAsync(pos);
        await pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.OwnerIn, 50.00m, "change");
        await pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.Expense, 18.40m, "vegetables");
        var twice = await pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.Wage, 40.00m, "wage");
        // The reversed wage should leave CashOut at 18.40, the vegetables alone.
        await pos.CashBook.ReverseAsync(pos.RestaurantId, twice.Id, "booked twice");

        // As CashClosingWindow does: the cash book's totals of the period go into the count.
        var book = await pos.CashBook.GetTotalsAsync(pos.RestaurantId, start, Now);
        var first = await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now,
            new CashCountInput(100.00m, book.In, book.Out, 145.00m, "short"));
        var z = await pos.CashClosings.GetReportAsync(first.Id);

        // Expected: opening 100 + cash sales 12.70 + cash tip 1.30 + owner 50 − vegetables 18.40.
        var count = z.CashCount!;
        Assert.Equal((12.70m, 1.30m, 19.00m, 50.00m, 18.40m), (z.Cash, z.CashTips, z.Card, count.CashIn, count.CashOut));
        // 100 + 12.70 + 1.30 + 50 − 18.40 = 145.60 expected, against 145.00 counted, which is 0.60
        // short.
        Assert.Equal(145.60m, count.OpeningCash + z.Cash + z.CashTips + count.CashIn - count.CashOut);
        // Rows are split by payment method and rate. The card's 19.00 at 7 % gives 19 × 7 / 107 =
        // 1.243, so 1.24.
        Assert.Equal([("Card", 7m, 19.00m, 1.24m), ("Cash", 7m, 9.50m, 0.62m), ("Cash", 19m, 3.20m, 0.51m)],
            z.TaxRows.OrderBy(r => r.Method).ThenBy(r => r.Rate).Select(r => (r.Method, r.Rate, r.Gross, r.Tax)));
        Assert.Equal((0m, "short"), (z.UnallocatedGross, z.Comment));

        await pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.Expense, 5.00m, "bread");
        var cola = await pos.OrderAsync(OrderType.TakeAway, 11);
        await pos.Payments.ProcessPaymentAsync(cola.Id, PaymentMethod.Cash, 3.20m);
        var from = DateTime.SpecifyKind(first.PeriodEndUtc, DateTimeKind.Utc);
        // Starting at the first closing's end keeps the earlier cash book entries out of the
        // second count.
        var nextBook = await pos.CashBook.GetTotalsAsync(pos.RestaurantId, from, Now);
        var second = await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now,
            new CashCountInput(145.00m, nextBook.In, nextBook.Out, 143.20m, ""));
        var next = await pos.CashClosings.GetReportAsync(second.Id);

        // Only the new cola payment and the bread expense belong to the second period.
        Assert.Equal((2L, 1, 3.20m, 0m, 0m, 0m, 5.00m),
            (next.ClosingNumber, next.PaymentCount, next.Cash, next.Card, next.CashTips, next.CashCount!.CashIn, next.CashCount.CashOut));
        Assert.Equal(("Cash", 19m, 3.20m), Assert.Single(next.TaxRows) is var row ? (row.Method, row.Rate, row.Gross) : default);
    }

    [Fact]
    public async Task TheDsfinvkLineFileHasARowPerSaleLineAndTheClosingFileTheDaysTotals()
    {
        using var pos = await PosDb.CreateAsync();
        (await pos.Db.Restaurants.SingleAsync()).VatId = "DE123456789";
        await pos.Db.SaveChangesAsync();
        var register = await pos.Registers.EnsureAsync(pos.RestaurantId);
        var start = Now.AddHours(-1);
        var (mixed, card) = await SellMixedAsync(pos);
        var closing = await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now);

        var folder = Path.Combine(Directory.CreateTempSubdirectory("dsfinvk-").FullName, "export");
        try
        {
            await pos.Dsfinvk.ExportAsync(pos.RestaurantId, start, Now.AddMinutes(1), folder);

            var lines = File.ReadAllLines(Path.Combine(folder, "lines.csv")).Skip(1).Select(l => l.Split(';')).ToList();
            // Columns 3 and 4 hold the order ID and the line sequence, which restarts at 1 for
            // every order.
            Assert.Equal([(mixed.Id.ToString("N"), "1"), (mixed.Id.ToString("N"), "2"), (card.Id.ToString("N"), "1")],
                lines.Select(l => (l[3], l[4])).OrderBy(l => l.Item1 == card.Id.ToString("N")).ThenBy(l => l.Item2));
            // Column 17 is the quantity with three decimals and column 20 the unit price.
            Assert.Contains(lines, l => l[3] == card.Id.ToString("N") && l[17] == "2,000" && l[20] == "9,50");

            var closingRow = Assert.Single(File.ReadAllLines(Path.Combine(folder, "cashpointclosing.csv")).Skip(1)).Split(';');
            // 31.70 is 12.70 cash plus 19.00 card, so the 1.30 tip is expected in neither total,
            // and column 13 holds the VAT ID.
            Assert.Equal((closing.ClosingNumber.ToString(), "DE123456789", "31,70", "12,70"), (closingRow[2], closingRow[13], closingRow[14], closingRow[15]));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(folder)!, true);
        }
    }

    [Fact]
    public async Task AnOrderOpenedBeforeAClosingAndPaidAfterItIsExportedWithTheClosingOfItsPayment()
    {
        using var pos = await PosDb.CreateAsync();
        (await pos.Db.Restaurants.SingleAsync()).VatId = "DE123456789";
        await pos.Db.SaveChangesAsync();
        var register = await pos.Registers.EnsureAsync(pos.RestaurantId);
        var start = Now.AddHours(-1);
        var pizza = await pos.OrderAsync(OrderType.TakeAway, 6);
        // The first closing ends while the pizza is still unpaid, so it has no payment in its
        // period.
        await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now);
        var from = Now;
        await pos.Payments.ProcessPaymentAsync(pizza.Id, PaymentMethod.Cash, 10.00m);
        await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now);

        var folder = Path.Combine(Directory.CreateTempSubdirectory("dsfinvk-").FullName, "export");
        try
        {
            // Starting after the first closing selects only the second one. The pizza, created
            // before `from`, is still loaded through its payment.
            await pos.Dsfinvk.ExportAsync(pos.RestaurantId, from, Now.AddMinutes(1), folder);

            var transaction = Assert.Single(File.ReadAllLines(Path.Combine(folder, "transactions.csv")).Skip(1)).Split(';');
            Assert.Equal(pizza.Id.ToString("N"), transaction[3]);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(folder)!, true);
        }
    }
}
