/*
 * Works out the daily counter order number and the customer name used to label counter orders for
 * printing and for the kitchen. ComputeTakeawayOrderNumberAsync counts the same-day orders on the
 * order's table up to and including this one. GetCounterCustomerReferenceAsync reads the name from
 * dbo.OrderOperationalDetails with raw SQL, and SaveCounterCustomerReferenceAsync upserts it. Both
 * first create or extend that table through EnsureOrderOperationalDetailsSchemaAsync, and both
 * share a one-order name cache. BuildCounterOrderLabelAsync and BuildPreparationPrintOrderAsync
 * combine the number and the name into a label or into a substitute Order for printing.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Infrastructure.Data;
using System.Data;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Maneja lógica para pedidos en mostrador (order labels, customer names)
/// </summary>
public sealed class SalesCounterOrderService
{
    private readonly RestaurantDbContext _context;
    /// <summary>
    /// This field and the next are always written together, so they only ever describe the last
    /// order that was read or saved.
    /// </summary>
    private string? _counterCustomerNameCache;
    private int? _counterCustomerNameCacheOrderId;

    public SalesCounterOrderService(RestaurantDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Construye etiqueta: "EN MOSTRADOR #101 - CLIENTE" o "EN MOSTRADOR #101" sólo
    /// </summary>
    public async Task<string> BuildCounterOrderLabelAsync(Order order)
    {
        // With number 101 and a name, the label becomes "EN MOSTRADOR #101 - " plus the name. With
        // a null number and a blank name, it is just "EN MOSTRADOR".
        var orderNumber = await ComputeTakeawayOrderNumberAsync(order);
        var reference = await GetCounterCustomerReferenceAsync(order.Id);
        string orderNumberSuffix = orderNumber.HasValue ? $" #{orderNumber.Value}" : "";
        string customerSuffix = string.IsNullOrWhiteSpace(reference) ? "" : " - " + reference;
        return $"EN MOSTRADOR{orderNumberSuffix}{customerSuffix}";
    }

    /// <summary>
    /// Construye orden para imprimir preparacion en mostrador, con número de pedido
    /// y etiqueta de mostrador
    /// </summary>
    public async Task<Order?> BuildPreparationPrintOrderAsync(Order? order, bool isTakeaway)
    {
        if (order == null) return null;
        // Orders that are not counter orders come back as the same instance, unchanged.
        if (!isTakeaway) return order; // Only applies to takeaway/mostrador
        var orderNumber = await ComputeTakeawayOrderNumberAsync(order);
        var reference = await GetCounterCustomerReferenceAsync(order.Id);
        return BuildPreparationPrintOrder(order, orderNumber, reference);
    }
    
    public Order BuildPreparationPrintOrder(Order order, int? orderNumber, string? reference)
    {
        // A null number means no counter table was found or the count failed, so the real order is
        // printed unchanged.
        if (!orderNumber.HasValue)
            return order;
        
        string counterLabel = OrderChannelPrintHelper.BuildCounterLabel(orderNumber, reference);
        // Returns a detached copy that is not saved. Its Id becomes the daily number so the
        // printout shows it, and an unsaved Mostrador table carries the label in SalonName.
        // Properties not listed here keep whatever the Order constructor sets.
        return new Order
        {
            Id = orderNumber.Value,
            TableId = order.TableId,
            UserId = order.UserId,
            Status = order.Status,
            CreatedAt = order.CreatedAt,
            ClosedAt = order.ClosedAt,
            Table = new Table { Name = "Mostrador", SalonName = counterLabel },
            User = order.User
        };
    }

    /// <summary>
    /// Obtiene referencia de cliente en DB
    /// </summary>
    public async Task<string> GetCounterCustomerReferenceAsync(int orderId)
    {
        // The cached name belongs to a single order, so a non-blank cached name is returned only
        // for that same orderId without reading the database. A blank cached
        // value does not stop the query.
        if (_counterCustomerNameCacheOrderId == orderId && !string.IsNullOrWhiteSpace(_counterCustomerNameCache)) return _counterCustomerNameCache!;
        // A failure in the schema step, the connection or the query gives an empty string and
        // leaves the cache untouched.
        try
        {
            await EnsureOrderOperationalDetailsSchemaAsync();
            var conn = _context.Database.GetDbConnection();
            // The context's own connection is opened only when it is closed, and it is not closed
            // afterwards.
            if (conn.State != ConnectionState.Open) await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(NULLIF(CustomerName,''),'') FROM dbo.OrderOperationalDetails WHERE OrderId = @orderId";
            var param = cmd.CreateParameter(); param.ParameterName = "@orderId"; param.Value = orderId;
            cmd.Parameters.Add(param);
            // When no row exists for the order, ExecuteScalarAsync returns null, which becomes an
            // empty string.
            var result = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
            _counterCustomerNameCache = result;
            _counterCustomerNameCacheOrderId = orderId;
            return result;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Guarda la referencia de cliente en DB
    /// </summary>
    public async Task SaveCounterCustomerReferenceAsync(int orderId, string customerName)
    {
        await EnsureOrderOperationalDetailsSchemaAsync();
        // Upserts by OrderId. Both branches set GuestCount 1, the 'En preparacion' stage and the
        // 'Mostrador' channel. An update keeps the existing ExternalReference, DeliveryAddress and
        // Notes, while an insert sets them empty and leaves UpdatedAt to its column default. The
        // interpolated values are sent as parameters.
        await _context.Database.ExecuteSqlInterpolatedAsync($@"
MERGE dbo.OrderOperationalDetails AS t
USING (SELECT {orderId} AS OrderId) AS s ON t.OrderId = s.OrderId
WHEN MATCHED THEN UPDATE SET GuestCount = 1, ServiceStage = N'En preparacion', Channel = N'Mostrador', CustomerName = {customerName}, UpdatedAt = GETDATE()
WHEN NOT MATCHED THEN INSERT(OrderId, GuestCount, ServiceStage, Channel, CustomerName, ExternalReference, DeliveryAddress, Notes)
VALUES({orderId}, 1, N'En preparacion', N'Mostrador', {customerName}, N'', N'', N'');");
        // The cache is updated only after the MERGE succeeds, because an exception skips these
        // lines.
        _counterCustomerNameCache = customerName;
        _counterCustomerNameCacheOrderId = orderId;
    }

    /// <summary>
    /// Asegura que la tabla OrderOperationalDetails tenga el esquema correcto
    /// </summary>
    public async Task EnsureOrderOperationalDetailsSchemaAsync()
    {
        // Can be run again safely: it creates the table, with its foreign key to dbo.Orders, only
        // if the table is missing. DeliveryAddress and Notes are added as separate columns so
        // older tables gain them. It runs before every read and save.
        await _context.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID('dbo.OrderOperationalDetails','U') IS NULL
    CREATE TABLE dbo.OrderOperationalDetails(OrderId int NOT NULL PRIMARY KEY,GuestCount int NOT NULL DEFAULT 1,ServiceStage nvarchar(30) NOT NULL DEFAULT 'Ordenando',Channel nvarchar(30) NOT NULL DEFAULT 'Salon',CustomerName nvarchar(120) NOT NULL DEFAULT '',ExternalReference nvarchar(100) NOT NULL DEFAULT '',UpdatedAt datetime2 NOT NULL DEFAULT GETDATE(),CONSTRAINT FK_OrderOperationalDetails_Order FOREIGN KEY(OrderId) REFERENCES dbo.Orders(Id));
IF COL_LENGTH('dbo.OrderOperationalDetails','DeliveryAddress') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD DeliveryAddress nvarchar(250) NOT NULL DEFAULT('');
IF COL_LENGTH('dbo.OrderOperationalDetails','Notes') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD Notes nvarchar(500) NOT NULL DEFAULT('');");
    }

    /// <summary>
    /// Calcula el número incremental de pedido para mostrador
    /// </summary>
    public async Task<int?> ComputeTakeawayOrderNumberAsync(Order order)
    {
        try
        {
            var tableId = order.TableId;
            // A TableId of zero or less has no table, so the count uses the table named "PARA
            // LLEVAR", or else "TAKEAWAY_INTERNAL". If neither exists, the result is null.
            if (tableId <= 0)
            {
                var counterTable = await _context.Tables.AsNoTracking().FirstOrDefaultAsync(x => x.Name == "PARA LLEVAR")
                    ?? await _context.Tables.AsNoTracking().FirstOrDefaultAsync(x => x.Name == "TAKEAWAY_INTERNAL");
                if (counterTable is null) return null;
                tableId = counterTable.Id;
            }

            // The window runs from midnight of the order's creation day up to, but not including,
            // the next midnight.
            var start = order.CreatedAt.Date;
            var end = start.AddDays(1);
            // Earlier orders are counted only if at least one item is not cancelled, so orders
            // with no items are skipped too. The order itself is counted whatever its items.
            // Example: orders 50, 51 and 52 on one day, where 51 has only cancelled items, give
            // order 52 the number 2.
            var countInDay = await _context.Orders.AsNoTracking()
                .Where(o => o.TableId == tableId && !o.IsExternalSale && o.Id <= order.Id && o.CreatedAt >= start && o.CreatedAt < end && (o.Id == order.Id || o.OrderItems.Any(i => i.Status != RestaurantPOS.Core.Models.ItemStatus.Cancelled)))
                .CountAsync();
            // If the order itself does not match, for example because it is an external sale, the
            // count can be 0. Math.Max turns that into 1.
            return Math.Max(1, countInDay);
        }
        catch { return null; }
    }
}
