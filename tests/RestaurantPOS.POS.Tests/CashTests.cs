using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class CashTests
{
    private static DateTime Now => DateTime.UtcNow;

    [Fact]
    public async Task CashBookEntriesAreNumberedAndAReversalCancelsOneOnce()
    {
        using var pos = await PosDb.CreateAsync();
        await pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.Deposit, 100.00m, "change float");
        var expense = await pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.Expense, 30.00m, " milk ");
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.CashBook.AddAsync(pos.RestaurantId, CashBookKind.Expense, 10.005m, "x"));

        var reversal = await pos.CashBook.ReverseAsync(pos.RestaurantId, expense.Id, "typo");
        Assert.Equal((3L, 30.00m), (reversal.Number, reversal.SignedAmount));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.CashBook.ReverseAsync(pos.RestaurantId, expense.Id, "again"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.CashBook.ReverseAsync(pos.RestaurantId, reversal.Id, "back"));

        var totals = await pos.CashBook.GetTotalsAsync(pos.RestaurantId, Now.AddHours(-1), Now.AddHours(1));
        Assert.Equal((100.00m, 0m, 100.00m, 3), (totals.In, totals.Out, totals.Net, totals.Entries));
        Assert.Equal("milk", (await pos.CashBook.GetAsync(pos.RestaurantId, Now.AddHours(-1), Now.AddHours(1)))[1].Reason);
    }

    /// <summary>A cash sale of a pizza (7 %) and a card sale of a cola (19 %).</summary>
    private static async Task SellAsync(PosDb pos)
    {
        var pizza = await pos.OrderAsync(OrderType.TakeAway, 6);
        await pos.Payments.ProcessPaymentAsync(pizza.Id, PaymentMethod.Cash, 10.00m);
        var cola = await pos.OrderAsync(OrderType.TakeAway, 11);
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

        Assert.Equal((1L, 9.50m, 3.20m, 0.80m, 2), (report.ClosingNumber, report.Cash, report.Card, report.Tips, report.PaymentCount));
        Assert.Equal(("all fine", "Anna Admin", register.SerialNumber), (report.Comment, report.Operator, report.RegisterSerial));
        Assert.Equal([(7m, 9.50m, 0.62m), (19m, 3.20m, 0.51m)],
            report.TaxRows.OrderBy(r => r.Rate).Select(r => (r.Rate, r.Gross, r.Tax)));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, closing.PeriodEndUtc));

        await SellAsync(pos);
        var next = await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now);
        Assert.Equal(2L, next.ClosingNumber);
        Assert.Equal(DateTime.SpecifyKind(closing.PeriodEndUtc, DateTimeKind.Utc), DateTime.SpecifyKind(next.PeriodStartUtc, DateTimeKind.Utc));
    }

    [Fact]
    public async Task BusinessReceiptsAreNumberedOncePerPayment()
    {
        using var pos = await PosDb.CreateAsync();
        await SellAsync(pos);
        var payments = await pos.Db.Payments.AsNoTracking().OrderBy(p => p.Amount).ToListAsync();

        var first = await pos.BusinessReceipts.CreateAsync(payments[0].Id, "Firma GmbH", "Weg 1", DateTime.Today);
        var second = await pos.BusinessReceipts.CreateAsync(payments[1].Id, "Firma GmbH", "Weg 1", DateTime.Today);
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
        restaurant.TaxNumber = "12/345/67890";
        await pos.Db.SaveChangesAsync();
        var register = await pos.Registers.EnsureAsync(pos.RestaurantId);
        var start = Now.AddHours(-1);
        await SellAsync(pos);
        await pos.CashClosings.CreateNextAsync(pos.RestaurantId, register.Id, start, Now);

        var folder = Path.Combine(Directory.CreateTempSubdirectory("dsfinvk-").FullName, "export");
        try
        {
            var result = await pos.Dsfinvk.ExportAsync(pos.RestaurantId, start, Now.AddMinutes(1), folder);

            Assert.Equal((2, 2, 1), (result.ExportedOrders, result.ExportedPayments, result.ExportedCashClosings));
            Assert.True(File.Exists(result.ZipFilePath));
            foreach (var table in new[] { "cashpointclosing", "transactions", "lines", "payment", "vat", "businesscases" })
                Assert.True(File.Exists(Path.Combine(folder, table + ".csv")), table);
            var transactions = File.ReadAllLines(Path.Combine(folder, "transactions.csv"));
            Assert.StartsWith("Z_KASSE_ID;Z_ERSTELLUNG;Z_NR;BON_ID", transactions[0]);
            Assert.Equal(3, transactions.Length);
            Assert.Contains(";9,50", string.Join('\n', transactions));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(folder)!, true);
        }
    }
}
