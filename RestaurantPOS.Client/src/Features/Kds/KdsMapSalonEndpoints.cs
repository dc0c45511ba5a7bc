/*
 * Registers two read-only GET endpoints that feed the salon map, and each public method registers
 * one route, so both must be called. The salons endpoint merges salon names from restaurant tables
 * and layout items and normalizes blank names to "Principal". The layout endpoint picks one
 * salon's tables, hides takeaway tables, and can narrow them to the requesting waiter's own
 * tables. It then joins each table with its visual settings by table id and returns them with that
 * salon's decorative items. Both handlers call KdsSchemaService.EnsureLayoutTables before querying
 * LayoutDbContext.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsMapSalonEndpoints
{
    /// <summary>
    /// Devuelve la lista de salones disponibles para el mapa/KDS.
    /// No depende de mesas vacías ni sesiones activas: también incluye
    /// salones cuyo layout todavía no tiene mesas diseñadas.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet(
            "/api/map/salons",
            async (
                RestaurantDbContext database,
                LayoutDbContext layoutDatabase) =>
            {
                // Runs on every request, before any LayoutDbContext query in this handler.
                KdsSchemaService.EnsureLayoutTables(layoutDatabase);

                // This database-side filter excludes three fixed names, while IsTakeawayTable also
                // hides "PEDIDO", so a table named that way still contributes its salon name here.
                var tableSalons = await database.Tables
                    .AsNoTracking()
                    .Where(table =>
                        table.Name != "TAKEAWAY_INTERNAL" &&
                        table.Name != "PARA LLEVAR" &&
                        table.Name != "PEDIDOS_INTERNAL")
                    .Select(table => table.SalonName)
                    .ToListAsync();

                var layoutSalons = await layoutDatabase.LayoutItems
                    .AsNoTracking()
                    .Select(item => item.SalonName)
                    .ToListAsync();

                // Example: table salons [" Terraza", null] and layout salons ["terraza", "Bar"]
                // become Terraza, Principal, terraza, Bar, Principal; case-insensitive Distinct
                // keeps the first spelling, giving Bar, Principal, Terraza after sorting.
                // Appending "Principal" keeps it in the list even when nothing uses it.
                var salonNames = tableSalons
                    .Concat(layoutSalons)
                    .Select(salon => string.IsNullOrWhiteSpace(salon)
                        ? "Principal"
                        : salon.Trim())
                    .Append("Principal")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(salon => salon)
                    .Select(name => new KdsSalonResponseDto
                    {
                        Name = name
                    })
                    .ToList();

                return Results.Json(salonNames);
            });
    }

    /// <summary>
    /// Devuelve el layout completo del salón solicitado:
    /// - mesas del restaurante
    /// - objetos decorativos del layout
    /// </summary>
    public static void MapLayout(WebApplication app)
    {
        app.MapGet(
            "/api/map/layout",
            async (
                HttpRequest request,
                RestaurantDbContext database,
                LayoutDbContext layoutDatabase,
                MobileWaiterPermissionsService mobilePermissionsService) =>
            {
                KdsSchemaService.EnsureLayoutTables(layoutDatabase);

                // A missing or blank salon query value selects "Principal", and surrounding spaces
                // are trimmed before comparison.
                var salon = NormalizeSalon(
                    request.Query["salon"].FirstOrDefault());
                // Falls back to 0 when the parameter is absent or not an integer, for example
                // "abc", and 0 counts as no waiter below.
                var waiterUserId = request.Query.TryGetValue("waiterUserId", out var waiterValues) &&
                    int.TryParse(waiterValues.FirstOrDefault(), out var parsedWaiterUserId)
                    ? parsedWaiterUserId
                    : 0;

                // Rows with a null or empty salon belong to "Principal", matching what
                // NormalizeSalon does with the requested name.
                var tables = await database.Tables
                    .AsNoTracking()
                    .Where(table =>
                        table.SalonName == salon ||
                        (table.SalonName == null &&
                            salon == "Principal") ||
                        (table.SalonName == "" &&
                            salon == "Principal"))
                    .ToListAsync();

                // Runs in memory so the case-insensitive comparisons of IsTakeawayTable apply,
                // including the extra "PEDIDO" name.
                tables = tables
                    .Where(table => !IsTakeawayTable(table.Name))
                    .ToList();

                // With OnlyOwnTables on and a waiter id given, only free tables and tables held by
                // this waiter's open orders stay visible.
                if (mobilePermissionsService.GetSettings().OnlyOwnTables &&
                    waiterUserId > 0)
                {
                    // An order counts as open when it is neither Paid nor Cancelled and has not
                    // been merged into another order.
                    var ownOrders = await (
                        from order in database.Orders.AsNoTracking()
                        where order.UserId == waiterUserId
                            && (int)order.Status != (int)OrderStatus.Paid
                            && (int)order.Status != (int)OrderStatus.Cancelled
                            && order.MergedIntoOrderId == null
                        select new { order.Id, order.TableId })
                        .ToListAsync();
                    var ownOrderIds = ownOrders
                        .Select(order => order.Id)
                        .ToList();
                    // Collects tables reached through active order-table links, so every table
                    // linked to one of the waiter's open orders is covered.
                    var ownOccupied = await (
                        from link in database.OrderTableLinks.AsNoTracking()
                        where link.IsActive && ownOrderIds.Contains(link.OrderId)
                        select link.TableId)
                        .Distinct()
                        .ToListAsync();
                    // Also adds each order's direct TableId, because an order can point to its
                    // table without a link row; ToHashSet removes repeats.
                    ownOccupied.AddRange(ownOrders
                        .Where(order => order.TableId.HasValue)
                        .Select(order => order.TableId!.Value));
                    var ownOccupiedSet = ownOccupied.ToHashSet();
                    // Example: table 7 is Free and stays, table 5 is occupied by another waiter's
                    // order and is dropped, and table 3 is linked to this waiter's order and
                    // stays.
                    tables = tables
                        .Where(table => table.Status == TableStatus.Free
                            || ownOccupiedSet.Contains(table.Id))
                        .ToList();
                }
                else if (mobilePermissionsService.GetSettings().OnlyOwnTables)
                {
                    // OnlyOwnTables with no usable waiter id returns no tables, while decorative
                    // layout items are still returned.
                    tables.Clear();
                }

                // Visuals for all salons are loaded and are looked up by table id afterwards.
                var tableVisuals = await layoutDatabase.TableVisuals
                    .AsNoTracking()
                    .ToListAsync();

                // ToDictionary throws if two visuals share a TableId, so each table may have at
                // most one visual row.
                var tableVisualsById = tableVisuals
                    .ToDictionary(
                        visual => visual.TableId);

                // Uses the same salon rule as the table query, so items with no salon appear under
                // "Principal".
                var layoutItems = await layoutDatabase.LayoutItems
                    .AsNoTracking()
                    .Where(item =>
                        item.SalonName == salon ||
                        (item.SalonName == null && salon == "Principal") ||
                        (item.SalonName == "" && salon == "Principal"))
                    .ToListAsync();

                // A table without a visual row gets Square shape, rotation 0 and label offsets 0.
                var tableResponses = tables.Select(table =>
                {
                    tableVisualsById.TryGetValue(
                        table.Id,
                        out var visual);

                    return new KdsMapTableResponseDto
                    {
                        Id = table.Id,

                        Name = string.Equals(
                                table.Name,
                                "TAKEAWAY_INTERNAL",
                                StringComparison.OrdinalIgnoreCase)
                            ? "PARA LLEVAR"
                            : table.Name,

                        SalonName = NormalizeSalon(table.SalonName),

                        Status = (int)table.Status,

                        X = table.XPosition,
                        Y = table.YPosition,
                        Width = table.Width,
                        Height = table.Height,

                        Shape = visual?.Shape.ToString()
                            ?? TableShape.Square.ToString(),

                        Rotation = visual?.Rotation ?? 0,

                        LabelOffsetX =
                            visual?.LabelOffsetX ?? 0,

                        LabelOffsetY =
                            visual?.LabelOffsetY ?? 0
                    };
                }).ToList();

                // Type is sent as the enum member name rather than its number.
                var layoutItemResponses = layoutItems
                    .Select(item => new KdsLayoutItemResponseDto
                    {
                        Id = item.Id,
                        Type = item.Type.ToString(),
                        SalonName = NormalizeSalon(item.SalonName),
                        X = item.XPosition,
                        Y = item.YPosition,
                        Width = item.Width,
                        Height = item.Height,
                        Rotation = item.Rotation
                    })
                    .ToList();

                // SalonName echoes the normalized requested salon, for example "Bar" for a query
                // of " Bar ".
                return Results.Json(new KdsMapLayoutResponseDto
                {
                    SalonName = salon,
                    Tables = tableResponses,
                    LayoutItems = layoutItemResponses
                });
            });
    }

    /// <summary>
    /// null, "" and "   " all give "Principal", and " Terraza " gives "Terraza".
    /// </summary>
    private static string NormalizeSalon(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "Principal"
            : value.Trim();
    }

    /// <summary>
    /// Matches four reserved names regardless of case, and a null name matches none of them, so it
    /// returns false.
    /// </summary>
    private static bool IsTakeawayTable(string? name)
    {
        return string.Equals(
                name,
                "TAKEAWAY_INTERNAL",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                name,
                "PARA LLEVAR",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                name,
                "PEDIDOS_INTERNAL",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                name,
                "PEDIDO",
                StringComparison.OrdinalIgnoreCase);
    }
}
