/*
 * Serves the waiters' phone app over HTTP by mapping three POST routes that open, free or close a
 * table, and two GET routes that read its open orders. Each write route loads the table from
 * `RestaurantDbContext` and answers 404 for any of the four names `IsMobileInternalTable` matches.
 * It then changes order and table status, saves, broadcasts on the `PosHub` SignalR hub to all
 * clients and calls `KdsServerHost.RaiseTableStatusChanged`. The free and close-empty routes also
 * need `CanFreeTable` from `MobileWaiterPermissionsService`, and they refuse tables whose open
 * orders are actively linked to more than one table. `ToMobileResponse` shapes a fully loaded
 * order for the single-table GET.
 */
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Http;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Realtime;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;


public static class KdsTableEndpoints
{
    /// <summary>
    /// Registers the open, free and close-empty POST routes; none of them takes effect until this
    /// is called on the app.
    /// </summary>
    public static void MapLifecycle(WebApplication app)
    {
        // Opening needs a table in Free status and an existing waiter id from the bound
        // `OpenTableRequest` body. It creates one Open order and links it to the table.
        app.MapPost("/api/tables/{tableId:int}/open", async (int tableId, RestaurantDbContext database, RestaurantPOS.Client.KDS.OpenTableRequest request, IHubContext<PosHub> hub) =>
        {
            var table = await database.Tables.FindAsync(tableId);
            // Tables with an internal name are answered as if they did not exist.
            if (table is null || IsMobileInternalTable(table.Name))
            {
                return Results.NotFound();
            }

            // Any status other than Free gives 409 and changes nothing.
            if (table.Status != TableStatus.Free)
            {
                return Results.Conflict(new KdsApiMessageResponseDto
                {
                    Message = "Mesa ocupada"
                });
            }

            var waiter = await database.Users.FindAsync(request.WaiterUserId);
            if (waiter is null)
            {
                return Results.BadRequest(new KdsApiMessageResponseDto
                {
                    Message = "Mesero invalido"
                });
            }

            // The status is set before the first save, so the occupied table and the new order are
            // stored by the same `SaveChangesAsync`.
            table.Status = TableStatus.Occupied;

            var order = new Order
            {
                TableId = table.Id,
                UserId = waiter.Id,
                Status = OrderStatus.Open,
                CreatedAt = DateTime.Now
            };

            database.Orders.Add(order);
            // The link below copies `order.Id`, so the order must be saved first to give it its
            // stored key.
            await database.SaveChangesAsync();

            // This table becomes the order's primary, active link; `TableNameSnapshot` keeps the
            // table name as it was at linking time.
            database.OrderTableLinks.Add(new OrderTableLink
            {
                OrderId = order.Id,
                TableId = table.Id,
                IsPrimary = true,
                IsActive = true,
                LinkedByUserId = waiter.Id,
                LinkedAt = DateTime.Now,
                TableNameSnapshot = table.Name
            });
            await database.SaveChangesAsync();

            // The broadcast comes after both saves, so clients only receive an order id that is
            // already stored.
            await hub.Clients.All.SendAsync("TableOpened", new KdsTableOpenedEventDto
            {
                TableId = table.Id,
                TableName = table.Name,
                Status = (int)table.Status,
                OrderId = order.Id,
                WaiterUserId = waiter.Id
            });
            RestaurantPOS.Client.KDS.KdsServerHost.RaiseTableStatusChanged(table.Id, table.Status);

            return Results.Json(new KdsCreatedOrderResponseDto
            {
                OrderId = order.Id
            });
        });

        // Freeing cancels every unpaid, uncancelled order on the table, whether or not it has
        // items, unlike close-empty below.
        app.MapPost("/api/tables/{tableId:int}/free", async (
            int tableId,
            RestaurantDbContext database,
            MobileWaiterPermissionsService mobilePermissionsService,
            IHubContext<PosHub> hub) =>
        {
            // The permission check comes before the table lookup, so a disallowed caller gets 403
            // even for a missing table.
            if (!mobilePermissionsService.GetSettings().CanFreeTable)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var table = await database.Tables.FindAsync(tableId);
            if (table is null || IsMobileInternalTable(table.Name))
            {
                return Results.NotFound();
            }

            // These are the ids of orders that are still open and have an active link to this
            // table.
            var linkedOrderIds = await database.OrderTableLinks
                .AsNoTracking()
                .Where(link => link.TableId == tableId
                    && link.IsActive
                    && link.Order.Status != OrderStatus.Paid
                    && link.Order.Status != OrderStatus.Cancelled)
                .Select(link => link.OrderId)
                .ToListAsync();

            // This counts active links per such order. For example, an order linked to tables 3
            // and 4 gives a count of 2, and the route answers 409. With no linked orders the list
            // is empty and the route goes on.
            var hasSharedLinks = await database.OrderTableLinks
                .AsNoTracking()
                .Where(link => linkedOrderIds.Contains(link.OrderId) && link.IsActive)
                .GroupBy(link => link.OrderId)
                .Select(group => group.Count())
                .ToListAsync();

            if (hasSharedLinks.Any(count => count > 1))
            {
                return Results.Conflict(new KdsApiMessageResponseDto
                {
                    Message = "Esta mesa pertenece a una cuenta compartida. Cierra o separa la cuenta desde el punto de venta."
                });
            }

            // Orders are matched by `TableId` only, not by links. They are tracked, so the status
            // changes below are saved.
            var orders = await database.Orders
                .Where(order => order.TableId == tableId
                    && order.Status != OrderStatus.Paid
                    && order.Status != OrderStatus.Cancelled)
                .ToListAsync();

            foreach (var order in orders)
            {
                // Orders are marked Cancelled with a local `ClosedAt` rather than being removed.
                order.Status = OrderStatus.Cancelled;
                order.ClosedAt = DateTime.Now;
            }

            // The table is freed even when no open order was found.
            table.Status = TableStatus.Free;
            await database.SaveChangesAsync();

            await hub.Clients.All.SendAsync("TableFreed", new KdsTableStatusEventDto
            {
                TableId = table.Id,
                TableName = table.Name,
                Status = (int)table.Status
            });
            RestaurantPOS.Client.KDS.KdsServerHost.RaiseTableStatusChanged(table.Id, table.Status);

            return Results.Ok();
        });

        // Close-empty runs the same permission, name and shared-account checks as free, and adds
        // two more rules: there must be at least one open order, and no open order may hold items.
        app.MapPost("/api/tables/{tableId:int}/close-empty", async (
            int tableId,
            RestaurantDbContext database,
            MobileWaiterPermissionsService mobilePermissionsService,
            IHubContext<PosHub> hub) =>
        {
            if (!mobilePermissionsService.GetSettings().CanFreeTable)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var table = await database.Tables.FindAsync(tableId);
            if (table is null || IsMobileInternalTable(table.Name))
            {
                return Results.NotFound();
            }

            // `OrderItems` is included so the item count checked below reflects the stored lines.
            // Orders merged into another order are skipped.
            var orders = await database.Orders
                .Include(order => order.OrderItems)
                .Where(order => order.MergedIntoOrderId == null
                    && order.TableId == tableId
                    && order.Status != OrderStatus.Paid
                    && order.Status != OrderStatus.Cancelled)
                .ToListAsync();

            // Merged orders are left out here too, so only orders that are still independent count
            // toward the shared-account check.
            var linkedOrderIds = await database.OrderTableLinks
                .AsNoTracking()
                .Where(link => link.TableId == tableId
                    && link.IsActive
                    && link.Order.MergedIntoOrderId == null
                    && link.Order.Status != OrderStatus.Paid
                    && link.Order.Status != OrderStatus.Cancelled)
                .Select(link => link.OrderId)
                .ToListAsync();

            var hasSharedLinks = await database.OrderTableLinks
                .AsNoTracking()
                .Where(link => linkedOrderIds.Contains(link.OrderId) && link.IsActive)
                .GroupBy(link => link.OrderId)
                .Select(group => group.Count())
                .ToListAsync();

            if (hasSharedLinks.Any(count => count > 1))
            {
                return Results.Conflict(new KdsApiMessageResponseDto
                {
                    Message = "Esta mesa pertenece a una cuenta compartida. Cierra o separa la cuenta desde el punto de venta."
                });
            }

            // Unlike free, a table with no open order is refused with 409 instead of just being
            // set to Free.
            if (orders.Count == 0)
            {
                return Results.Conflict(new KdsApiMessageResponseDto
                {
                    Message = "No hay una orden abierta para cerrar"
                });
            }

            // A single item anywhere blocks the whole close. For example, with two open orders
            // where one holds one item, the route answers 409 and neither order changes.
            if (orders.Any(order => order.OrderItems.Count > 0))
            {
                return Results.Conflict(new KdsApiMessageResponseDto
                {
                    Message = "Solo se pueden cerrar desde la comandera mesas sin productos"
                });
            }

            foreach (var order in orders)
            {
                order.Status = OrderStatus.Cancelled;
                order.ClosedAt = DateTime.Now;
            }

            // The cancelled orders and the freed table are written in one `SaveChangesAsync`.
            table.Status = TableStatus.Free;
            await database.SaveChangesAsync();

            // This sends the same event name as the free route, so clients handle both routes
            // alike.
            await hub.Clients.All.SendAsync("TableFreed", new KdsTableStatusEventDto
            {
                TableId = table.Id,
                TableName = table.Name,
                Status = (int)table.Status
            });
            RestaurantPOS.Client.KDS.KdsServerHost.RaiseTableStatusChanged(table.Id, table.Status);

            return Results.Ok();
        });
    }

