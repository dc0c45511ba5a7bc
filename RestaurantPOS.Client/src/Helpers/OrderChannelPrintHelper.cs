/*
 * Helpers for counter and takeaway orders. They compute a daily order number, build a ticket
 * label, and print cancellation tickets to each preparation area. Printing groups an order's live
 * items by area and looks up each area's printer, falling back to the zone printer. Each area is
 * printed separately, any area that fails is collected, and a single warning lists them all.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public static class OrderChannelPrintHelper
{
    /// <summary>
    /// Returns the order's 1-based position among that day's non-external takeaway orders that
    /// still have a non-cancelled item, sorted by creation time and then id. If the order is third
    /// in that list the result is 3. If it is not in the list at all the result is null.
    /// </summary>
    public static async Task<int?> ComputeCounterOrderNumberAsync(RestaurantDbContext context, int orderId, DateTime createdAt)
    {
        // The day is the calendar date part of createdAt, so the window runs from midnight to the
        // next midnight.
        var dayStart = createdAt.Date;
        var nextDay = dayStart.AddDays(1);

        var ordersInSequence = await context.Orders
            .AsNoTracking()
            .Where(o => !o.IsExternalSale &&
                        (o.ServiceMode == OrderServiceMode.Takeaway ||
                         (o.Table != null &&
                          (o.Table.Name == "TAKEAWAY_INTERNAL" || o.Table.Name == "PARA LLEVAR"))) &&
                        o.CreatedAt >= dayStart &&
                        o.CreatedAt < nextDay &&
                        o.OrderItems.Any(i => i.Status != ItemStatus.Cancelled))
            .OrderBy(o => o.CreatedAt)
            .ThenBy(o => o.Id)
            .Select(o => o.Id)
            .ToListAsync();

        var position = ordersInSequence.IndexOf(orderId);
        return position >= 0 ? position + 1 : null;
    }

    /// <summary>
    /// Example: (12, "A5") gives "Orden #12 - A5", and (null, " ") gives "Orden".
    /// </summary>
    public static string BuildCounterLabel(int? orderNumber, string? reference)
    {
        var left = orderNumber.HasValue
            ? $"Orden #{orderNumber.Value}"
            : "Orden";

        return string.IsNullOrWhiteSpace(reference)
            ? left
            : $"{left} - {reference}";
    }

    public static async Task PrintCancellationCommandsAsync(
        RestaurantDbContext context,
        IPrinterService printerService,
        Order order,
        string titlePrefix,
        string channelName,
        string displayLabel,
        int? printOrderNumber,
        string warningOwner)
    {
        // Only non-cancelled items with a loaded Product are printed; if none remain, nothing
        // prints and no warning is shown.
        var items = order.OrderItems
            .Where(i => i.Status != ItemStatus.Cancelled && i.Product is not null)
            .ToList();

        if (!items.Any())
            return;

        // A separate Order object is built just for the ticket. Its Table fields carry the channel
        // name and display label, and its Id is the counter number when one is given.
        var ticketOrder = new Order
        {
            Id = printOrderNumber ?? order.Id,
            Table = new RestaurantPOS.Core.Models.Table { Name = channelName, SalonName = displayLabel },
            CreatedAt = order.CreatedAt,
            User = order.User
        };

        var failedAreas = new List<string>();

        // Items are grouped by ResolveAreaName, so a product with a custom area prints to that
        // area's printer.
        foreach (var group in items.GroupBy(i => ResolveAreaName(i.Product!)))
        {
            var areaName = group.Key;
            var areaItems = group.ToList();

            try
            {
                // The area is matched by exact name among active areas only.
                var preparationArea = await context.PreparationAreas
                    .AsNoTracking()
                    .FirstOrDefaultAsync(a => a.IsActive && a.Name == areaName);

                PrinterConfig? config = null;
                // The zone printer config is consulted only when no active area matches or the
                // area has no printer. A case-insensitive "Barra" maps to the bar zone, and any
                // other name maps to kitchen.
                if (preparationArea is null || string.IsNullOrWhiteSpace(preparationArea.PrinterName))
                {
                    var zone = string.Equals(areaName, "Barra", StringComparison.OrdinalIgnoreCase)
                        ? PrintZone.Barra
                        : PrintZone.Cocina;

                    config = await context.PrinterConfigs
                        .AsNoTracking()
                        .FirstOrDefaultAsync(c => c.Zone == zone);
                }

                var printerName = string.IsNullOrWhiteSpace(preparationArea?.PrinterName)
                    ? config?.PrinterName
                    : preparationArea?.PrinterName;
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    failedAreas.Add(areaName);
                    continue;
                }

                // For example, "CANCELADO - Orden #3 - BARRA" when titlePrefix is "CANCELADO".
                var title = $"{titlePrefix} - {displayLabel} - {areaName.ToUpperInvariant()}";
                await printerService.PrintAsync(
                    ticketOrder,
                    areaItems,
                    printerName,
                    title,
                    true,
                    (preparationArea?.PaperWidth ?? config?.PaperWidth ?? 58),
                    preparationArea?.CutMode ?? config?.CutMode ?? PrintCutMode.CorteCompleto);
            }
            catch
            {
                failedAreas.Add(areaName);
            }
        }

        if (failedAreas.Any())
        {
            // The warning says the order will still be cancelled; this method does not cancel
            // anything itself.
            MessageBox.Show(
                $"{warningOwner} se cancelara, pero no se pudo imprimir cancelacion en: {string.Join(", ", failedAreas.Distinct())}",
                "Impresion de cancelacion",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    public static string ResolveAreaName(Product product)
    {
        if (!string.IsNullOrWhiteSpace(product.CustomAreaName))
            return product.CustomAreaName;

        // Products without a custom area default by kitchen area: bar goes to "Barra" and
        // everything else to "Cocina".
        return product.KitchenArea == KitchenArea.Bar ? "Barra" : "Cocina";
    }
}
