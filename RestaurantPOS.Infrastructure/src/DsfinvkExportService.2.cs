/*
 * Builds a DSFinV-K export for one restaurant and UTC window: it loads cash closings, orders and
 * payments, writes one CSV per schema table into the output directory, then zips that directory.
 * ExportAsync runs top to bottom and shares no state beyond the injected context and authorization
 * service. Most CSVs are built by looping over the loaded closings and placing each payment or
 * order in the closing whose half-open period contains its payment or cancellation time. Checks on
 * serial number, currency, tax rate and tax identifiers throw InvalidOperationException partway
 * through, so a failure can leave earlier CSVs on disk with no ZIP.
 */
using System.Globalization;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class DsfinvkExportService : IDsfinvkExportService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public DsfinvkExportService(
        AppDbContext context,
        IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// Requires a non-empty restaurant id, Reporting permission, access to that restaurant, both
    /// dates with Kind Utc, fromUtc strictly before toUtc and a non-blank directory. The result
    /// reports the normalised directory, the ZIP path beside it and the counts of what was loaded.
    /// </summary>
    public async Task<DsfinvkExportResult> ExportAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc, string outputDirectory, CancellationToken cancellationToken = default)
    {
        if (restaurantId == Guid.Empty) throw new ArgumentException("Restaurant is required.", nameof(restaurantId));
        // Both authorization checks run before the date and directory arguments are validated and
        // before any database read. A caller without access therefore fails here even when its
        // other arguments are also bad.
        _authorization.RequirePermission(AppPermission.Reporting);
        _authorization.RequireRestaurant(restaurantId);
        if (fromUtc.Kind != DateTimeKind.Utc || toUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("Export dates must be UTC.");
        if (fromUtc >= toUtc) throw new ArgumentException("The export start date must be earlier than the end date.");
        if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("Output directory is required.", nameof(outputDirectory));

        var restaurant = await _context.Restaurants.AsNoTracking().SingleOrDefaultAsync(x => x.Id == restaurantId, cancellationToken) ?? throw new InvalidOperationException("Restaurant was not found.");
        // When several active identities exist, the one created first is used for every row in
        // every file.
        var cashRegister = await _context.CashRegisterIdentities.AsNoTracking().Where(x => x.RestaurantId == restaurantId && x.IsActive).OrderBy(x => x.CreatedAtUtc).FirstOrDefaultAsync(cancellationToken) ?? throw new InvalidOperationException("An active cash register identity is required before DSFinV-K export.");
        // Closings are chosen by their end time in [fromUtc, toUtc) and numbered in ClosingNumber
        // order. A closing that starts before fromUtc is still included, which is why the payment
        // window below can reach further back.
        var cashClosings = await _context.CashClosings.AsNoTracking().Where(x => x.RestaurantId == restaurantId && x.PeriodEndUtc >= fromUtc && x.PeriodEndUtc < toUtc).OrderBy(x => x.ClosingNumber).ToListAsync(cancellationToken);
        // Append makes the sequence non-empty, so Min never throws. With no closings the start is
        // just fromUtc. For example, if fromUtc is midnight and the first closing began at 18:00
        // the evening before, payments from 18:00 onward are loaded.
        var paymentsFromUtc = cashClosings.Select(x => x.PeriodStartUtc).Append(fromUtc).Min();
        // Only Paid and Cancelled orders are loaded, and the window is half-open, [fromUtc,
        // toUtc). An order created exactly at toUtc belongs to the next export. Orders created
        // earlier are also loaded when they have a payment among the loaded payments.
        var orders = await _context.Orders.AsNoTracking().Include(x => x.Items).Where(x => x.RestaurantId == restaurantId && ((x.CreatedAt >= fromUtc && x.CreatedAt < toUtc) || _context.Payments.Any(p => p.OrderId == x.Id && p.PaidAt >= paymentsFromUtc && p.PaidAt < toUtc)) && (x.Status == OrderStatus.Paid || x.Status == OrderStatus.Cancelled)).OrderBy(x => x.CreatedAt).ThenBy(x => x.OrderNumber).ToListAsync(cancellationToken);
        var orderIds = orders.Select(x => x.Id).ToList();
        // Payments are filtered by PaidAt rather than by the order's creation time, starting at
        // the earliest selected closing's start. A payment can therefore belong to an order
        // created before fromUtc; such orders are loaded into `orders` as well.
        var payments = await _context.Payments.AsNoTracking().Join(_context.Orders.AsNoTracking(), payment => payment.OrderId, order => order.Id, (payment, order) => new { payment, order }).Where(x => x.order.RestaurantId == restaurantId && x.payment.PaidAt >= paymentsFromUtc && x.payment.PaidAt < toUtc).OrderBy(x => x.payment.PaidAt).Select(x => x.payment).ToListAsync(cancellationToken);
        var fiscalTransactions = await _context.FiscalTransactions.AsNoTracking().Where(x => x.RestaurantId == restaurantId && orderIds.Contains(x.OrderId)).OrderBy(x => x.CreatedAtUtc).ToListAsync(cancellationToken);
        _ = restaurant;
        _ = cashRegister;

        Directory.CreateDirectory(outputDirectory);
        // The serial number is checked only after the output directory exists. A serial longer
        // than 70 characters or containing '/' or '_' aborts before any CSV is written.
        if (cashRegister.SerialNumber.Length > 70 || cashRegister.SerialNumber.Contains('/') || cashRegister.SerialNumber.Contains('_')) throw new InvalidOperationException("Cash register serial number is not valid for DSFinV-K.");
        // One row per closing. Timestamps use a fixed ISO-like pattern with a literal Z under the
        // invariant culture. Null entries are columns this code leaves without a value.
        var cashRegisterRows = cashClosings.Select(closing => (IReadOnlyList<string>)new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), null, null, cashRegister.SerialNumber, cashRegister.SoftwareBrand, cashRegister.SoftwareVersion, restaurant.CurrencyCode, null }).ToList();
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "cashregister.csv"), DsfinvkSchema.CashRegister, cashRegisterRows, cancellationToken);
        var paymentRows = new List<IReadOnlyList<string>>();
        // Amounts use the de-DE culture, so 1234.5 formatted as "0.00" becomes "1234,50". The
        // pattern has no grouping, so no thousands separator appears. Timestamps and counters keep
        // the invariant culture.
        var culture = CultureInfo.GetCultureInfo("de-DE");
        foreach (var closing in cashClosings)
            foreach (var payment in payments.Where(x => x.PaidAt >= closing.PeriodStartUtc && x.PaidAt < closing.PeriodEndUtc).GroupBy(x => x.Method))
            {
                // Cash maps to "Bar"/"Cash" and every other method maps to "Unbar"/"Card". Card
                // and any other non-cash method share a single row per closing.
                var type = payment.Key == PaymentMethod.Cash ? "Bar" : "Unbar";
                var card = payment.Key == PaymentMethod.Cash ? "Cash" : "Card";
                // Sums every loaded payment in the closing window, whatever the status of its
                // order. For example, 20 and 15,50 in cash give one Bar row of "35,50".
                var amount = payment.Sum(x => x.Amount);
                paymentRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), type, card, amount.ToString("0.00", culture) });
            }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "payment.csv"), DsfinvkSchema.Payment, paymentRows, cancellationToken);
        var dataPaymentRows = new List<IReadOnlyList<string>>();
        foreach (var closing in cashClosings)
            foreach (var payment in payments.Where(x => x.PaidAt >= closing.PeriodStartUtc && x.PaidAt < closing.PeriodEndUtc))
            {
                // Any payment whose currency differs from the restaurant currency, ignoring case,
                // stops the export here. payment.csv has already been written by this point.
                if (!string.Equals(payment.CurrencyCode, restaurant.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("DSFinV-K export cannot calculate foreign-currency conversion because no historical exchange-rate snapshot is stored.");
                var type = payment.Method == PaymentMethod.Cash ? "Bar" : "Unbar";
                var card = payment.Method == PaymentMethod.Cash ? "Cash" : "Card";
                // The amount is written twice from the same value. The currency check above
                // guarantees that the payment currency and the base currency match.
                dataPaymentRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), payment.OrderId.ToString("N"), type, card, payment.CurrencyCode, payment.Amount.ToString("0.00", culture), payment.Amount.ToString("0.00", culture) });
            }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "datapayment.csv"), DsfinvkSchema.DataPayment, dataPaymentRows, cancellationToken);
        var transactionRows = new List<IReadOnlyList<string>>();
        foreach (var closing in cashClosings)
            foreach (var order in orders)
            {
                // Payments are sorted by PaidAt, so an order with several payments is reported at
                // its earliest loaded payment. A paid order with no loaded payment is skipped.
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);
                DateTime? reportingTime = null;
                string type;
                decimal salesAmount;
                if (order.Status == OrderStatus.Paid)
                {
                    if (payment is null) continue;
                    reportingTime = payment.PaidAt;
                    type = "Beleg";
                    salesAmount = order.TotalAmount;
                }
                else if (order.Status == OrderStatus.Cancelled)
                {
                    // Both checks run before the closing window test below. A cancelled order with
                    // a payment, or without CancelledAt, therefore aborts the export even when it
                    // falls in no closing. With zero closings these loops never run and nothing is
                    // checked.
                    if (payment is not null)
                        throw new InvalidOperationException("A cancelled order with a payment cannot be exported safely as AVBelegabbruch.");
                    if (order.CancelledAt is null)
                        throw new InvalidOperationException("Cancelled order has no cancellation timestamp.");
                    reportingTime = order.CancelledAt;
                    type = "AVBelegabbruch";
                    salesAmount = 0m;
                }
                else continue;

                // Assigns each order to the closing whose [PeriodStartUtc, PeriodEndUtc) contains
                // its reporting time. An order at exactly PeriodEndUtc goes to the next closing.
                if (reportingTime is null || reportingTime < closing.PeriodStartUtc || reportingTime >= closing.PeriodEndUtc)
                    continue;

                // ToUniversalTime leaves Utc values unchanged and converts Local or Unspecified
                // values from the machine's local zone before formatting. Cancelled orders carry a
                // sales amount of "0,00".
                transactionRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), order.Id.ToString("N"), order.OrderNumber.ToString(CultureInfo.InvariantCulture), type, null, null, null, order.CreatedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), reportingTime.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), null, null, salesAmount.ToString("0.00", culture), null, null, null, null, null, null, null, null, null });
            }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "transactions.csv"), DsfinvkSchema.Transactions, transactionRows, cancellationToken);
        var lineRows = new List<IReadOnlyList<string>>();
        foreach (var closing in cashClosings)
            foreach (var order in orders.Where(x => x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);
                // This is the same closing test on PaidAt that transactions.csv uses for paid
                // orders, so every order with line rows also has a Beleg row in the same closing.
                if (payment is null || payment.PaidAt < closing.PeriodStartUtc || payment.PaidAt >= closing.PeriodEndUtc) continue;
                // Numbering restarts at 1 for each order in each closing. itemamounts.csv and
                // lines_vat.csv number by walking the same loaded Items collection, so sequence N
                // names the same item in all three files.
                var sequence = 1;
                foreach (var item in order.Items)
                {
                    // Quantity uses three decimals in de-DE, so 2 becomes "2,000". The other fixed
                    // literals are written as they stand for every item.
                    lineRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), order.Id.ToString("N"), sequence.ToString(CultureInfo.InvariantCulture), null, item.ProductName, null, "Umsatz", null, null, "0", null, item.ProductId.ToString("N"), null, null, null, item.Quantity.ToString("0.000", culture), "1,000", "Stück", item.UnitPrice.ToString("0.00", culture) });
                    sequence++;
                }
            }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "lines.csv"), DsfinvkSchema.Lines, lineRows, cancellationToken);
        var itemAmountRows = new List<IReadOnlyList<string>>();
        var taxCalculator = new TaxCalculator();
        foreach (var closing in cashClosings)
            foreach (var order in orders.Where(x => x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);
                if (payment is null || payment.PaidAt < closing.PeriodStartUtc || payment.PaidAt >= closing.PeriodEndUtc) continue;
                var sequence = 1;
                foreach (var item in order.Items)
                {
                    // An item without a stored TaxRate aborts the export. The rate in force at
                    // sale time cannot be derived from the current product.
                    var taxRate = item.TaxRate ?? throw new InvalidOperationException("DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot.");
                    // Only 19 and 7 are accepted, mapped to tax keys "1" and "2". Any other rate,
                    // such as 0 or 16, throws.
                    var tax = taxRate switch { 19m => "1", 7m => "2", _ => throw new InvalidOperationException($"Unsupported DSFinV-K VAT rate: {taxRate}.") };
                    // The breakdown comes from the item's gross TotalPrice, not from UnitPrice.
                    // Amounts are written with five decimals, so a gross of 11.9 becomes
                    // "11,90000".
                    var breakdown = taxCalculator.CalculateFromGross(item.TotalPrice, taxRate);
                    itemAmountRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), order.Id.ToString("N"), sequence.ToString(CultureInfo.InvariantCulture), "base_amount", tax, breakdown.GrossAmount.ToString("0.00000", culture), breakdown.NetAmount.ToString("0.00000", culture), breakdown.TaxAmount.ToString("0.00000", culture) });
                    sequence++;
                }
            }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "itemamounts.csv"), DsfinvkSchema.ItemAmounts, itemAmountRows, cancellationToken);
        var lineVatRows = new List<IReadOnlyList<string>>();
        foreach (var closing in cashClosings)
            foreach (var order in orders.Where(x => x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);
                if (payment is null || payment.PaidAt < closing.PeriodStartUtc || payment.PaidAt >= closing.PeriodEndUtc) continue;
                var sequence = 1;
                foreach (var item in order.Items)
                {
                    var taxRate = item.TaxRate ?? throw new InvalidOperationException("DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot.");
                    var tax = taxRate switch { 19m => "1", 7m => "2", _ => throw new InvalidOperationException($"Unsupported DSFinV-K VAT rate: {taxRate}.") };
                    var breakdown = taxCalculator.CalculateFromGross(item.TotalPrice, taxRate);
                    lineVatRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), order.Id.ToString("N"), sequence.ToString(CultureInfo.InvariantCulture), tax, breakdown.GrossAmount.ToString("0.00000", culture), breakdown.NetAmount.ToString("0.00000", culture), breakdown.TaxAmount.ToString("0.00000", culture) });
                    sequence++;
                }
            }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "lines_vat.csv"), DsfinvkSchema.LinesVat, lineVatRows, cancellationToken);
        var transactionVatRows = new List<IReadOnlyList<string>>();
        foreach (var closing in cashClosings)
            foreach (var order in orders.Where(x => x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);
                if (payment is null || payment.PaidAt < closing.PeriodStartUtc || payment.PaidAt >= closing.PeriodEndUtc) continue;
                // The null check sits in the key selector, so it fires while the groups are
                // enumerated. Each order gets one row per distinct rate among its items.
                foreach (var group in order.Items.GroupBy(item => item.TaxRate ?? throw new InvalidOperationException("DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot.")))
                {
                    var tax = group.Key switch { 19m => "1", 7m => "2", _ => throw new InvalidOperationException($"Unsupported DSFinV-K VAT rate: {group.Key}.") };
                    // Group totals are sums of the per-item breakdowns, not one calculation on the
                    // summed gross. This keeps each group equal to the sum of its lines_vat.csv
                    // rows even when per-item rounding differs.
                    decimal gross = 0m, net = 0m, vat = 0m;
                    foreach (var item in group)
                    {
                        var breakdown = taxCalculator.CalculateFromGross(item.TotalPrice, group.Key);
                        gross += breakdown.GrossAmount;
                        net += breakdown.NetAmount;
                        vat += breakdown.TaxAmount;
                    }
                    transactionVatRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), order.Id.ToString("N"), tax, gross.ToString("0.00000", culture), net.ToString("0.00000", culture), vat.ToString("0.00000", culture) });
                }
            }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "transactions_vat.csv"), DsfinvkSchema.TransactionsVat, transactionVatRows, cancellationToken);
        var businessCaseRows = new List<IReadOnlyList<string>>();
        foreach (var closing in cashClosings)
        {
            // The dictionary is rebuilt for each closing, so totals never carry over between
            // closings.
            var rates = new Dictionary<decimal, (decimal Gross, decimal Net, decimal Vat)>();
            foreach (var order in orders.Where(x => x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);
                if (payment is null || payment.PaidAt < closing.PeriodStartUtc || payment.PaidAt >= closing.PeriodEndUtc) continue;
                foreach (var item in order.Items)
                {
                    var taxRate = item.TaxRate ?? throw new InvalidOperationException("DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot.");
                    if (taxRate is not (19m or 7m)) throw new InvalidOperationException($"Unsupported DSFinV-K VAT rate: {taxRate}.");
                    var breakdown = taxCalculator.CalculateFromGross(item.TotalPrice, taxRate);
                    // A missing key leaves previous as the default tuple (0, 0, 0), so the first
                    // item of a rate starts from zero. For example, items at 19% with gross 10 and
                    // 5 end as one entry with gross 15.
                    rates.TryGetValue(taxRate, out var previous);
                    rates[taxRate] = (previous.Gross + breakdown.GrossAmount, previous.Net + breakdown.NetAmount, previous.Vat + breakdown.TaxAmount);
                }
            }
            // Ascending order puts the 7% row before the 19% row. A closing with no paid orders
            // produces no rows.
            foreach (var rate in rates.OrderBy(x => x.Key))
            {
                var tax = rate.Key switch { 19m => "1", 7m => "2", _ => throw new InvalidOperationException($"Unsupported DSFinV-K VAT rate: {rate.Key}.") };
                businessCaseRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), "Umsatz", null, null, tax, rate.Value.Gross.ToString("0.00000", culture), rate.Value.Net.ToString("0.00000", culture), rate.Value.Vat.ToString("0.00000", culture) });
            }
        }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "businesscases.csv"), DsfinvkSchema.BusinessCases, businessCaseRows, cancellationToken);
        var vatRows = new List<IReadOnlyList<string>>();
        foreach (var closing in cashClosings)
        {
            // The set keeps one entry per rate sold in the closing. Rates that appear on no item
            // of that closing get no vat.csv row.
            var closingOrderRates = new HashSet<decimal>();
            foreach (var order in orders.Where(x => x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);
                if (payment is null || payment.PaidAt < closing.PeriodStartUtc || payment.PaidAt >= closing.PeriodEndUtc) continue;
                foreach (var item in order.Items)
                {
                    var taxRate = item.TaxRate ?? throw new InvalidOperationException("DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot.");
                    if (taxRate != 19m && taxRate != 7m) throw new InvalidOperationException($"Unsupported DSFinV-K VAT rate: {taxRate}.");
                    closingOrderRates.Add(taxRate);
                }
            }
            foreach (var rate in closingOrderRates.OrderBy(x => x))
            {
                var tax = rate switch { 19m => "1", 7m => "2", _ => throw new InvalidOperationException($"Unsupported DSFinV-K VAT rate: {rate}.") };
                var description = rate switch { 19m => "Allgemeiner Steuersatz", 7m => "ermäßigter Steuersatz", _ => throw new InvalidOperationException($"Unsupported DSFinV-K VAT rate: {rate}.") };
                // A closing with items at both rates yields "2", "7,00" and the reduced-rate
                // description, then "1", "19,00" and the general-rate description.
                vatRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), tax, rate.ToString("0.00", culture), description });
            }
        }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "vat.csv"), DsfinvkSchema.Vat, vatRows, cancellationToken);
        var cashPerCurrencyRows = new List<IReadOnlyList<string>>();
        // Groups are formed by exact currency code and ordered by that code. Each group must still
        // match the base currency case-insensitively, otherwise the export throws.
        foreach (var closing in cashClosings)
            foreach (var currency in payments.Where(payment => payment.PaidAt >= closing.PeriodStartUtc && payment.PaidAt < closing.PeriodEndUtc).GroupBy(payment => payment.CurrencyCode).OrderBy(x => x.Key))
            {
                if (!string.Equals(currency.Key, restaurant.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"DSFinV-K export cannot convert historical payment currency '{currency.Key}' to base currency '{restaurant.CurrencyCode}' because no historical exchange-rate snapshot exists.");
                var amount = currency.Sum(payment => payment.Amount);
                cashPerCurrencyRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), currency.Key, amount.ToString("0.00", culture) });
            }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "cash_per_currency.csv"), DsfinvkSchema.CashPerCurrency, cashPerCurrencyRows, cancellationToken);
        // This check runs after the earlier CSVs exist. Blank values for both Steuernummer and
        // USt-IdNr stop the export before cashpointclosing.csv, location.csv or the ZIP are
        // written.
        if (string.IsNullOrWhiteSpace(restaurant.TaxNumber) && string.IsNullOrWhiteSpace(restaurant.VatId)) throw new InvalidOperationException("DSFinV-K export requires either Steuernummer or USt-IdNr.");
        // Maps the stored two-letter country code, uppercased, to a three-letter code. Only DE, SY
        // and IQ are accepted.
        var countryCode = restaurant.CountryCode.ToUpperInvariant() switch { "DE" => "DEU", "SY" => "SYR", "IQ" => "IRQ", _ => throw new InvalidOperationException($"Unsupported DSFinV-K country code: {restaurant.CountryCode}.") };
        var cashPointClosingRows = new List<IReadOnlyList<string>>();
        foreach (var closing in cashClosings)
        {
            var closingPayments = payments.Where(payment => payment.PaidAt >= closing.PeriodStartUtc && payment.PaidAt < closing.PeriodEndUtc).ToList();
            foreach (var payment in closingPayments)
                if (!string.Equals(payment.CurrencyCode, restaurant.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"DSFinV-K cash closing cannot aggregate currency {payment.CurrencyCode} into {restaurant.CurrencyCode} because no historical exchange rate is stored.");
            // This uses the same reporting-time rule as transactions.csv but looks only at this
            // closing's payments and never throws. A cancelled order that has a payment gets no
            // reporting time and drops out.
            var closingOrders = orders.Select(order =>
            {
                var payment = closingPayments.FirstOrDefault(x => x.OrderId == order.Id);
                DateTime? reportingTime = null;
                if (order.Status == OrderStatus.Paid && payment is not null) reportingTime = payment.PaidAt;
                if (order.Status == OrderStatus.Cancelled && payment is null && order.CancelledAt is not null) reportingTime = order.CancelledAt;
                return new { order, reportingTime };
            }).Where(x => x.reportingTime is not null && x.reportingTime >= closing.PeriodStartUtc && x.reportingTime < closing.PeriodEndUtc).OrderBy(x => x.reportingTime).ThenBy(x => x.order.OrderNumber).ToList();
            // If the closing has no paid or cancelled orders in its window, both ids stay null.
            var transactionStart = closingOrders.Count == 0 ? null : closingOrders[0].order.Id.ToString("N");
            var transactionEnd = closingOrders.Count == 0 ? null : closingOrders[^1].order.Id.ToString("N");
            // cashTotal includes every method, and cashTotalInCash only Cash. For example, 30 cash
            // plus 20 card gives "50,00" and "30,00".
            var cashTotal = closingPayments.Sum(payment => payment.Amount);
            var cashTotalInCash = closingPayments.Where(payment => payment.Method == PaymentMethod.Cash).Sum(payment => payment.Amount);
            // Like the other files, this row uses the identity of the active register and formats
            // its timestamp and number with the invariant culture.
            cashPointClosingRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), null, "2.4", transactionStart, transactionEnd, restaurant.Name, null, null, null, countryCode, string.IsNullOrWhiteSpace(restaurant.TaxNumber) ? null : restaurant.TaxNumber.Trim(), string.IsNullOrWhiteSpace(restaurant.VatId) ? null : restaurant.VatId.Trim(), cashTotal.ToString("0.00", culture), cashTotalInCash.ToString("0.00", culture) });
        }
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "cashpointclosing.csv"), DsfinvkSchema.CashPointClosing, cashPointClosingRows, cancellationToken);
        var locationRows = new List<IReadOnlyList<string>>();
        countryCode = restaurant.CountryCode.ToUpperInvariant() switch { "DE" => "DEU", "SY" => "SYR", "IQ" => "IRQ", _ => throw new InvalidOperationException($"Unsupported DSFinV-K country code: {restaurant.CountryCode}.") };
        // One location row per closing, repeating the restaurant name, three-letter country code
        // and trimmed USt-IdNr. A blank USt-IdNr leaves that column null.
        foreach (var closing in cashClosings)
            locationRows.Add(new[] { cashRegister.Id.ToString("N"), closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), closing.ClosingNumber.ToString(CultureInfo.InvariantCulture), restaurant.Name, null, null, null, countryCode, string.IsNullOrWhiteSpace(restaurant.VatId) ? null : restaurant.VatId.Trim() });
        await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, "location.csv"), DsfinvkSchema.Location, locationRows, cancellationToken);
        // These five files are written with headers and an empty row list, so the bundle contains
        // every table file even though this code fills none of them.
        foreach (var (name, headers) in new[] { ("slaves.csv", DsfinvkSchema.Slaves), ("pa.csv", DsfinvkSchema.Pa), ("subitems.csv", DsfinvkSchema.SubItems), ("allocation_groups.csv", DsfinvkSchema.AllocationGroups), ("references.csv", DsfinvkSchema.References) })
            await DsfinvkCsvWriter.WriteAsync(Path.Combine(outputDirectory, name), headers, Array.Empty<IReadOnlyList<string>>(), cancellationToken);

        // Materialise the complete bundle as a ZIP archive only after every CSV has been
        // written successfully. Always zip the normalised export directory itself.
        var fullOutputDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory));
        // GetParent returns null for a root directory such as "C:\", which cannot hold a sibling
        // ZIP.
        var parentDirectory = Directory.GetParent(fullOutputDirectory)?.FullName;
        if (parentDirectory is null)
            throw new InvalidOperationException("DSFinV-K export directory must have a parent directory.");
        // The ZIP goes beside the directory, not inside it, so it cannot include itself. For
        // example, "/exports/run1/" trims to "/exports/run1" and produces "/exports/run1.zip".
        var zipFilePath = Path.Combine(
            parentDirectory,
            $"{Path.GetFileName(fullOutputDirectory)}.zip");
        // ZipFile.CreateFromDirectory throws if the destination file already exists. Deleting it
        // first lets a rerun of the same directory replace the previous archive.
        if (File.Exists(zipFilePath))
            File.Delete(zipFilePath);
        ZipFile.CreateFromDirectory(
            fullOutputDirectory,
            zipFilePath,
            CompressionLevel.Optimal,
            includeBaseDirectory: false);

        // ExportedPayments counts every loaded payment, including payments outside all closing
        // windows or on orders not in orders. CreatedAtUtc is taken when the result is built,
        // after the ZIP exists.
        return new DsfinvkExportResult { ExportDirectory = fullOutputDirectory, ZipFilePath = zipFilePath, ExportedOrders = orders.Count, ExportedPayments = payments.Count, ExportedCashClosings = cashClosings.Count, CreatedAtUtc = DateTime.UtcNow };
    }
}
