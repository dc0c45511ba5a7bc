/*
 * Builds a closing cash report for one restaurant over a half-open UTC window. Payments made in
 * the window are loaded first, then their orders with items and every payment for those orders.
 * Each order's tax groups and item sales are split across all of its payments, and only the shares
 * of in-window payments are kept. Payment totals, tax rows and product rows then go into one
 * snapshot, and any gross not matched by tax rows is reported as unallocated.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

internal static class CashReportSnapshotBuilder {
  public static async Task<CashReportSnapshot> BuildAsync(AppDbContext db, Guid restaurantId, DateTime fromUtc, DateTime toUtc) {
    var restaurant = await db.Restaurants.AsNoTracking().SingleAsync(r => r.Id == restaurantId);
    // The window includes fromUtc and excludes toUtc, so a payment made exactly at toUtc falls
    // into the next report.
    var payments = await db.Payments.AsNoTracking()
      .Join(db.Orders.AsNoTracking(), p => p.OrderId, o => o.Id, (p, o) => new { p, o })
      .Where(x => x.o.RestaurantId == restaurantId && x.p.PaidAt >= fromUtc && x.p.PaidAt < toUtc)
      .Select(x => x.p)
      .ToListAsync();
    var ids = payments.Select(p => p.OrderId).Distinct().ToList();
    var orders = await db.Orders.AsNoTracking().Include(o => o.Items).Where(o => ids.Contains(o.Id)).ToListAsync();
    // Orders are by PaidAt, then Id, so payment positions are stable. The amounts list, the
    // allocation results and the indices in selected all rely on this same order.
    var allPayments = await db.Payments.AsNoTracking().Where(p => ids.Contains(p.OrderId))
      .OrderBy(p => p.PaidAt).ThenBy(p => p.Id).ToListAsync();
    var currencies = payments.Select(p => p.CurrencyCode.ToUpperInvariant()).Distinct().ToList();
    // Currency codes are compared ignoring case. With no payments, the report currency falls back
    // to the restaurant's own currency.
    if (currencies.Count > 1) throw new InvalidOperationException("A closing report cannot combine different currencies without historical exchange rates.");
    // Tips covers every method, while CashTips covers cash only. SignedOrderCount counts distinct
    // orders that have a succeeded fiscal transaction with a non-empty signature and serial
    // number, from a provider other than the two no-op names.
    var snapshot = new CashReportSnapshot {
      RestaurantName = restaurant.Name, Address = restaurant.Address ?? "", TaxNumber = restaurant.TaxNumber ?? "",
      VatId = restaurant.VatId ?? "", Currency = currencies.SingleOrDefault() ?? restaurant.CurrencyCode,
      FromUtc = fromUtc, ToUtc = toUtc, Cash = payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount),
      Card = payments.Where(p => p.Method == PaymentMethod.Card).Sum(p => p.Amount),
      Tips = payments.Sum(p => p.TipAmount),
      CashTips = payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.TipAmount),
      PaymentCount = payments.Count, OrderCount = ids.Count,
      SignedOrderCount = await db.FiscalTransactions.AsNoTracking()
        .Where(f => ids.Contains(f.OrderId) && f.Status == FiscalTransactionStatus.Succeeded && f.SignatureValue != null && f.SignatureValue != ""
          && f.TseSerialNumber != null && f.TseSerialNumber != "" && f.Provider != "NO-OP"
          && f.Provider != "NoOp")
        .Select(f => f.OrderId).Distinct().CountAsync()
    };
    var selectedIds = payments.Select(p => p.Id).ToHashSet();
    var taxCalculator = new ReceiptTaxBreakdownCalculator(new TaxCalculator());
    var grossCalculator = new DiscountedSalesReportCalculator();
    foreach (var order in orders) {
      var paymentsForOrder = allPayments.Where(p => p.OrderId == order.Id).ToList();
      var amounts = paymentsForOrder.Select(p => p.Amount).ToList();
      var total = amounts.Sum();
      // Orders whose payments sum to zero or less are skipped. This keeps the ratio below from
      // dividing by zero, and their sales add to nothing here.
      if (total <= 0) continue;
      // The index i is the payment's position in paymentsForOrder, so it lines up with amounts and
      // with each allocation result.
      var selected = paymentsForOrder.Select((p, i) => (p, i)).Where(x => selectedIds.Contains(x.p.Id)).ToList();
      foreach (var group in taxCalculator.Calculate(order.Items, order.DiscountPercentage).TaxGroups) {
        var grossAllocation = CashReportAllocation.Allocate(group.GrossAmount, amounts);
        // Tax is split in proportion to the gross shares, so each row's net is simply gross minus
        // tax.
        var taxAllocation = CashReportAllocation.Allocate(group.TaxAmount, grossAllocation);
        foreach (var item in selected)
          snapshot.TaxRows.Add(new CashReportTaxRow(item.p.Method.ToString(), group.TaxRate, grossAllocation[item.i] - taxAllocation[item.i], taxAllocation[item.i], grossAllocation[item.i]));
      }
      var selectedTotal = selected.Sum(x => x.p.Amount);
      // For example, if an order is paid 30 before the window and 70 inside it, ratio is 0.7, and
      // two units of an item are reported as 1.4.
      var ratio = selectedTotal / total;
      foreach (var item in order.Items) {
        var itemAmounts = CashReportAllocation.Allocate(grossCalculator.CalculateItemSales(order, item), amounts);
        snapshot.Products.Add(new CashReportProductRow(item.ProductName, item.VariantLabel, item.Quantity * ratio, selected.Sum(x => itemAmounts[x.i])));
      }
    }
    // Per-order rows are merged by payment method and tax rate.
    snapshot.TaxRows = snapshot.TaxRows.GroupBy(x => (x.Method, x.Rate)).Select(g => new CashReportTaxRow(g.Key.Method, g.Key.Rate, g.Sum(x => x.Net), g.Sum(x => x.Tax), g.Sum(x => x.Gross))).ToList();
    snapshot.Products = snapshot.Products.GroupBy(x => (x.Name, x.Variant)).Select(g => new CashReportProductRow(g.Key.Name, g.Key.Variant, g.Sum(x => x.Quantity), g.Sum(x => x.Gross))).OrderBy(x => x.Name).ToList();
    // Tax rows may include payment methods other than cash and card, so this difference is not
    // limited to skipped orders.
    snapshot.UnallocatedGross = snapshot.Cash + snapshot.Card - snapshot.TaxRows.Sum(x => x.Gross);
    return snapshot;
  }
}
