/*
 * Checks that the ticket format screen's saved settings are read back by ticket printing, by the
 * cash-cut print options and by a reopened screen, and that cancel throws away unsaved edits. The
 * settings file sits in the working directory, so the constructor and Dispose delete it to make
 * each run start from defaults.
 */
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.ViewModels;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The "Formato de Ticket" screen keeps its settings in ticket_settings.json in the working
/// directory, where the ticket and cash-cut printing read them; the tests that may read that file
/// run one at a time.
/// </summary>
[Collection("Client app data")]
public sealed class TicketFormatTests : IDisposable
{
    /// <summary>
    /// A relative name, so it resolves against the test run's working directory.
    /// </summary>
    private const string SettingsFile = "ticket_settings.json";

    /// <summary>
    /// File.Delete does not throw on a missing file, so clearing a previous run's leftovers needs
    /// no existence check.
    /// </summary>
    public TicketFormatTests() => File.Delete(SettingsFile);

    public void Dispose() => File.Delete(SettingsFile);

    [Fact]
    public void SavedFormatIsWhatTicketAndCashCutPrintingReadAndReopensWithFontSizesInRange()
    {
        var screen = new TicketFormatViewModel
        {
            StoreName = "La Esquina",
            Address = "Av. Juárez 12",
            ShowPhone = false,
            Phone = "555 0101",
            ShowSuggestedTip = true,
            SuggestedTipPercentage = 10,
            ShowCashCutSales = false,
            ShowCashCutMovements = true,
            ReportFontSize = 30,
            ProductNameFontSize = 14,
        };

        Assert.Contains("LA ESQUINA", screen.PreviewText);
        Assert.Contains("Av. Juárez 12", screen.PreviewText);
        // ShowPhone is false, so the phone number stays out of the preview even though it is set.
        Assert.DoesNotContain("555 0101", screen.PreviewText);
        Assert.Contains("Propina sugerida 10%", screen.PreviewText);
        // Formatted with the current culture, so the check matches the preview whatever culture
        // the run uses.
        Assert.Contains(19m.ToString("C"), screen.PreviewText);

        screen.SaveCommand.Execute(null);

        var ticket = TicketSettingsService.Load();
        Assert.Equal(("La Esquina", "Av. Juárez 12", false, true, 10, 14.0),
            (ticket.StoreName, ticket.Address, ticket.ShowPhone, ticket.ShowSuggestedTip, ticket.SuggestedTipPercentage, ticket.ProductNameFontSize));
        Assert.Equal(new CashCutPrintOptions(ShowSales: false, ShowCashMovements: true), CashCutPrintOptionsService.Load());

        var reopened = new TicketFormatViewModel();
        // The 30 set before saving reopens as 24, while the in-range 14 comes back unchanged.
        Assert.Equal(("La Esquina", 24.0, 14.0), (reopened.StoreName, reopened.ReportFontSize, reopened.ProductNameFontSize));
        reopened.StoreName = "Sin guardar";
        // Cancel reloads the saved values, dropping the unsaved store name.
        reopened.CancelCommand.Execute(null);
        Assert.Equal("La Esquina", reopened.StoreName);
    }
}
