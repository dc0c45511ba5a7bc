/*
 * Reads the two cash-cut print switches from a JSON settings file. If the file is missing, sales
 * are shown and movements are hidden.
 */
using System.IO;
using System.Text.Json;

namespace RestaurantPOS.Client.Features.Cash;

public sealed record CashCutPrintOptions(bool ShowSales, bool ShowCashMovements);

public static class CashCutPrintOptionsService
{
    public static CashCutPrintOptions Load(string settingsPath = "ticket_settings.json")
    {
        try
        {
            if (!File.Exists(settingsPath))
                return new CashCutPrintOptions(true, false);

            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
            var root = document.RootElement;
            // A missing ShowCashCutSales counts as true, while a missing ShowCashCutMovements
            // counts as false.
            var showSales = !root.TryGetProperty("ShowCashCutSales", out var sales) || sales.GetBoolean();
            var showCashMovements = root.TryGetProperty("ShowCashCutMovements", out var movements) && movements.GetBoolean();
            return new CashCutPrintOptions(showSales, showCashMovements);
        }
        catch
        {
            // Any read or parse error, including a non-boolean value rejected by GetBoolean,
            // returns those same defaults.
            return new CashCutPrintOptions(true, false);
        }
    }
}
