using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

internal static class CashReportSnapshotBuilder
{
    // Aggregates a closing report's payments and sales over [fromUtc, toUtc).
    // All money stays the exact decimal persisted at payment time, and the cash
    // position is derived from the persisted payment rows themselves.
    public static async Task<CashReportSnapshot> BuildAsync(
        AppDbContext db, Guid restaurantId, DateTime fromUtc, DateTime toUtc)
    {
        // SingleAsync throws if the restaurant does not exist.
        var restaurant = await db.Restaurants.AsNoTracking().SingleAsync(r => r.Id == restaurantId);

        // Payments PAID in the window for this restaurant, minus any payment that has
        // a deletion audit entry. The exclusion set (voided payments) is loaded separately.
        var payments = await db.Payments.AsNoTracking()
            .Join(db.Orders.AsNoTracking(), p => p.OrderId, o => o.Id,
                (p, o) => new { p, o })
            .Where(x => x.o.RestaurantId == restaurantId
                        && x.p.PaidAt >= fromUtc && x.p.PaidAt < toUtc)
            .Select(x => x.p)
            .ToListAsync();
        var voidedSet = (await db.PaymentAuditEntries.AsNoTracking()
            .Where(a => a.RestaurantId == restaurantId
                        && a.Action == PaymentAuditAction.Voided)
            .Select(a => a.PaymentId).ToListAsync()).ToHashSet();
        // The voided set covers all time, but only voided payments inside the window are counted.
        // They are split off before any total is taken.
        var voided = payments.Where(p => voidedSet.Contains(p.Id)).ToList();
        payments = payments.Where(p => !voidedSet.Contains(p.Id)).ToList();
        var ids = payments.Select(p => p.OrderId).Distinct().ToList();

        // Tax/product split needs the items of every order touched in the window.
        var orders = await db.Orders.AsNoTracking()
            .Include(o => o.Items)
            .Where(o => ids.Contains(o.Id))
            .ToListAsync();

        // Loads every payment of the touched orders, including those outside the window, so each
        // order is split against everything paid on it. Ordering by PaidAt then Id fixes the index
        // that lines up amounts, gross and tax.
        var payed = await db.Payments.AsNoTracking()
            .Where(p => ids.Contains(p.OrderId))
            .OrderBy(p => p.PaidAt).ThenBy(p => p.Id)
            .ToListAsync();
        // Voided payments are dropped from the allocation basis, so the live payments of an order
        // share its full gross.
        var allocationPayments = payed.Where(p => !voidedSet.Contains(p.Id)).ToList();

        // A closing report has one currency. Refuse a mixed-currency window: summing
        // and labeling mixed rows in a single currency would be silently incorrect
        // (there are no historical exchange rates to convert with).
        var currencies = payments.Select(p => p.CurrencyCode.ToUpperInvariant()).Distinct().ToList();
        // Currency codes are compared case-insensitively. An empty window gives no currency, so
        // the restaurant's own code is used.
        if (currencies.Count > 1)
            throw new InvalidOperationException(
                "A closing report cannot combine different currencies without historical exchange rates.");

        var snapshot = new CashReportSnapshot
        {
            RestaurantName = restaurant.Name,
            Address = restaurant.Address ?? "",
            TaxNumber = restaurant.TaxNumber ?? "",
            VatId = restaurant.VatId ?? "",
            Currency = currencies.SingleOrDefault() ?? restaurant.CurrencyCode,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            Cash = payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount),
            Card = payments.Where(p => p.Method == PaymentMethod.Card).Sum(p => p.Amount),
            Tips = payments.Sum(p => p.TipAmount),
            // Only CASH tips are physically in the cash drawer; a card tip is
            // on the card terminal and settled by the bank.
            CashTips = payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.TipAmount),
            PaymentCount = payments.Count,
            OrderCount = ids.Count,
            VoidedCount = voided.Count,
            VoidedAmount = voided.Sum(p => p.Amount),
            Staff = payments
                .GroupBy(p => string.IsNullOrWhiteSpace(p.CreatedByName) ? "—" : p.CreatedByName.Trim())
                .Select(g => new CashReportStaffRow(g.Key, g.Count(),
                    g.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount),
                    g.Where(p => p.Method == PaymentMethod.Card).Sum(p => p.Amount),
                    g.Sum(p => p.TipAmount)))
                .OrderByDescending(x => x.Cash + x.Card)
                .ToList()
        };

        // Counts orders, not transactions, so several signed transactions on one order count once.
        // No-op providers and blank signatures or serials are not counted.
        var signedOrders = await db.FiscalTransactions.AsNoTracking()
            .Where(f => ids.Contains(f.OrderId)
                        && f.Status == FiscalTransactionStatus.Finished
                        && f.SignatureValue != null && f.SignatureValue != ""
                        && f.TseSerialNumber != null && f.TseSerialNumber != ""
                        && f.Provider != "NO-OP" && f.Provider != "NoOp")
            .Select(f => f.OrderId)
            .Distinct()
            .CountAsync();
        snapshot.SignedOrderCount = signedOrders;

        // Only payments made inside the report window contribute to the tax and product split.
        var selectedIds = payments.Select(p => p.Id).ToHashSet();

        var taxCalculator = new ReceiptTaxBreakdownCalculator(new TaxCalculator());
        var productsCalc = new DiscountedSalesReportCalculator();

        // Sale-level VAT split by payment method: each tax group's gross and tax amount
        // is allocated across the order's payments, and the shares of the payments in
        // this window are reported.
        foreach (var order in orders)
        {
            var pays = allocationPayments.Where(p => p.OrderId == order.Id).ToList();
            var amounts = pays.Select(p => p.Amount).ToList();
            var paid = amounts.Sum();
            // Skips orders with nothing live paid. This also keeps the share below from dividing
            // by zero.
            if (paid <= 0) continue;
            // Keeps each payment's position in pays, because Allocate results are read back by
            // that index.
            var forTax = pays
                .Select((p, i) => (p, i))
                .Where(x => selectedIds.Contains(x.p.Id))
                .ToList();

            foreach (var group in taxCalculator.Calculate(order.Items, order.DiscountPercentage).TaxGroups)
            {
                var gross = CashReportAllocation.Allocate(group.GrossAmount, amounts);
                // Tax is split in proportion to the gross shares rather than the raw amounts, so
                // each payment's tax follows its gross.
                var tax = CashReportAllocation.Allocate(group.TaxAmount, gross);
                foreach (var (p, i) in forTax)
                    snapshot.TaxRows.Add(new CashReportTaxRow(
                        p.Method.ToString(), group.TaxRate, gross[i] - tax[i], tax[i], gross[i]));
            }

            // Product quantities/totals by share of the order paid in this period.
            var share = forTax.Sum(x => x.p.Amount) / paid;
            // Example: an order paid 20 before the window and 10 inside it gives a share of 10/30,
            // so a quantity of 3 is reported as 1.
            foreach (var item in order.Items)
            {
                var perPay = CashReportAllocation.Allocate(productsCalc.CalculateItemSales(order, item), amounts);
                snapshot.Products.Add(new CashReportProductRow(
                    item.ProductName, item.VariantLabel, item.Quantity * share,
                    forTax.Sum(x => perPay[x.i])));
            }
        }

        // Aggregate into stable lines (method, rate, signed net/tax) and the grand totals.
        snapshot.TaxRows = snapshot.TaxRows
            .GroupBy(x => (x.Method, x.Rate))
            .Select(g => new CashReportTaxRow(g.Key.Method, g.Key.Rate,
                g.Sum(x => x.Net), g.Sum(x => x.Tax), g.Sum(x => x.Gross)))
            .ToList();

        snapshot.Products = snapshot.Products
            .GroupBy(x => (x.Name, x.Variant))
            .Select(g => new CashReportProductRow(g.Key.Name, g.Key.Variant,
                g.Sum(x => x.Quantity), g.Sum(x => x.Gross)))
            .OrderBy(x => x.Name).ToList();

        // Example: cash 100 plus card 50 against tax rows totalling 140 gross leaves 10
        // unallocated.
        snapshot.UnallocatedGross = snapshot.Cash + snapshot.Card
            - snapshot.TaxRows.Sum(x => x.Gross);

        return snapshot;
    }
}
