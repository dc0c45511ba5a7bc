/*
 * Groups pending order items by custom preparation area, looks up each area's active
 * configuration, prints that group on the area's printer and sorts the outcome into three lists
 * for the caller. Only groups whose print was submitted and not flagged uncertain are marked sent
 * and notified, so items in every other group stay unsent.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public sealed record KdsPreparationDispatchStatus(
    string Area,
    int Count,
    string? PrinterName,
    string? Error = null);

/// <summary>
/// Dispatches newly sent items for custom preparation sections. Keys are
/// configured area names; each configured area printer receives its own copy.
/// A missing printer never throws.
/// If the direct print is not confirmed, the items are not marked sent.
/// </summary>
public static class KdsCustomPreparationAreaDispatchService
{
    public static async Task<(
        List<KdsPreparationDispatchStatus> Printed,
        List<KdsPreparationDispatchStatus> MissingPrinter,
        List<KdsPreparationDispatchStatus> Uncertain)>
    DispatchAsync(
        RestaurantDbContext database,
        IPrinterService printer,
        RestaurantPOS.Client.KDS.IKdsNotifier? notifier,
        Order order,
        IEnumerable<OrderItem> pendingItems,
        string titleSuffix = "")
    {
        var printed = new List<KdsPreparationDispatchStatus>();
        var missing = new List<KdsPreparationDispatchStatus>();
        var uncertain = new List<KdsPreparationDispatchStatus>();

        var groups = KdsPreparationItemSelector.GroupCustomAreaItems(pendingItems);

        foreach (var group in groups)
        {
            var area = group.Key;
            var groupItems = group.ToList();

            var configuration = await database.PreparationAreas
                .AsNoTracking()
                .FirstOrDefaultAsync(value => value.IsActive && value.Name == area);

            // An inactive or unknown area, or one with a blank printer name, counts as missing
            // without any print attempt.
            if (configuration == null || string.IsNullOrWhiteSpace(configuration.PrinterName))
            {
                missing.Add(new(area, groupItems.Count, null));
                continue;
            }

            // The title is the upper-cased area plus the suffix; for example, area "bar" with an
            // empty suffix gives "BAR".
            var printResult = await KdsPreparationPrintService.TryPrintAsync(
                printer,
                order,
                groupItems,
                configuration.PrinterName,
                area.ToUpperInvariant() + titleSuffix,
                configuration.PaperWidth,
                configuration.CutMode);

            // Uncertain is checked before Submitted, so a print with an unknown outcome is
            // reported with its error rather than as missing, and its items are not marked sent.
            if (printResult.Uncertain)
            {
                uncertain.Add(new(area, groupItems.Count, configuration.PrinterName, printResult.Error));
                continue;
            }

            if (!printResult.Submitted)
            {
                // Unlike an unconfigured area, this entry keeps the printer name, which lets the
                // caller tell the two kinds of missing apart.
                missing.Add(new(area, groupItems.Count, configuration.PrinterName));
                continue;
            }

            await KdsPreparationNotificationService.MarkSentAndNotifyAsync(
                database,
                order,
                groupItems,
                area,
                notifier);
            printed.Add(new(area, groupItems.Count, configuration.PrinterName));
        }

        return (printed, missing, uncertain);
    }
}
