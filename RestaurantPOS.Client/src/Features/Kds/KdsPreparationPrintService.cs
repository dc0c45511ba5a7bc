/*
 * Wraps a printer call so that any failure comes back as a result record instead of an exception.
 */
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Kds;

/// <summary>
/// Submitted is true only when PrintAsync completed. Uncertain marks a failure where the job may
/// still have reached the printer, and Error carries the message.
/// </summary>
public sealed record KdsPreparationPrintResult(bool Submitted, bool Uncertain, string? Error);

public static class KdsPreparationPrintService
{
    public static async Task<KdsPreparationPrintResult> TryPrintAsync(
        IPrinterService printer,
        Order order,
        IEnumerable<OrderItem> items,
        string printerName,
        string title,
        int paperWidth,
        PrintCutMode cutMode)
    {
        try
        {
            await printer.PrintAsync(order, items.ToList(), printerName, title, false, paperWidth, cutMode);
            return new KdsPreparationPrintResult(true, false, null);
        }
        catch (Exception ex)
        {
            // Any exception yields Submitted false and Uncertain true, with a Spanish message
            // telling the operator to check the printer before retrying, followed by the exception
            // text.
            return new KdsPreparationPrintResult(
                false,
                true,
                "Windows no confirmó el resultado del trabajo. Revisa la impresora antes de reintentar. " + ex.Message);
        }
    }
}
