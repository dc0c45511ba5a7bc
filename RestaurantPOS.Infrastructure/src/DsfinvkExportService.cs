/*
 * Builds a DSFinV-K export for one restaurant. After checking input and access, it loads the
 * restaurant, its earliest-created active cash register identity, the cash closings whose period
 * ends inside the requested range, and the paid or cancelled orders and payments around them. Each
 * CSV section walks the closings in closing-number order and gives every payment, order or cash
 * book entry to the closing whose half-open period contains its timestamp. Sections are written
 * one at a time through DsfinvkCsvWriter, so a later failure leaves earlier files in the
 * directory. Last, the directory's contents are zipped into a sibling archive and counts are
 * returned.
 */
using System.Globalization;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Keeps no state besides the injected context and authorization service. Every export call queries
/// afresh and reads with AsNoTracking, so it never changes tracked entities.
/// </summary>
public sealed class DsfinvkExportService : IDsfinvkExportService
{
    /// <summary>
    /// Source for every query in the export; rows are only read, with tracking turned off.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Consulted once per export call, before any database query is issued.
    /// </summary>
    private readonly IAuthorizationService _authorization;

    /// <summary>
    /// Both dependencies are stored as given; nothing here checks them for null.
    /// </summary>
    public DsfinvkExportService(
        AppDbContext context,
        IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// Loads everything it needs in a few queries up front (cash book entries come later), then
    /// builds each section from those in-memory lists. Every timestamp test uses a half-open range
    /// [start, end), so a value equal to one closing's PeriodEndUtc belongs to the next closing and
    /// never to both.
    /// </summary>
    public async Task<DsfinvkExportResult> ExportAsync(
        Guid restaurantId,
        DateTime fromUtc,
        DateTime toUtc,
        string outputDirectory,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty is rejected before the authorization calls, so the restaurant check never
        // runs with an empty id.
        if (restaurantId == Guid.Empty)
        {
            throw new ArgumentException("Restaurant is required.", nameof(restaurantId));
        }

        // Both authorization calls run before any query is issued.
        _authorization.RequirePermission(AppPermission.ExportData);
        _authorization.RequireRestaurant(restaurantId);

        // Local or Unspecified kinds are refused, not converted. The values are compared as they
        // are against stored timestamps in every query below.
        if (fromUtc.Kind != DateTimeKind.Utc ||
            toUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Export dates must be UTC.");
        }

        // Equal bounds describe an empty range and are refused as well.
        if (fromUtc >= toUtc)
        {
            throw new ArgumentException(
                "The export start date must be earlier than the end date.");
        }

        // Only blank text is checked here; the path is created later and resolved to a full path
        // before zipping.
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new ArgumentException(
                "Output directory is required.",
                nameof(outputDirectory));
        }

        // SingleOrDefaultAsync throws if more than one restaurant row matches the id, and returns
        // null when none does.
        var restaurant = await _context.Restaurants
            .AsNoTracking()
            .SingleOrDefaultAsync(
                x => x.Id == restaurantId,
                cancellationToken);

        if (restaurant is null)
        {
            throw new InvalidOperationException(
                "Restaurant was not found.");
        }

        // When several active identities exist, the one created first is used. Its Id, formatted
        // as 32 hex digits without hyphens, fills the first column of every row in every section.
        var cashRegister = await _context.CashRegisterIdentities
            .AsNoTracking()
            .Where(x =>
                x.RestaurantId == restaurantId &&
                x.IsActive)
            .OrderBy(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);

        if (cashRegister is null)
        {
            throw new InvalidOperationException(
                "An active cash register identity is required before DSFinV-K export.");
        }

        // A closing is included when its period end lies in [fromUtc, toUtc); its start may lie
        // before fromUtc. Sorting by ClosingNumber fixes the row order of every section.
        var cashClosings = await _context.CashClosings
            .AsNoTracking()
            .Where(x =>
                x.RestaurantId == restaurantId &&
                x.PeriodEndUtc >= fromUtc &&
                x.PeriodEndUtc < toUtc)
            .OrderBy(x => x.ClosingNumber)
            .ToListAsync(cancellationToken);

        // With no closings, loadFromUtc stays fromUtc. Example: fromUtc at midnight and a closing
        // that runs from 22:00 the evening before to 02:00 give a loadFromUtc of 22:00 the evening
        // before, so that closing's early payments and orders are loaded too.
        var earliestClosingStart = cashClosings.Count == 0
            ? fromUtc
            : cashClosings.Min(x => x.PeriodStartUtc);
        var loadFromUtc = earliestClosingStart < fromUtc
            ? earliestClosingStart
            : fromUtc;

        // Orders are selected by creation time and payments by payment time, both over the
        // half-open range [loadFromUtc, toUtc), which reaches back to the earliest closing start.
        // An order created earlier is loaded too when it was paid inside that range.
        var orders = await _context.Orders
            .AsNoTracking()
            .Include(x => x.Items)
            .Where(x =>
                x.RestaurantId == restaurantId &&
                ((x.CreatedAt >= loadFromUtc &&
                  x.CreatedAt < toUtc) ||
                 _context.Payments.Any(p =>
                     p.OrderId == x.Id &&
                     p.PaidAt >= loadFromUtc &&
                     p.PaidAt < toUtc)) &&
                (
                    x.Status == OrderStatus.Paid ||
                    x.Status == OrderStatus.Cancelled))
            .OrderBy(x => x.CreatedAt)
            .ThenBy(x => x.OrderNumber)
            .ToListAsync(cancellationToken);

        // Used only to limit the fiscal transaction query to the loaded orders.
        var orderIds = orders.Select(x => x.Id).ToList();

        // The join to orders only filters by restaurant; the order's status is not tested, so a
        // payment whose order is missing from orders still reaches the payment sections and
        // ExportedPayments. Sorting by PaidAt makes each FirstOrDefault lookup below return an
        // order's earliest loaded payment.
        var payments = await _context.Payments
            .AsNoTracking()
            .Join(
                _context.Orders.AsNoTracking(),
                payment => payment.OrderId,
                order => order.Id,
                (payment, order) => new { payment, order })
            .Where(x =>
                x.order.RestaurantId == restaurantId &&
                x.payment.PaidAt >= loadFromUtc &&
                x.payment.PaidAt < toUtc)
            .OrderBy(x => x.payment.PaidAt)
            .Select(x => x.payment)
            .ToListAsync(cancellationToken);

        var fiscalTransactions = await _context.FiscalTransactions
            .AsNoTracking()
            .Where(x =>
                x.RestaurantId == restaurantId &&
                orderIds.Contains(x.OrderId))
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        _ = fiscalTransactions;
        _ = restaurant;
        _ = cashRegister;

        // CreateDirectory does nothing when the directory already exists. It runs before the
        // serial check below, so a refused serial still leaves the directory behind.
        Directory.CreateDirectory(outputDirectory);

        // A serial longer than 70 characters or containing '/' or '_' is refused; no other
        // characters are checked.
        if (cashRegister.SerialNumber.Length > 70 ||
            cashRegister.SerialNumber.Contains('/') ||
            cashRegister.SerialNumber.Contains('_'))
        {
            throw new InvalidOperationException(
                "Cash register serial number is not valid for DSFinV-K.");
        }

        // One cashregister row per closing, each repeating the same register data. Closing times
        // use the pattern yyyy-MM-ddTHH:mm:ssZ with a literal T and Z and the invariant culture.
        // Null entries are passed for columns the export has no value for.
        var cashRows = cashClosings
            .Select(c => (IReadOnlyList<string>)
            [
                cashRegister.Id.ToString("N"),
                c.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                c.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                null!,
                null!,
                cashRegister.SerialNumber,
                cashRegister.SoftwareBrand,
                cashRegister.SoftwareVersion,
                restaurant.CurrencyCode,
                null!
            ])
            .ToList();

        // Each section goes to a fixed file name with the header from the matching DsfinvkSchema
        // member.
        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "cashregister.csv"),
            DsfinvkSchema.CashRegister,
            cashRows,
            cancellationToken);

        var paymentRows = new List<IReadOnlyList<string>>();

        // German formatting uses a comma as decimal separator: 1234.5 with format 0.00 becomes
        // 1234,50, and the pattern adds no group separator.
        var germanCulture = CultureInfo.GetCultureInfo("de-DE");

        // Payments are assigned to closings by PaidAt. A loaded payment inside no closing's period
        // appears in no payment row.
        foreach (var closing in cashClosings)
        {
            var periodPayments = payments
                .Where(x =>
                    x.PaidAt >= closing.PeriodStartUtc &&
                    x.PaidAt < closing.PeriodEndUtc);

            // One row per payment method present in the closing. Example: cash payments of 10.00
            // and 5.50 and a card payment of 20.00 give a Bar/Cash row of 15,50 and an Unbar/Card
            // row of 20,00. Every non-cash method maps to Unbar/Card, so two different non-cash
            // methods give two separate Unbar/Card rows.
            foreach (var group in periodPayments.GroupBy(x => x.Method))
            {
                var type = group.Key == PaymentMethod.Cash
                    ? "Bar"
                    : "Unbar";

                var subType = group.Key == PaymentMethod.Cash
                    ? "Cash"
                    : "Card";

                // Amounts are summed as stored, with no currency check; the check comes only in
                // the next section.
                var amount = group.Sum(x => x.Amount);

                paymentRows.Add(
                [
                    cashRegister.Id.ToString("N"),
                    closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                    type,
                    subType,
                    amount.ToString("0.00", germanCulture)
                ]);
            }
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "payment.csv"),
            DsfinvkSchema.Payment,
            paymentRows,
            cancellationToken);

        // One row per payment here, unlike payment.csv, which sums by method.
        var dataPaymentRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            var periodPayments = payments
                .Where(x =>
                    x.PaidAt >= closing.PeriodStartUtc &&
                    x.PaidAt < closing.PeriodEndUtc);

            foreach (var payment in periodPayments)
            {
                // Currency codes are compared ignoring case. Any payment in another currency
                // inside a closing period stops the whole export, after cashregister.csv and
                // payment.csv are already written.
                if (!string.Equals(
                    payment.CurrencyCode,
                    restaurant.CurrencyCode,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "DSFinV-K export cannot calculate foreign-currency conversion because no historical exchange-rate snapshot is stored.");
                }

                var type = payment.Method == PaymentMethod.Cash
                    ? "Bar"
                    : "Unbar";

                var subType = payment.Method == PaymentMethod.Cash
                    ? "Cash"
                    : "Card";

                // The amount is written twice, once per amount column, with no conversion, since
                // the check above admits only payments in the restaurant's currency.
                dataPaymentRows.Add(
                [
                    cashRegister.Id.ToString("N"),
                    closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                    payment.OrderId.ToString("N"),
                    type,
                    subType,
                    payment.CurrencyCode,
                    payment.Amount.ToString("0.00", germanCulture),
                    payment.Amount.ToString("0.00", germanCulture)
                ]);
            }
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "datapayment.csv"),
            DsfinvkSchema.DataPayment,
            dataPaymentRows,
            cancellationToken);

        var transactionRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            // Every loaded order is tested against every closing. The status branch below picks
            // the timestamp that decides which closing, if any, gets the order.
            foreach (var order in orders)
            {
                // The earliest loaded payment of the order is used; further payments of the same
                // order are not consulted.
                var payment = payments
                    .FirstOrDefault(x => x.OrderId == order.Id);

                DateTime? effectiveAtUtc = null;
                string transactionType;
                decimal totalAmount;

                // A paid order is dated by its payment time and carries its full TotalAmount. A
                // paid order with no payment in the loaded range is skipped without error.
                if (order.Status == OrderStatus.Paid)
                {
                    if (payment is null)
                    {
                        continue;
                    }

                    effectiveAtUtc = payment.PaidAt;
                    transactionType = "Beleg";
                    totalAmount = order.TotalAmount;
                }
                else if (order.Status == OrderStatus.Cancelled)
                {
                    // A cancelled order must have no loaded payment and must have a CancelledAt
                    // value, otherwise the export stops. It is dated by CancelledAt and carries
                    // 0,00.
                    if (payment is not null)
                    {
                        throw new InvalidOperationException(
                            "A cancelled order with a payment cannot be exported safely as AVBelegabbruch.");
                    }

                    if (order.CancelledAt is null)
                    {
                        throw new InvalidOperationException(
                            "Cancelled order has no cancellation timestamp.");
                    }

                    effectiveAtUtc = order.CancelledAt.Value;
                    transactionType = "AVBelegabbruch";
                    totalAmount = 0m;
                }
                else
                {
                    // The orders query loads only Paid and Cancelled orders. This branch also
                    // keeps transactionType and totalAmount definitely assigned for the code after
                    // it.
                    continue;
                }

                // Every branch that reaches this test has set effectiveAtUtc, so the lifted
                // comparison always has a value to compare.
                if (effectiveAtUtc < closing.PeriodStartUtc ||
                    effectiveAtUtc >= closing.PeriodEndUtc)
                {
                    continue;
                }

                // The receipt number column holds the payment's ReceiptNumber for paid orders and
                // CancelledBonNumber for cancelled ones, falling back to OrderNumber when that
                // value is null. ToUniversalTime returns a Utc-kind value unchanged but shifts
                // Local or Unspecified values by the machine's offset.
                transactionRows.Add(
                [
                    cashRegister.Id.ToString("N"),
                    closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                    order.Id.ToString("N"),
                    ((order.Status == OrderStatus.Paid
                        ? payment?.ReceiptNumber
                        : order.CancelledBonNumber)
                    ?? order.OrderNumber)
                    .ToString(CultureInfo.InvariantCulture),
                    transactionType,
                    null!,
                    null!,
                    null!,
                    order.CreatedAt
                        .ToUniversalTime()
                        .ToString(
                            "yyyy-MM-dd'T'HH:mm:ss'Z'",
                            CultureInfo.InvariantCulture),
                    effectiveAtUtc.Value
                        .ToUniversalTime()
                        .ToString(
                            "yyyy-MM-dd'T'HH:mm:ss'Z'",
                            CultureInfo.InvariantCulture),
                    null!,
                    null!,
                    totalAmount.ToString("0.00", germanCulture),
                    null!,
                    null!,
                    null!,
                    null!,
                    null!,
                    null!,
                    null!,
                    null!,
                    null!
                ]);
            }
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "transactions.csv"),
            DsfinvkSchema.Transactions,
            transactionRows,
            cancellationToken);

        var lineRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            // Only paid orders whose earliest loaded payment falls in the closing contribute. The
            // same filter repeats in the item amount, line VAT, transaction VAT, business case and
            // VAT sections, so all of them cover the same orders.
            foreach (var order in orders.Where(x =>
                x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x =>
                    x.OrderId == order.Id);

                if (payment is null ||
                    payment.PaidAt < closing.PeriodStartUtc ||
                    payment.PaidAt >= closing.PeriodEndUtc)
                {
                    continue;
                }

                // Numbering restarts at 1 for each order and follows the order of order.Items.
                // Item amounts and line VAT number the same list the same way, so their line
                // numbers match these rows.
                var lineNumber = 1;

                foreach (var item in order.Items)
                {
                    // Quantity gets three decimals, so 2 becomes 2,000, and the unit price gets
                    // two. The article text comes from ArticleText; the other filled columns are
                    // fixed values.
                    lineRows.Add(
                    [
                        cashRegister.Id.ToString("N"),
                        closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                        closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                        order.Id.ToString("N"),
                        lineNumber.ToString(CultureInfo.InvariantCulture),
                        null!,
                        ArticleText(item),
                        null!,
                        "Umsatz",
                        null!,
                        null!,
                        "0",
                        null!,
                        item.ProductId.ToString("N"),
                        null!,
                        null!,
                        null!,
                        item.Quantity.ToString("0.000", germanCulture),
                        "1,000",
                        "Stück",
                        item.UnitPrice.ToString("0.00", germanCulture)
                    ]);

                    lineNumber++;
                }
            }
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "lines.csv"),
            DsfinvkSchema.Lines,
            lineRows,
            cancellationToken);

        // ------------------------------------------------------------------
        // DSFinV-K line item amounts.
        //
        // One base_amount row is written per order line.
        // ------------------------------------------------------------------
        var itemAmountRows = new List<IReadOnlyList<string>>();
        // One calculator instance serves the item amount, line VAT, transaction VAT and business
        // case sections.
        var taxCalculator = new TaxCalculator();

        foreach (var closing in cashClosings)
        {
            foreach (var order in orders.Where(x =>
                x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x =>
                    x.OrderId == order.Id);

                if (payment is null ||
                    payment.PaidAt < closing.PeriodStartUtc ||
                    payment.PaidAt >= closing.PeriodEndUtc)
                {
                    continue;
                }

                var lineNumber = 1;

                foreach (var item in order.Items)
                {
                    // Only 19 and 7 map to the codes 1 and 2. A missing rate or any other rate
                    // stops the export, and since this switch runs first, TaxRate.Value below is
                    // never read on null.
                    var vatCode = item.TaxRate switch
                    {
                        19m => "1",
                        7m => "2",
                        null => throw new InvalidOperationException(
                            "DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot."),
                        _ => throw new InvalidOperationException(
                            $"Unsupported DSFinV-K VAT rate: {item.TaxRate.Value}.")
                    };

                    // TotalPrice is passed as the gross amount of the whole line. The returned
                    // gross, net and tax are written with five decimals, so 1.5 becomes 1,50000.
                    var calculation = taxCalculator.CalculateFromGross(
                        item.TotalPrice,
                        item.TaxRate.Value);

                    itemAmountRows.Add(
                    [
                        cashRegister.Id.ToString("N"),
                        closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                        closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                        order.Id.ToString("N"),
                        lineNumber.ToString(CultureInfo.InvariantCulture),
                        "base_amount",
                        vatCode,
                        calculation.GrossAmount.ToString("0.00000", germanCulture),
                        calculation.NetAmount.ToString("0.00000", germanCulture),
                        calculation.TaxAmount.ToString("0.00000", germanCulture)
                    ]);

                    lineNumber++;
                }
            }
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "itemamounts.csv"),
            DsfinvkSchema.ItemAmounts,
            itemAmountRows,
            cancellationToken);

        var linesVatRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            foreach (var order in orders.Where(x => x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);

                if (payment is null ||
                    payment.PaidAt < closing.PeriodStartUtc ||
                    payment.PaidAt >= closing.PeriodEndUtc)
                {
                    continue;
                }

                var lineNumber = 1;

                foreach (var item in order.Items)
                {
                    // Same rate rules as in the item amounts; these rows carry the same amounts
                    // without the base_amount type column.
                    var vatCode = item.TaxRate switch
                    {
                        19m => "1",
                        7m => "2",
                        null => throw new InvalidOperationException(
                            "DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot."),
                        _ => throw new InvalidOperationException(
                            $"Unsupported DSFinV-K VAT rate: {item.TaxRate.Value}.")
                    };

                    var calculation = taxCalculator.CalculateFromGross(
                        item.TotalPrice,
                        item.TaxRate.Value);

                    linesVatRows.Add(
                    [
                        cashRegister.Id.ToString("N"),
                        closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                        closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                        order.Id.ToString("N"),
                        lineNumber.ToString(CultureInfo.InvariantCulture),
                        vatCode,
                        calculation.GrossAmount.ToString("0.00000", germanCulture),
                        calculation.NetAmount.ToString("0.00000", germanCulture),
                        calculation.TaxAmount.ToString("0.00000", germanCulture)
                    ]);

                    lineNumber++;
                }
            }
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "lines_vat.csv"),
            DsfinvkSchema.LinesVat,
            linesVatRows,
            cancellationToken);

        var transactionsVatRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            foreach (var order in orders.Where(x => x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);

                if (payment is null ||
                    payment.PaidAt < closing.PeriodStartUtc ||
                    payment.PaidAt >= closing.PeriodEndUtc)
                {
                    continue;
                }

                // Items are grouped by rate, and the key selector itself throws on a missing rate
                // as soon as the groups are enumerated.
                foreach (var group in order.Items.GroupBy(item =>
                    item.TaxRate ?? throw new InvalidOperationException(
                        "DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot.")))
                {
                    // The null case is handled by the key selector, so only the 19 and 7 check
                    // remains here.
                    var vatCode = group.Key switch
                    {
                        19m => "1",
                        7m => "2",
                        _ => throw new InvalidOperationException(
                            $"Unsupported DSFinV-K VAT rate: {group.Key}.")
                    };

                    // Summing the per-line results makes each row equal the sum of that order's
                    // lines_vat rows at the same rate.
                    decimal gross = 0;
                    decimal net = 0;
                    decimal tax = 0;

                    foreach (var item in group)
                    {
                        var calculation = taxCalculator.CalculateFromGross(
                            item.TotalPrice,
                            group.Key);

                        gross += calculation.GrossAmount;
                        net += calculation.NetAmount;
                        tax += calculation.TaxAmount;
                    }

                    transactionsVatRows.Add(
                    [
                        cashRegister.Id.ToString("N"),
                        closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                        closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                        order.Id.ToString("N"),
                        vatCode,
                        gross.ToString("0.00000", germanCulture),
                        net.ToString("0.00000", germanCulture),
                        tax.ToString("0.00000", germanCulture)
                    ]);
                }
            }
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "transactions_vat.csv"),
            DsfinvkSchema.TransactionsVat,
            transactionsVatRows,
            cancellationToken);

        var businessCaseRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            // Totals per VAT rate add up across all qualifying orders of one closing and start
            // empty again for the next closing.
            var totalsByVat =
                new Dictionary<decimal, (decimal Gross, decimal Net, decimal Tax)>();

            foreach (var order in orders.Where(x =>
                x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x =>
                    x.OrderId == order.Id);

                if (payment is null ||
                    payment.PaidAt < closing.PeriodStartUtc ||
                    payment.PaidAt >= closing.PeriodEndUtc)
                {
                    continue;
                }

                foreach (var item in order.Items)
                {
                    if (!item.TaxRate.HasValue)
                    {
                        throw new InvalidOperationException(
                            "DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot.");
                    }

                    var vatRate = item.TaxRate.Value;

                    // Rates are checked per item here; the code switch further down meets only 19
                    // and 7.
                    if (vatRate != 19m && vatRate != 7m)
                    {
                        throw new InvalidOperationException(
                            $"Unsupported DSFinV-K VAT rate: {vatRate}.");
                    }
                    var calculation = taxCalculator.CalculateFromGross(
                        item.TotalPrice,
                        vatRate);

                    // For a missing key TryGetValue leaves existing as the default tuple (0, 0,
                    // 0), so the first item at a rate starts the sum from zero.
                    totalsByVat.TryGetValue(vatRate, out var existing);

                    totalsByVat[vatRate] = (
                        existing.Gross + calculation.GrossAmount,
                        existing.Net + calculation.NetAmount,
                        existing.Tax + calculation.TaxAmount);
                }
            }

            // Ordering by rate puts 7 before 19, so the code 2 row comes before the code 1 row
            // within each closing.
            foreach (var total in totalsByVat.OrderBy(x => x.Key))
            {
                var vatCode = total.Key switch
                {
                    19m => "1",
                    7m => "2",
                    _ => throw new InvalidOperationException(
                        $"Unsupported DSFinV-K VAT rate: {total.Key}.")
                };

                businessCaseRows.Add(
                [
                    cashRegister.Id.ToString("N"),
                    closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                    "Umsatz",
                    null!,
                    null!,
                    vatCode,
                    total.Value.Gross.ToString("0.00000", germanCulture),
                    total.Value.Net.ToString("0.00000", germanCulture),
                    total.Value.Tax.ToString("0.00000", germanCulture)
                ]);
            }
        }

        // Cash book entries are loaded only when closings exist, over the span from the earliest
        // closing start to the latest closing end.
        if (cashClosings.Count > 0)
        {
            var firstStart = cashClosings.Min(x => x.PeriodStartUtc);
            var lastEnd = cashClosings.Max(x => x.PeriodEndUtc);

            var cashBookEntries = await _context.CashBookEntries
                .AsNoTracking()
                .Where(x =>
                    x.RestaurantId == restaurantId &&
                    x.CreatedAtUtc >= firstStart &&
                    x.CreatedAtUtc < lastEnd)
                .ToListAsync(cancellationToken);

            foreach (var closing in cashClosings)
            {
                // Entries are summed by Kind within each closing, in the enum's numeric order. The
                // Kind name fills the business case type column.
                foreach (var group in cashBookEntries
                    .Where(x =>
                        x.CreatedAtUtc >= closing.PeriodStartUtc &&
                        x.CreatedAtUtc < closing.PeriodEndUtc)
                    .GroupBy(x => x.Kind)
                    .OrderBy(x => (int)x.Key))
                {
                    // SignedAmount is summed as stored, so opposite signs cancel out. The sum
                    // fills both gross and net, tax is 0 and the VAT code is the fixed 5.
                    var amount = group.Sum(x => x.SignedAmount);
                    var moneyAmount = amount.ToString("0.00000", germanCulture);

                    businessCaseRows.Add(
                    [
                        cashRegister.Id.ToString("N"),
                        closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                        closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                        group.Key.ToString(),
                        null!,
                        null!,
                        "5",
                        moneyAmount,
                        moneyAmount,
                        0m.ToString("0.00000", germanCulture)
                    ]);
                }
            }
        }

        // Sales rows of every closing come first in the file, followed by all cash book rows.
        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "businesscases.csv"),
            DsfinvkSchema.BusinessCases,
            businessCaseRows,
            cancellationToken);

        var vatRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            // A set, so each rate used in the closing gives one row however many items carry it.
            var vatRates = new HashSet<decimal>();

            foreach (var order in orders.Where(x => x.Status == OrderStatus.Paid))
            {
                var payment = payments.FirstOrDefault(x => x.OrderId == order.Id);

                if (payment is null ||
                    payment.PaidAt < closing.PeriodStartUtc ||
                    payment.PaidAt >= closing.PeriodEndUtc)
                {
                    continue;
                }

                foreach (var item in order.Items)
                {
                    if (!item.TaxRate.HasValue)
                    {
                        throw new InvalidOperationException(
                            "DSFinV-K export cannot determine VAT for a legacy order item without a historical TaxRate snapshot.");
                    }

                    if (item.TaxRate.Value != 19m &&
                        item.TaxRate.Value != 7m)
                    {
                        throw new InvalidOperationException(
                            $"Unsupported DSFinV-K VAT rate: {item.TaxRate.Value}.");
                    }

                    vatRates.Add(item.TaxRate.Value);
                }
            }

            // Rates are listed in ascending order; 19 is written as 19,00 and 7 as 7,00.
            foreach (var rate in vatRates.OrderBy(x => x))
            {
                var vatCode = rate switch
                {
                    19m => "1",
                    7m => "2",
                    _ => throw new InvalidOperationException(
                        $"Unsupported DSFinV-K VAT rate: {rate}.")
                };

                var description = rate switch
                {
                    19m => "Allgemeiner Steuersatz",
                    7m => "ermäßigter Steuersatz",
                    _ => throw new InvalidOperationException(
                        $"Unsupported DSFinV-K VAT rate: {rate}.")
                };

                    vatRows.Add(
                    [
                        cashRegister.Id.ToString("N"),
                        closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                        closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                        vatCode,
                        rate.ToString("0.00", germanCulture),
                        description
                ]);
            }
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "vat.csv"),
            DsfinvkSchema.Vat,
            vatRows,
            cancellationToken);

        var cashPerCurrencyRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            var periodPayments = payments
                .Where(x =>
                    x.PaidAt >= closing.PeriodStartUtc &&
                    x.PaidAt < closing.PeriodEndUtc)
                .ToList();

            // Grouping uses the exact currency text while the check ignores case, so codes that
            // differ only in case form separate rows.
            foreach (var currencyGroup in periodPayments
                .GroupBy(payment => payment.CurrencyCode)
                .OrderBy(x => x.Key))
            {
                if (!string.Equals(
                    currencyGroup.Key,
                    restaurant.CurrencyCode,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"DSFinV-K export cannot convert historical payment currency '{currencyGroup.Key}' to base currency '{restaurant.CurrencyCode}' because no historical exchange-rate snapshot exists.");
                }

                // Each currency total is a plain sum of the stored payment amounts, written with
                // two decimals.
                var currencyTotal = currencyGroup.Sum(x => x.Amount);

                cashPerCurrencyRows.Add(
                [
                    cashRegister.Id.ToString("N"),
                    closing.CreatedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                    currencyGroup.Key,
                    currencyTotal.ToString("0.00", germanCulture)
                ]);
            }
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "cash_per_currency.csv"),
            DsfinvkSchema.CashPerCurrency,
            cashPerCurrencyRows,
            cancellationToken);

        // Checked only here, after the eleven sections above are already on disk.
        if (string.IsNullOrWhiteSpace(restaurant.TaxNumber) &&
            string.IsNullOrWhiteSpace(restaurant.VatId))
        {
            throw new InvalidOperationException(
                "DSFinV-K export requires either Steuernummer or USt-IdNr.");
        }

        // DE, SY and IQ map to three-letter codes after upper-casing; any other code stops the
        // export.
        var countryCode = restaurant.CountryCode.ToUpperInvariant() switch
        {
            "DE" => "DEU",
            "SY" => "SYR",
            "IQ" => "IRQ",
            _ => throw new InvalidOperationException(
                $"Unsupported DSFinV-K country code: {restaurant.CountryCode}.")
        };

        var cashPointClosingRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            var closingPayments = payments
                .Where(x =>
                    x.PaidAt >= closing.PeriodStartUtc &&
                    x.PaidAt < closing.PeriodEndUtc)
                .ToList();

            // Payments in another currency cannot be summed without a
            // historical exchange rate, so the export is refused.
            foreach (var payment in closingPayments)
            {
                if (!string.Equals(
                    payment.CurrencyCode,
                    restaurant.CurrencyCode,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"DSFinV-K cash closing cannot aggregate currency {payment.CurrencyCode} into {restaurant.CurrencyCode} " +
                        "because no historical exchange rate is stored.");
                }
            }

            // Completion time is the payment time for a paid order with a payment in this closing,
            // and CancelledAt for a cancelled order without one; orders with neither are dropped.
            // Sorting by that time, then by OrderNumber, picks the first and last order ids.
            var completedOrders = orders
                .Select(order =>
                {
                    var orderPayment = closingPayments
                        .FirstOrDefault(x => x.OrderId == order.Id);

                    DateTime? completedAt = null;

                    if (order.Status == OrderStatus.Paid &&
                        orderPayment is not null)
                    {
                        completedAt = orderPayment.PaidAt;
                    }

                    if (order.Status == OrderStatus.Cancelled &&
                        orderPayment is null &&
                        order.CancelledAt.HasValue)
                    {
                        completedAt = order.CancelledAt.Value;
                    }

                    return new
                    {
                        Order = order,
                        CompletedAt = completedAt
                    };
                })
                .Where(item =>
                    item.CompletedAt.HasValue &&
                    item.CompletedAt.Value >= closing.PeriodStartUtc &&
                    item.CompletedAt.Value < closing.PeriodEndUtc)
                .OrderBy(item => item.CompletedAt)
                .ThenBy(item => item.Order.OrderNumber)
                .ToList();

            // Both transaction numbers are null when the closing has no completed order.
            var firstTransactionNumber = completedOrders.Count == 0
                ? null
                : completedOrders[0].Order.Id.ToString("N");

            var lastTransactionNumber = completedOrders.Count == 0
                ? null
                : completedOrders[^1].Order.Id.ToString("N");

            // The total covers every payment in the closing whatever the order's status; the cash
            // amount covers only payments whose Method is Cash.
            var totalAmount = closingPayments.Sum(x => x.Amount);

            var cashAmount = closingPayments
                .Where(x => x.Method == PaymentMethod.Cash)
                .Sum(x => x.Amount);

            // Tax number and VAT id are trimmed, and a blank one is passed as null. The check
            // above ensures that at least one of them is present.
            cashPointClosingRows.Add(
            [
                cashRegister.Id.ToString("N"),
                closing.CreatedAtUtc
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                null!,
                "2.4",
                firstTransactionNumber!,
                lastTransactionNumber!,
                restaurant.Name,
                null!,
                null!,
                null!,
                countryCode,
                string.IsNullOrWhiteSpace(restaurant.TaxNumber)
                    ? null!
                    : restaurant.TaxNumber.Trim(),
                string.IsNullOrWhiteSpace(restaurant.VatId)
                    ? null!
                    : restaurant.VatId.Trim(),
                totalAmount.ToString("0.00", germanCulture),
                cashAmount.ToString("0.00", germanCulture)
            ]);
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "cashpointclosing.csv"),
            DsfinvkSchema.CashPointClosing,
            cashPointClosingRows,
            cancellationToken);

        // Same mapping as for the closing rows. Location rows carry the VAT id but not the tax
        // number.
        var countryCode2 = restaurant.CountryCode.ToUpperInvariant() switch
        {
            "DE" => "DEU",
            "SY" => "SYR",
            "IQ" => "IRQ",
            _ => throw new InvalidOperationException(
                $"Unsupported DSFinV-K country code: {restaurant.CountryCode}.")
        };

        var locationRows = new List<IReadOnlyList<string>>();

        foreach (var closing in cashClosings)
        {
            locationRows.Add(
            [
                cashRegister.Id.ToString("N"),
                closing.CreatedAtUtc
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                closing.ClosingNumber.ToString(CultureInfo.InvariantCulture),
                restaurant.Name,
                null!,
                null!,
                null!,
                countryCode2,
                string.IsNullOrWhiteSpace(restaurant.VatId)
                    ? null!
                    : restaurant.VatId.Trim()
            ]);
        }

        await DsfinvkCsvWriter.WriteAsync(
            Path.Combine(outputDirectory, "location.csv"),
            DsfinvkSchema.Location,
            locationRows,
            cancellationToken);

        // ------------------------------------------------------------------
        // Remaining DSFinV-K 2.4 sections.
        //
        // These sections carry no data and are written as header-only files.
        // ------------------------------------------------------------------
        var emptySections = new[]
        {
            ("slaves.csv", DsfinvkSchema.Slaves),
            ("pa.csv", DsfinvkSchema.Pa),
            ("subitems.csv", DsfinvkSchema.SubItems),
            ("allocation_groups.csv", DsfinvkSchema.AllocationGroups),
            ("references.csv", DsfinvkSchema.References)
        };

        foreach (var (fileName, header) in emptySections)
        {
            await DsfinvkCsvWriter.WriteAsync(
                Path.Combine(outputDirectory, fileName),
                header,
                [],
                cancellationToken);
        }

        // The full path resolves a relative output directory, without a trailing separator so its
        // parent is the folder above it. A root directory has no parent and is rejected below.
        var exportDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory));
        var parentDirectory = Directory.GetParent(exportDirectory)?.FullName
            ?? throw new InvalidOperationException(
                "DSFinV-K export directory must have a parent directory.");
        // For an output directory exports/run1/ the archive becomes exports/run1.zip next to it,
        // outside the folder being zipped.
        var zipPath = Path.Combine(
            parentDirectory,
            Path.GetFileName(exportDirectory) + ".zip");

        // CreateFromDirectory throws when the destination file already exists, so an archive from
        // an earlier run is deleted first.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        // With includeBaseDirectory false, the CSV files sit at the archive root. Any other files
        // already in the directory are archived too.
        ZipFile.CreateFromDirectory(
            exportDirectory,
            zipPath,
            CompressionLevel.Optimal,
            includeBaseDirectory: false);

        // Counts are taken from the loaded lists, not from rows written. CreatedAtUtc is read
        // after the archive is complete.
        return new DsfinvkExportResult
        {
            ExportDirectory = exportDirectory,
            ZipFilePath = zipPath,
            ExportedOrders = orders.Count,
            ExportedPayments = payments.Count,
            ExportedCashClosings = cashClosings.Count,
            CreatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Joins the product name, a trimmed variant label and the add-ons into one line. Example:
    /// "Pizza", variant " large " and add-ons "cheese, ham" give "Pizza large (+ cheese, + ham)".
    /// </summary>
    private static string ArticleText(OrderItem item)
    {
        var text = item.ProductName;

        if (!string.IsNullOrWhiteSpace(item.VariantLabel))
        {
            text += " " + item.VariantLabel.Trim();
        }

        // A blank add-on text adds nothing. Otherwise each ", " separator becomes ", + ", so every
        // add-on after the first gets its own plus sign.
        if (!string.IsNullOrWhiteSpace(item.AddOns))
        {
            text += " (+ " + item.AddOns.Replace(", ", ", + ") + ")";
        }

        return text;
    }
}
