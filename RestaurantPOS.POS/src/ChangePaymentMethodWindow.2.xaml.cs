/*
 * Dialog for switching a payment between cash and card. The constructor preselects the method
 * opposite to the current one. UpdateTiles keeps tile styling, SelectedPaymentMethod and the Save
 * button's enabled state in step with the radio buttons. Callers read SelectedPaymentMethod and
 * Reason after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class ChangePaymentMethodWindow : Window
{
    private readonly PaymentMethod _currentMethod;

    public PaymentMethod SelectedPaymentMethod { get; private set; }
    /// <summary>
    /// Empty or whitespace-only input gives null rather than an empty string.
    /// </summary>
    public string? Reason => ReasonTextBox.Text?.Trim() is { Length: > 0 } reason ? reason : null;

    public ChangePaymentMethodWindow(PaymentMethod currentMethod)
    {
        InitializeComponent();
        _currentMethod = currentMethod;
        SelectedPaymentMethod = currentMethod;
        // Any method other than Cash is labelled "Card".
        CurrentMethodText.Text = currentMethod == PaymentMethod.Cash ? "Cash" : "Card";

        // The opposite method is preselected so Save is enabled as soon as the dialog opens.
        if (currentMethod == PaymentMethod.Cash)
            CardRadio.IsChecked = true;
        else
            CashRadio.IsChecked = true;
        UpdateTiles();
    }

    private void PaymentMethodRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the constructor sets the radios, before the window has loaded.
        // The constructor calls UpdateTiles itself afterwards.
        if (!IsLoaded) return;
        UpdateTiles();
    }

    private void UpdateTiles()
    {
        // Named controls can still be null while the XAML is being built.
        if (CashTile == null || CardTile == null || SaveButton == null) return;
        var activeBorder = new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0));
        var idleBorder = new SolidColorBrush(Color.FromRgb(0xD6, 0xDC, 0xE5));
        var idleFill = Brushes.White;

        CashTile.BorderBrush = CashRadio.IsChecked == true ? activeBorder : idleBorder;
        CashTile.Background = CashRadio.IsChecked == true
            ? new SolidColorBrush(Color.FromRgb(0xE8, 0xF0, 0xFE))
            : idleFill;

        CardTile.BorderBrush = CardRadio.IsChecked == true ? activeBorder : idleBorder;
        CardTile.Background = CardRadio.IsChecked == true
            ? new SolidColorBrush(Color.FromRgb(0xE8, 0xF0, 0xFE))
            : idleFill;

        // Only two outcomes exist: unless Cash is checked, the result is Card.
        SelectedPaymentMethod = CashRadio.IsChecked == true ? PaymentMethod.Cash : PaymentMethod.Card;
        SaveButton.IsEnabled = SelectedPaymentMethod != _currentMethod;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Recomputes from the radios so the check below uses their current state.
        UpdateTiles();
        if (SelectedPaymentMethod == _currentMethod)
        {
            MessageBox.Show("Please select a different payment method.", "Change Payment Method", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