    /// <summary>The order as the phone shows it: totals, lines and their extras.</summary>
    internal static KdsMobileOrderResponseDto ToMobileResponse(Order order)
    {
        // This reads `item.Product.Name` and `extra.Extra.Name`, so callers must load those
        // navigations, as the single-order GET does with `Include` and `ThenInclude`. An extra's
        // `Id` is its `ExtraId`, not the id of the line's own extra row.
        var items = order.OrderItems
            .Select(item => new KdsMobileOrderItemResponseDto
            {
                Id = item.Id,
                ProductId = item.ProductId,
                ProductName = item.Product.Name,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Notes = item.Notes,
                Status = (int)item.Status,
                Extras = item.Extras
                    .Select(extra => new KdsTableOrderExtraResponseDto
                    {
                        Id = extra.ExtraId,
                        Name = extra.Extra.Name,
                        Quantity = extra.Quantity,
                        UnitPrice = extra.UnitPrice
                    })
                    .ToList()
            })
            .ToList();

        // `TableId` falls back to 0 for an order without a table. `new DateTimeOffset(CreatedAt)`
        // applies the local offset unless the value's `Kind` is Utc, so `CreatedAtUnix` treats
        // stored times as local.
        return new KdsMobileOrderResponseDto
        {
            OrderId = order.Id,
            TableId = order.TableId ?? 0,
            Status = (int)order.Status,
            CreatedAt = order.CreatedAt,
            CreatedAtUnix = new DateTimeOffset(order.CreatedAt).ToUnixTimeSeconds(),
            Subtotal = order.Subtotal,
            Tax = order.Tax,
            Total = order.Total,
            Items = items
        };
    }

