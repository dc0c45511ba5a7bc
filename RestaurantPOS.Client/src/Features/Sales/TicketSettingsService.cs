/*
 * Reads ticket layout settings from a JSON file, using the record's default values when the file
 * is missing, cannot be read or parsed, or deserializes to null.
 */
using System.IO;
using System.Text.Json;

namespace RestaurantPOS.Client.Features.Sales;

public sealed record TicketSettings(
    string StoreName = "RESTAURANT",
    string Address = "",
    string Phone = "",
    string FooterMessage = "Gracias",
    bool ShowAddress = true,
    bool ShowPhone = true,
    bool ShowLogo = false,
    string LogoPath = "",
    double LogoScale = 0.5,
    int LogoOffsetX = 0,
    int LogoOffsetY = 0,
    bool ShowSuggestedTip = false,
    int SuggestedTipPercentage = 15,
    double ProductNameFontSize = 12.0,
    double QuantityFontSize = 12.0,
    double OrderFontSize = 12.0,
    double ReportFontSize = 10.8);

public static class TicketSettingsService
{
    public static TicketSettings Load()
    {
        try
        {
            // The relative path resolves against the current working directory, not the
            // executable's folder.
            if (!File.Exists("ticket_settings.json")) 
                return new TicketSettings();
                
            var json = File.ReadAllText("ticket_settings.json");
            // JSON properties that are absent keep the record's default parameter values, and a
            // literal null document falls back here.
            return JsonSerializer.Deserialize<TicketSettings>(json) ?? new TicketSettings();
        }
        catch
        {
            return new TicketSettings();
        }
    }
}
