/*
 * Builds the admin analytics report for a date range by running raw SQL against the database
 * behind the Entity Framework context. GetAsync first ensures the schema exists, including the
 * refund tables. It then opens one SqlConnection from the context's connection string and runs
 * each Load query in turn on it, mapping reader rows into report records. Menu rows are loaded
 * before the summary because their summed cost becomes the summary's cost figure, and
 * classification runs on those same rows. Alerts are derived last, in memory, from the summary,
 * staff and inventory results.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Infrastructure.Data;
using System.Collections.Concurrent;

namespace RestaurantPOS.Client.Helpers;

public sealed class AdminAnalyticsService : IAdminAnalyticsService
{
    private static readonly ConcurrentDictionary<string, CacheEntry> Cache = new();
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(2);
    private readonly RestaurantDbContext _db;
    private readonly IRestaurantOperationsService _operations;

    public AdminAnalyticsService(
        RestaurantDbContext db,
        IRestaurantOperationsService operations)
    {
        _db = db;
        _operations = operations;
    }

    public async Task<AdminAnalyticsResult> GetAsync(DateTime from, DateTime to)
    {
        // Both schema checks run before any SQL because the queries read tables such as Refunds,
        // RefundItems and OrderOperationalDetails directly.
        await _operations.EnsureSchemaAsync();
        await RefundSchema.EnsureAsync(_db);

        var connectionString = _db.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException("No existe una conexión activa.");

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        // The menu has to load before the summary: the sum of every menu row's Cost is passed in
        // as the summary's cost, so gross profit there matches the product-level costing.
        var menuBase = await LoadMenuAsync(connection, from, to);
        var baseSummary = await LoadSummaryAsync(
            connection,
            from,
            to,
            menuBase.Sum(row => row.Cost));
        var menu = ClassifyMenu(menuBase);
        var inventory = await LoadInventoryAsync(connection, from, to);
        var hours = await LoadHoursAsync(connection, from, to);
        var staff = await LoadStaffAsync(connection, from, to);
        var channels = await LoadChannelsAsync(connection, from, to);
        var tables = await LoadTablesAsync(connection, from, to);
        var customers = await LoadCustomersAsync(connection, from, to);
        var suppliers = await LoadSuppliersAsync(connection, from, to);
        var dailySales = await LoadDailySalesAsync(connection, from, to);
        var categorySales = await LoadCategorySalesAsync(connection, from, to);
        // BuildAlerts only reads results already loaded, so it must come after the summary, staff
        // and inventory queries.
        var alerts = BuildAlerts(baseSummary, staff, inventory);

        return new AdminAnalyticsResult
        {
            Summary = baseSummary,
            Menu = menu,
            Inventory = inventory,
            Hours = hours,
            Staff = staff,
            Channels = channels,
            Tables = tables,
            Customers = customers,
            Suppliers = suppliers,
            Alerts = alerts,
            DailySales = dailySales,
            CategorySales = categorySales
        };
    }

    /// <summary>
    /// This is a lighter path that runs only the menu query and its classification, with the same
    /// schema checks and connection handling as GetAsync.
    /// </summary>
    public async Task<List<MenuEngineeringRow>> GetMenuEngineeringAsync(
        DateTime from,
        DateTime to)
    {
        await _operations.EnsureSchemaAsync();
        await RefundSchema.EnsureAsync(_db);

        var connectionString = _db.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException("No existe una conexión activa.");

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        var rows = await LoadMenuAsync(connection, from, to);
        return ClassifyMenu(rows);
    }


    /// <summary>
    /// Produces one row per calendar day that has payments or refunds in range, with net sales
    /// equal to that day's payments minus its refunds. Because of the FULL OUTER JOIN, a day with
    /// 100 in payments and 30 in refunds gives 70, and a day with only 20 in refunds still appears,
    /// at -20.
    /// </summary>
    private static async Task<List<DashboardDailySalesRow>> LoadDailySalesAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var rows = new List<DashboardDailySalesRow>();
        await using var command = CreateCommand(connection, """
WITH PaymentDays AS
(
    SELECT CONVERT(date,CreatedAt) SaleDate,SUM(Amount) Gross
    FROM dbo.Payments WHERE CreatedAt BETWEEN @from AND @to GROUP BY CONVERT(date,CreatedAt)
),
RefundDays AS
(
    SELECT CONVERT(date,CreatedAt) SaleDate,SUM(Amount) Refunds
    FROM dbo.Refunds WHERE CreatedAt BETWEEN @from AND @to GROUP BY CONVERT(date,CreatedAt)
)
SELECT COALESCE(p.SaleDate,r.SaleDate),COALESCE(p.Gross,0)-COALESCE(r.Refunds,0)
FROM PaymentDays p FULL OUTER JOIN RefundDays r ON r.SaleDate=p.SaleDate
ORDER BY 1
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) rows.Add(new DashboardDailySalesRow(reader.GetDateTime(0), reader.GetDecimal(1)));
        return rows;
    }

    /// <summary>
    /// Groups net units and revenue by category for items on orders that have at least one payment
    /// in range and order status 3; item status 4 is left out. Refunds are subtracted only when the
    /// refund itself falls in range. Products with no category, or a blank category name, are
    /// grouped under 'Sin categoría'. Categories whose net quantity is zero or less are dropped by
    /// HAVING, and results are sorted by net revenue.
    /// </summary>
    private static async Task<List<DashboardCategorySalesRow>> LoadCategorySalesAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var rows = new List<DashboardCategorySalesRow>();
        await using var command = CreateCommand(connection, """
SELECT COALESCE(NULLIF(LTRIM(RTRIM(c.Name)),''),'Sin categoría'),
SUM(oi.Quantity)-COALESCE(SUM(ri.Quantity),0),
SUM(oi.Quantity*oi.UnitPrice)-COALESCE(SUM(ri.Amount),0)
FROM dbo.OrderItems oi
INNER JOIN dbo.Products p ON p.Id=oi.ProductId
INNER JOIN dbo.Orders o ON o.Id=oi.OrderId
INNER JOIN (SELECT DISTINCT OrderId FROM dbo.Payments WHERE CreatedAt BETWEEN @from AND @to) paid ON paid.OrderId=o.Id
LEFT JOIN dbo.Categories c ON c.Id=p.CategoryId
LEFT JOIN (SELECT ri.OrderItemId,SUM(ri.Quantity) Quantity,SUM(ri.Amount) Amount FROM dbo.RefundItems ri INNER JOIN dbo.Refunds r ON r.Id=ri.RefundId WHERE r.CreatedAt BETWEEN @from AND @to GROUP BY ri.OrderItemId) ri ON ri.OrderItemId=oi.Id
WHERE oi.Status<>4 AND o.Status=3
GROUP BY c.Id,c.Name
HAVING SUM(oi.Quantity)-COALESCE(SUM(ri.Quantity),0)>0
ORDER BY 3 DESC
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) rows.Add(new DashboardCategorySalesRow(reader.GetString(0),Convert.ToInt32(reader.GetValue(1)),reader.GetDecimal(2)));
        return rows;
    }

    /// <summary>
    /// Reads one row of totals. Payments and refunds are dated by CreatedAt, while discounts are
    /// dated by the order's ClosedAt and cancelled items by the order's CreatedAt, so these figures
    /// can cover slightly different sets of orders. Each subquery is wrapped in COALESCE, so an
    /// empty range gives zeros instead of NULLs.
    /// </summary>
    private static async Task<AdminSummaryRow> LoadSummaryAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to,
        decimal currentRecipeCost)
    {
        await using var command = CreateCommand(connection, """
SELECT
COALESCE((SELECT SUM(p.Amount) FROM dbo.Payments p WHERE p.CreatedAt BETWEEN @from AND @to),0),
COALESCE((SELECT SUM(r.Amount) FROM dbo.Refunds r WHERE r.CreatedAt BETWEEN @from AND @to),0),
COALESCE((SELECT SUM(o.DiscountAmount+o.PromotionDiscountAmount) FROM dbo.Orders o WHERE o.ClosedAt BETWEEN @from AND @to),0),
@currentCost,
COALESCE((SELECT COUNT(DISTINCT p.OrderId) FROM dbo.Payments p WHERE p.CreatedAt BETWEEN @from AND @to),0),
COALESCE((SELECT SUM(-t.Quantity*i.CostPerUnit) FROM dbo.InventoryTransactions t INNER JOIN dbo.InventoryItems i ON i.Id=t.InventoryItemId WHERE t.Type=2 AND t.Date BETWEEN @from AND @to),0),
COALESCE((SELECT SUM(ABS(t.Quantity)*i.CostPerUnit) FROM dbo.InventoryTransactions t INNER JOIN dbo.InventoryItems i ON i.Id=t.InventoryItemId WHERE t.Type=1 AND t.Date BETWEEN @from AND @to),0),
COALESCE((SELECT COUNT(*) FROM dbo.OrderItems oi INNER JOIN dbo.Orders o ON o.Id=oi.OrderId WHERE oi.Status=4 AND o.CreatedAt BETWEEN @from AND @to),0),
COALESCE((SELECT COUNT(*) FROM dbo.CashDrawerMovements c WHERE c.CreatedAt BETWEEN @from AND @to AND c.Type<>0),0)
""", from, to);
        // The menu-derived cost is sent back through the query only so that it lands at column 3
        // alongside the database totals.
        command.Parameters.AddWithValue("@currentCost", currentRecipeCost);
        await using var reader = await command.ExecuteReaderAsync();
        await reader.ReadAsync();

        var gross = reader.GetDecimal(0);
        var refunds = reader.GetDecimal(1);
        var net = gross - refunds;
        var orders = reader.GetInt32(4);
        // Column 3 is the @currentCost value echoed back, column 4 is the distinct paid-order
        // count, and column 5 is the cost of type 2 inventory transactions; the indexes do not
        // follow the order of the variable names.
        var measuredCost = reader.GetDecimal(3);
        var wasteCost = reader.GetDecimal(5);

        // Profit is net minus the menu cost, and the average ticket is net divided by paid orders.
        // For example, net 1,200 over 8 orders gives 150, and zero orders gives 0 instead of a
        // division error.
        return new AdminSummaryRow(
            gross,
            refunds,
            net,
            reader.GetDecimal(2),
            measuredCost,
            net - measuredCost,
            orders,
            orders == 0 ? 0 : net / orders,
            wasteCost,
            reader.GetDecimal(6),
            reader.GetInt32(7),
            reader.GetInt32(8));
    }

    /// <summary>
    /// Builds one row per product from items on paid orders with status 3, excluding item status 4.
    /// Net quantity and revenue subtract refunded quantity and amount recorded in range. Cost uses
    /// today's CostPerUnit values, not the costs at the time of sale.
    /// </summary>
    private static async Task<List<MenuEngineeringRow>> LoadMenuAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var result = new List<MenuEngineeringRow>();
        // Unit cost in the OUTER APPLY is the product's recipe cost. If there is no recipe it
        // falls back to the cost of its linked stock item, and then to 0. Extras cost on the line
        // is spread per unit. For example, recipe 12 plus extras totalling 6 on 3 units gives 14
        // per unit; with 1 unit refunded the line costs 2 × 14 = 28, and a fully refunded line
        // costs 0.
        await using var command = CreateCommand(connection, """
SELECT p.Name,
SUM(oi.Quantity)-COALESCE(SUM(ri.Quantity),0) Quantity,
SUM(oi.Quantity*oi.UnitPrice)-COALESCE(SUM(ri.Amount),0) Revenue,
COALESCE(SUM(CASE WHEN oi.Quantity>COALESCE(ri.Quantity,0)
    THEN (oi.Quantity-COALESCE(ri.Quantity,0))*currentCost.UnitCost ELSE 0 END),0) Cost
FROM dbo.OrderItems oi
INNER JOIN dbo.Products p ON p.Id=oi.ProductId
INNER JOIN dbo.Orders o ON o.Id=oi.OrderId
INNER JOIN (SELECT DISTINCT OrderId FROM dbo.Payments WHERE CreatedAt BETWEEN @from AND @to) paid ON paid.OrderId=o.Id
LEFT JOIN (SELECT ri.OrderItemId,SUM(ri.Quantity) Quantity,SUM(ri.Amount) Amount FROM dbo.RefundItems ri INNER JOIN dbo.Refunds r ON r.Id=ri.RefundId WHERE r.CreatedAt BETWEEN @from AND @to GROUP BY ri.OrderItemId) ri ON ri.OrderItemId=oi.Id
OUTER APPLY (
    SELECT CAST(COALESCE(
        (SELECT SUM(rd.Quantity*ii.CostPerUnit)
         FROM dbo.RecipeDetails rd INNER JOIN dbo.InventoryItems ii ON ii.Id=rd.InventoryItemId
         WHERE rd.Type='producto' AND rd.ReferenceId=oi.ProductId),
        (SELECT ii.CostPerUnit FROM dbo.Products directProduct
         INNER JOIN dbo.InventoryItems ii ON ii.Id=directProduct.StockInventoryItemId
         WHERE directProduct.Id=oi.ProductId),0)
        + CASE WHEN oi.Quantity>0 THEN COALESCE(
            (SELECT SUM(oie.Quantity*rd.Quantity*ii.CostPerUnit)
             FROM dbo.OrderItemExtras oie INNER JOIN dbo.RecipeDetails rd ON rd.Type='extra' AND rd.ReferenceId=oie.ExtraId
             INNER JOIN dbo.InventoryItems ii ON ii.Id=rd.InventoryItemId WHERE oie.OrderItemId=oi.Id),0)/oi.Quantity
          ELSE 0 END AS decimal(16,8)) AS UnitCost
) currentCost
WHERE oi.Status<>4 AND o.Status=3
GROUP BY p.Id,p.Name
HAVING SUM(oi.Quantity)-COALESCE(SUM(ri.Quantity),0)>0
ORDER BY Revenue DESC
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var qty = Convert.ToInt32(reader.GetValue(1));
            var revenue = reader.GetDecimal(2);
            var cost = reader.GetDecimal(3);
            var contribution = revenue - cost;
            // Margin is contribution as a percentage of revenue, for example (500 − 200) / 500 ×
            // 100 = 60. Zero revenue gives 0 margin. The classification is left empty here and
            // filled in by ClassifyMenu.
            result.Add(new MenuEngineeringRow(
                reader.GetString(0),
                qty,
                revenue,
                cost,
                contribution,
                revenue == 0 ? 0 : contribution / revenue * 100,
                string.Empty));
        }
        return result;
    }

    /// <summary>
    /// Compares each product against two averages: units sold, and contribution per unit. For A
    /// with 10 units and 50 contribution (5 per unit) and B with 2 units and 20 contribution (10
    /// per unit), the cuts are 6 units and 7.5. A is high in sales but low in contribution, so it
    /// becomes 'Caballo de batalla', while B becomes 'Rompecabezas'. Rows equal to a cut count as
    /// high. An empty list is returned unchanged, which avoids Average throwing on no elements.
    /// </summary>
    private static List<MenuEngineeringRow> ClassifyMenu(
        List<MenuEngineeringRow> rows)
    {
        if (rows.Count == 0) return rows;

        var quantityCut = rows.Average(x => x.Quantity);
        // Math.Max(1, Quantity) keeps the division from failing on zero. The menu query's HAVING
        // already keeps only positive quantities.
        var contributionCut = rows.Average(x =>
            x.Contribution / Math.Max(1, x.Quantity));

        return rows.Select(x =>
        {
            var highSales = x.Quantity >= quantityCut;
            var highContribution = x.Contribution / Math.Max(1, x.Quantity) >= contributionCut;
            var classification = (highSales, highContribution) switch
            {
                (true, true) => "Estrella",
                (true, false) => "Caballo de batalla",
                (false, true) => "Rompecabezas",
                _ => "Revisar"
            };
            // The record is copied with the label set, then sorted alphabetically by label and by
            // contribution within each label.
            return x with { Classification = classification };
        })
        .OrderBy(x => x.Classification)
        .ThenByDescending(x => x.Contribution)
        .ToList();
    }

    /// <summary>
    /// Buckets payments and refunds by hour of day across the whole range, so 9:00–9:59 on every
    /// day adds into one '09:00' row. An hour that has only refunds shows 0 orders, negative sales
    /// and a 0 average ticket.
    /// </summary>
    private static async Task<List<HourPerformanceRow>> LoadHoursAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var result = new List<HourPerformanceRow>();
        await using var command = CreateCommand(connection, """
WITH PaymentHours AS
(
    SELECT DATEPART(hour,CreatedAt) Hr,COUNT(DISTINCT OrderId) Orders,SUM(Amount) Gross
    FROM dbo.Payments
    WHERE CreatedAt BETWEEN @from AND @to
    GROUP BY DATEPART(hour,CreatedAt)
),
RefundHours AS
(
    SELECT DATEPART(hour,CreatedAt) Hr,SUM(Amount) Refunds
    FROM dbo.Refunds
    WHERE CreatedAt BETWEEN @from AND @to
    GROUP BY DATEPART(hour,CreatedAt)
)
SELECT COALESCE(p.Hr,r.Hr),COALESCE(p.Orders,0),COALESCE(p.Gross,0)-COALESCE(r.Refunds,0)
FROM PaymentHours p
FULL OUTER JOIN RefundHours r ON r.Hr=p.Hr
ORDER BY 1
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var orders = reader.GetInt32(1);
            var sales = reader.GetDecimal(2);
            result.Add(new HourPerformanceRow(
                $"{reader.GetInt32(0):00}:00",
                orders,
                sales,
                orders == 0 ? 0 : sales / orders));
        }
        return result;
    }

    /// <summary>
    /// Credits each order to the user on the order, counting only orders with payments in range.
    /// The inner payment subquery gives one row per order, so each order's discounts are summed
    /// once. Cancelled items are counted per user from item status 4 on orders created in range.
    /// Users with no paid orders in range do not appear.
    /// </summary>
    private static async Task<List<StaffPerformanceRow>> LoadStaffAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var result = new List<StaffPerformanceRow>();
        await using var command = CreateCommand(connection, """
SELECT u.FullName,COUNT(DISTINCT o.Id),SUM(p.Amount),SUM(o.DiscountAmount+o.PromotionDiscountAmount),
COALESCE((SELECT COUNT(*) FROM dbo.OrderItems ci INNER JOIN dbo.Orders co ON co.Id=ci.OrderId WHERE ci.Status=4 AND co.UserId=u.Id AND co.CreatedAt BETWEEN @from AND @to),0)
FROM dbo.Orders o INNER JOIN dbo.Users u ON u.Id=o.UserId
INNER JOIN (SELECT OrderId,SUM(Amount) Amount FROM dbo.Payments WHERE CreatedAt BETWEEN @from AND @to GROUP BY OrderId) p ON p.OrderId=o.Id
GROUP BY u.Id,u.FullName ORDER BY SUM(p.Amount) DESC
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var orders = reader.GetInt32(1);
            var sales = reader.GetDecimal(2);
            result.Add(new StaffPerformanceRow(reader.GetString(0),orders,sales,orders==0?0:sales/orders,reader.GetDecimal(3),reader.GetInt32(4)));
        }
        return result;
    }

    private static async Task<List<ChannelPerformanceRow>> LoadChannelsAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var result = new List<ChannelPerformanceRow>();
        // Payments with no operational-detail row, or with an empty channel, are grouped under
        // 'Salón'. Sales here are gross payments and are not reduced by refunds.
        await using var command = CreateCommand(connection, """
SELECT COALESCE(NULLIF(d.Channel,''),'Salón'),COUNT(DISTINCT p.OrderId),SUM(p.Amount)
FROM dbo.Payments p LEFT JOIN dbo.OrderOperationalDetails d ON d.OrderId=p.OrderId
WHERE p.CreatedAt BETWEEN @from AND @to GROUP BY COALESCE(NULLIF(d.Channel,''),'Salón') ORDER BY SUM(p.Amount) DESC
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var orders = reader.GetInt32(1);
            var sales = reader.GetDecimal(2);
            result.Add(new ChannelPerformanceRow(reader.GetString(0),orders,sales,orders==0?0:sales/orders));
        }
        return result;
    }

    /// <summary>
    /// Summarises inventory transactions of types 1 and 2 per item in range. Type 2 quantities are
    /// taken as absolute values, while type 1 quantities keep their sign. Rows are sorted by the
    /// type 2 cost column, so the items listed first are those with the highest cost there.
    /// </summary>
    private static async Task<List<InventoryControlRow>> LoadInventoryAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var result = new List<InventoryControlRow>();
        await using var command = CreateCommand(connection, """
SELECT i.Name,
SUM(CASE WHEN t.Type=2 THEN ABS(t.Quantity) ELSE 0 END),SUM(CASE WHEN t.Type=1 THEN t.Quantity ELSE 0 END),
SUM(CASE WHEN t.Type=2 THEN ABS(t.Quantity)*i.CostPerUnit ELSE 0 END),SUM(CASE WHEN t.Type=1 THEN ABS(t.Quantity)*i.CostPerUnit ELSE 0 END)
FROM dbo.InventoryTransactions t INNER JOIN dbo.InventoryItems i ON i.Id=t.InventoryItemId
WHERE t.Date BETWEEN @from AND @to AND t.Type IN (1,2) GROUP BY i.Id,i.Name ORDER BY 4 DESC
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(new InventoryControlRow(reader.GetString(0),reader.GetDecimal(1),reader.GetDecimal(2),reader.GetDecimal(3),reader.GetDecimal(4)));
        return result;
    }


    /// <summary>
    /// Payments are totalled over all time per order, and the order is kept only if its latest
    /// payment falls in range. Each order therefore shows up in exactly one period with its full
    /// paid amount. Tables whose name contains 'LLEVAR', or equals 'TAKEAWAY_INTERNAL', are left
    /// out.
    /// </summary>
    private static async Task<List<TablePerformanceRow>> LoadTablesAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var result = new List<TablePerformanceRow>();
        await using var command = CreateCommand(connection, """
SELECT t.Name,COUNT(DISTINCT o.Id),COALESCE(SUM(d.GuestCount),0),SUM(pay.Amount),
AVG(CAST(DATEDIFF(minute,o.CreatedAt,o.ClosedAt) AS float)),t.Capacity
FROM dbo.Orders o INNER JOIN dbo.Tables t ON t.Id=o.TableId
INNER JOIN (SELECT OrderId,SUM(Amount) Amount,MAX(CreatedAt) PaidAt FROM dbo.Payments GROUP BY OrderId) pay ON pay.OrderId=o.Id
LEFT JOIN dbo.OrderOperationalDetails d ON d.OrderId=o.Id
WHERE pay.PaidAt BETWEEN @from AND @to AND t.Name NOT LIKE '%LLEVAR%' AND t.Name<>'TAKEAWAY_INTERNAL'
GROUP BY t.Id,t.Name,t.Capacity ORDER BY SUM(pay.Amount) DESC
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var sales = reader.GetDecimal(3);
            var capacity = reader.GetInt32(5);
            // The duration average is NULL when no order at the table has a ClosedAt, and this
            // maps it to 0. Sales per seat is sales divided by capacity, for example 900 / 4 =
            // 225, and a capacity of zero or less gives 0.
            result.Add(new TablePerformanceRow(
                reader.GetString(0),
                reader.GetInt32(1),
                reader.GetInt32(2),
                sales,
                reader.IsDBNull(4)?0:reader.GetDouble(4),
                capacity <= 0 ? 0 : sales / capacity));
        }
        return result;
    }

    /// <summary>
    /// Groups by the stored customer name text, and names that are empty or only spaces are
    /// skipped. Orders are attributed by the time of their latest payment, just as in the table
    /// query, and the last visit is the latest such payment time.
    /// </summary>
    private static async Task<List<CustomerPerformanceRow>> LoadCustomersAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var result = new List<CustomerPerformanceRow>();
        await using var command = CreateCommand(connection, """
SELECT d.CustomerName,COUNT(DISTINCT o.Id),SUM(pay.Amount),MAX(pay.PaidAt)
FROM dbo.OrderOperationalDetails d INNER JOIN dbo.Orders o ON o.Id=d.OrderId
INNER JOIN (SELECT OrderId,SUM(Amount) Amount,MAX(CreatedAt) PaidAt FROM dbo.Payments GROUP BY OrderId) pay ON pay.OrderId=o.Id
WHERE pay.PaidAt BETWEEN @from AND @to AND LTRIM(RTRIM(d.CustomerName))<>''
GROUP BY d.CustomerName ORDER BY SUM(pay.Amount) DESC
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var orders = reader.GetInt32(1);
            var sales = reader.GetDecimal(2);
            result.Add(new CustomerPerformanceRow(
                reader.GetString(0),
                orders,
                sales,
                orders==0?0:sales/orders,
                reader.GetDateTime(3)));
        }
        return result;
    }

    private static async Task<List<SupplierPerformanceRow>> LoadSuppliersAsync(
        SqlConnection connection,
        DateTime from,
        DateTime to)
    {
        var result = new List<SupplierPerformanceRow>();
        // Only purchase orders with status 'Recibida' that were received in range are counted.
        // Average lead time is the number of days from OrderedAt to ReceivedAt; NULL results
        // become 0 days, and a NULL last-received date becomes null.
        await using var command = CreateCommand(connection, """
SELECT s.Name,COUNT(p.Id),SUM(p.Total),AVG(CAST(DATEDIFF(day,p.OrderedAt,p.ReceivedAt) AS float)),MAX(p.ReceivedAt)
FROM dbo.PurchaseOrders p INNER JOIN dbo.Suppliers s ON s.Id=p.SupplierId
WHERE p.Status='Recibida' AND p.ReceivedAt BETWEEN @from AND @to GROUP BY s.Id,s.Name ORDER BY SUM(p.Total) DESC
""", from, to);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(new SupplierPerformanceRow(
                reader.GetString(0),
                reader.GetInt32(1),
                reader.GetDecimal(2),
                reader.IsDBNull(3)?0:reader.GetDouble(3),
                reader.IsDBNull(4)?null:reader.GetDateTime(4)));
        return result;
    }

    /// <summary>
    /// Alert thresholds: refunds at or above 3% of gross, and discounts at or above 8% of gross,
    /// are high. For example, refunds of 40 on gross 1,000 give 4.0% and raise an alert. Zero gross
    /// gives a 0 rate, so no alert is raised.
    /// </summary>
    private static List<AdminAlertRow> BuildAlerts(
        AdminSummaryRow summary,
        IEnumerable<StaffPerformanceRow> staff,
        IEnumerable<InventoryControlRow> inventory)
    {
        var rows = new List<AdminAlertRow>();
        var refundRate = summary.GrossSales == 0 ? 0 : summary.Refunds / summary.GrossSales * 100;
        var discountRate = summary.GrossSales == 0 ? 0 : summary.Discounts / summary.GrossSales * 100;
        if (refundRate >= 3) rows.Add(new AdminAlertRow("Alta","Devoluciones elevadas",$"Representan {refundRate:N1}% de la venta bruta.",summary.Refunds));
        if (discountRate >= 8) rows.Add(new AdminAlertRow("Alta","Descuentos elevados",$"Representan {discountRate:N1}% de la venta bruta.",summary.Discounts));
        // Any recorded waste raises an alert. It is high when waste exceeds 2% of net sales,
        // otherwise medium; with net 5,000 the cut is 100.
        if (summary.WasteCost > 0) rows.Add(new AdminAlertRow(summary.WasteCost > summary.NetSales * .02m ? "Alta" : "Media","Desperdicio registrado","Revisa causas y responsables del desperdicio.",summary.WasteCost));
        if (summary.CancelledItems > 0) rows.Add(new AdminAlertRow("Media","Productos cancelados",$"Se cancelaron {summary.CancelledItems} partidas.",summary.CancelledItems));
        // An employee is flagged at 3 or more cancelled items, or when discounts reach 10% of that
        // employee's sales. Requiring NetSales > 0 avoids a division by zero.
        foreach (var x in staff.Where(x => x.CancelledItems >= 3 || (x.NetSales>0 && x.Discounts/x.NetSales>=.10m)))
            rows.Add(new AdminAlertRow("Alta","Revisar actividad de "+x.Employee,$"{x.CancelledItems} cancelaciones y {x.Discounts:C} en descuentos.",x.Discounts));
        // At most five items are listed, taken in the order the inventory query returned them.
        foreach (var x in inventory.Where(x=>x.WasteCost>0).Take(5))
            rows.Add(new AdminAlertRow("Media","Merma: "+x.Item,$"Cantidad desperdiciada: {x.WasteQuantity:N2}.",x.WasteCost));
        return rows;
    }

    private sealed record CacheEntry(AdminAnalyticsResult Result, DateTime CachedAtUtc);

    private static SqlCommand CreateCommand(
        SqlConnection connection,
        string sql,
        DateTime from,
        DateTime to)
    {
        var command = new SqlCommand(sql, connection)
        {
            CommandTimeout = 60
        };
        command.Parameters.AddWithValue("@from", from);
        command.Parameters.AddWithValue("@to", to);
        return command;
    }
}