    /// <summary>
    /// Registers the two read-only GET routes.
    /// </summary>
    public static void MapQueries(WebApplication app)
    {
        // This returns the newest open, unmerged order that either has this `TableId` or is
        // actively linked to this table.
        app.MapGet("/api/tables/{tableId:int}/order", async (int tableId, RestaurantDbContext database) =>
        {
            var order = await database.Orders
                .Include(value => value.OrderItems)
                    .ThenInclude(item => item.Product)
                .Include(value => value.OrderItems)
                    .ThenInclude(item => item.Extras)
                    .ThenInclude(extra => extra.Extra)
                .Where(value => value.MergedIntoOrderId == null
                    && value.Status != OrderStatus.Paid
                    && value.Status != OrderStatus.Cancelled
                    && (value.TableId == tableId || database.OrderTableLinks.Any(link => link.OrderId == value.Id && link.TableId == tableId && link.IsActive)))
                .OrderByDescending(value => value.CreatedAt)
                .FirstOrDefaultAsync();

            // A table with no open order gives 404, not an empty body.
            if (order is null)
            {
                return Results.NotFound();
            }

            return Results.Json(ToMobileResponse(order));
        });

        // This lists one summary per table that has an open order, optionally narrowed to one
        // waiter.
        app.MapGet("/api/tables/active-orders", async (HttpRequest request, RestaurantDbContext database, MobileWaiterPermissionsService mobilePermissionsService) =>
        {
            // A missing or non-numeric `waiterUserId` becomes 0, which later means "no waiter
            // given".
            var waiterUserId = request.Query.TryGetValue("waiterUserId", out var waiterQuery)
                && int.TryParse(waiterQuery.FirstOrDefault(), out var parsedWaiterUserId)
                ? parsedWaiterUserId
                : 0;

            // All open, unmerged orders are loaded first, and the internal-name filter then runs
            // in memory on the loaded `Table`.
            var orders = await database.Orders
                .AsNoTracking()
                .Include(order => order.Table)
                .Where(order => order.MergedIntoOrderId == null && order.Status != OrderStatus.Paid && order.Status != OrderStatus.Cancelled)
                .OrderByDescending(order => order.CreatedAt)
                .ToListAsync();

            // Orders without a table, or on an internal table, are dropped.
            orders = orders.Where(order => order.TableId.HasValue && order.Table is not null && !IsMobileInternalTable(order.Table.Name)).ToList();

            // With `OnlyOwnTables` set, a waiter id keeps only that waiter's orders, and no id
            // empties the list, so the response is an empty array.
            if (mobilePermissionsService.GetSettings().OnlyOwnTables && waiterUserId > 0)
            {
                orders = orders.Where(order => order.UserId == waiterUserId).ToList();
            }
            else if (mobilePermissionsService.GetSettings().OnlyOwnTables)
            {
                orders.Clear();
            }

            // Active links are fetched only for the orders that survived the filters above.
            var orderIds = orders.Select(order => order.Id).ToList();
            var linkedTables = await database.OrderTableLinks
                .AsNoTracking()
                .Where(link => link.IsActive && orderIds.Contains(link.OrderId))
                .Select(link => new { link.OrderId, link.TableId })
                .ToListAsync();

            var response = orders
                .SelectMany(order =>
                {
                    // An order linked to several tables appears once for each table.
                    var tableIds = linkedTables
                        .Where(link => link.OrderId == order.Id)
                        .Select(link => link.TableId)
                        .ToList();

                    // An order with no active link falls back to its own `TableId`. For example,
                    // an unlinked order 9 on table 2 yields the single pair (9, 2).
                    if (tableIds.Count == 0)
                    {
                        if (order.TableId.HasValue)
                        {
                            tableIds.Add(order.TableId.Value);
                        }
                    }

                    return tableIds.Select(tableId => new { order, tableId });
                })
                .GroupBy(value => value.tableId)
                .Select(group =>
                {
                    // Each table keeps only its newest order. For example, if table 5 has order 10
                    // from 12:00 and order 12, linked at 12:30, the summary shows order 12.
                    var entry = group.OrderByDescending(value => value.order.CreatedAt).First();

                    // The summaries are then sorted by `TableId` before being returned.
                    return new KdsActiveOrderSummaryResponseDto
                    {
                        TableId = entry.tableId,
                        OrderId = entry.order.Id,
                        Status = (int)entry.order.Status,
                        CreatedAtUnix = new DateTimeOffset(entry.order.CreatedAt).ToUnixTimeSeconds(),
                        Subtotal = entry.order.Subtotal,
                        Tax = entry.order.Tax,
                        Total = entry.order.Total
                    };
                })
                .OrderBy(value => value.TableId)
                .ToList();

            return Results.Json(response);
        });
    }

    /// <summary>
    /// Case-insensitive matching against four fixed names decides which tables the routes hide. A
    /// null name matches none of them, so it returns false.
    /// </summary>
    private static bool IsMobileInternalTable(string name) =>
        string.Equals(name, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "PARA LLEVAR", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "PEDIDOS_INTERNAL", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "PEDIDO", StringComparison.OrdinalIgnoreCase);
}
