/*
 * A modal dialog that shows the order number, payment method and amount of a payment, then asks
 * for a reason to void it. Confirm closes the dialog with DialogResult true only when a non-blank
 * reason was entered. The caller reads Reason after the dialog closes.
 */
using System.Windows;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class VoidPaymentWindow : Window
{
    public string Reason => ReasonTextBox.Text.Trim();

    public VoidPaymentWindow(int orderNumber, PaymentMethod paymentMethod, decimal amount, string currencyCode)
    {
        InitializeComponent();
        PaymentInfoText.Text = $"Order #{orderNumber}  •  {paymentMethod}  •  " +
                               CurrencyInfo.Ltr($"{CurrencyInfo.Text(amount)} {currencyCode}");
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // A whitespace-only reason keeps the dialog open, shows the validation text and returns
        // focus to the box.
        if (string.IsNullOrWhiteSpace(ReasonTextBox.Text.Trim()))
        {
            ValidationText.Visibility = Visibility.Visible;
            ReasonTextBox.Focus();
            return;
        }
        ValidationText.Visibility = Visibility.Collapsed;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
