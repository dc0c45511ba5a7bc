/*
 * Runs the external sale for takeaway orders: after an open-shift check it shows the sale window,
 * then a payment dialog for that window's total, and passes both dialogs to NewExternalSaleAsync.
 * Cancelling either dialog ends the flow first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Client.Helpers;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

public partial class SalesOrderViewModel : ObservableObject
{
    /// <summary>
    /// OPERACIÓN / VENTA EXTERNA — pantalla dedicada (ExternalSaleWindow) +
    /// diálogo de cobro ligero (PaymentDialog).
    /// </summary>
    [RelayCommand]
    private async Task OpenExternalSaleAsync()
    {
        // The shift check runs only when IsTakeaway is true, because || short-circuits.
        if (!IsTakeaway || !await ValidateOpenShiftForSaleAsync()) return;

        // Dialogs are owned by the active window, falling back to the main window.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                 ?? System.Windows.Application.Current?.MainWindow;

        try
        {
            var window = new Views.ExternalSaleWindow { Owner = owner };
            if (window.ShowDialog() != true) return;

            // Missing settings fall back to a new PaymentSettings for the folio rule.
            var payment = new PaymentSettingsService().GetSettings() ?? new PaymentSettings();
            var paymentDialog = new Views.PaymentDialog(window.TotalAmount, payment.RequireReferenceFolio) { Owner = owner };
            if (paymentDialog.ShowDialog() != true) return;

            // For example, 80 in cash against a 100 total shows the message and stops; other
            // methods skip this check.
            if (paymentDialog.Method == "Efectivo" && paymentDialog.CashAmount < window.TotalAmount)
            {
                System.Windows.MessageBox.Show("El monto en efectivo no puede ser menor al total de la venta.");
                return;
            }

            await NewExternalSaleAsync(window, paymentDialog);
        }
        catch (Exception ex)
        {
            // Exceptions from the dialogs or the save are shown with their stack trace instead of
            // propagating.
            System.Windows.MessageBox.Show($"No se pudo abrir la venta externa: {ex.Message}\n{ex.StackTrace}", "Venta externa", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
