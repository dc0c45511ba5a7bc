/*
 * A payment dialog for one order. The cashier picks cash or card; for cash, each edit of the
 * received amount reruns UpdateCashCalculation, which shows the change and enables or disables the
 * complete button. On completion the click handler checks the cash, opens a modal TipWindow and
 * adds the tip to the amount due. It then sets DialogResult to true, and the caller reads the
 * result from the public properties. An empty cash field means the exact amount due was paid, and
 * cancelling the tip dialog leaves this window open.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.POS.Views;

public partial class PaymentWindow : Window
{
    private readonly decimal _totalAmount;
    private readonly string _currencyDisplay;
    /// <summary>
    /// This stays null until a method button is clicked, and CompletePaymentButton_Click refuses to
    /// proceed while it is null.
    /// </summary>
    private Domain.PaymentMethod? _selectedPaymentMethod;

    public Domain.PaymentMethod SelectedPaymentMethod { get; private set; }
    public decimal CashReceived { get; private set; }
    public decimal ChangeAmount { get; private set; }
    public decimal TipAmount { get; private set; }
    public Domain.TipRecipient? TipRecipient { get; private set; }

    public PaymentWindow(int orderNumber, decimal totalAmount, string currencyDisplay = "€")
    {
        InitializeComponent();
        _totalAmount = totalAmount;
        // The value is trimmed because TryParseCashAmount removes this exact text from what the
        // user types. A blank value falls back to "EUR".
        _currencyDisplay = string.IsNullOrWhiteSpace(currencyDisplay) ? "EUR" : currencyDisplay.Trim();

        OrderNumberText.Text = $"{L("Common_Order")} #{orderNumber}";
        TotalAmountText.Text = FormatMoney(totalAmount);
        ChangeAmountText.Text = FormatMoney(0m);
    }

    private void CashButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedPaymentMethod = Domain.PaymentMethod.Cash;
        CashDetailsPanel.Visibility = Visibility.Visible;
        SelectedMethodText.Text = L("Payment_MethodCash");
        // Completion stays blocked until UpdateCashCalculation below re-enables it for an empty
        // field or for enough cash.
        CompletePaymentButton.IsEnabled = false;
        CashReceivedTextBox.Focus();
        UpdateCashCalculation();
    }

    private void CardButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedPaymentMethod = Domain.PaymentMethod.Card;
        CashDetailsPanel.Visibility = Visibility.Collapsed;
        SelectedMethodText.Text = L("Payment_MethodCard");
        CompletePaymentButton.IsEnabled = true;
        ChangeAmountText.Text = FormatMoney(0m);
    }

    private void CashReceivedTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateCashCalculation();
    }

    private void UpdateCashCalculation()
    {
        // For card, or before any method is chosen, typing in the cash box changes neither the
        // change shown nor the button.
        if (_selectedPaymentMethod != Domain.PaymentMethod.Cash)
            return;

        // An empty field counts as paying exactly the total, so completion is allowed;
        // CompletePaymentButton_Click treats this as the placeholder case.
        if (string.IsNullOrWhiteSpace(CashReceivedTextBox.Text))
        {
            ChangeAmountText.Text = FormatMoney(0m);
            CompletePaymentButton.IsEnabled = true;
            return;
        }

        if (!TryParseCashAmount(CashReceivedTextBox.Text, out var cashReceived))
        {
            ChangeAmountText.Text = FormatMoney(0m);
            CompletePaymentButton.IsEnabled = false;
            return;
        }

        // For a total of 20, typing "25" shows a change of 5 and enables the button, while "15"
        // shows 0 and disables it.
        if (cashReceived < _totalAmount)
        {
            ChangeAmountText.Text = FormatMoney(0m);
            CompletePaymentButton.IsEnabled = false;
        }
        else
        {
            var change = cashReceived - _totalAmount;
            ChangeAmountText.Text = FormatMoney(change);
            CompletePaymentButton.IsEnabled = true;
        }
    }

    private bool TryParseCashAmount(string text, out decimal amount)
    {
        amount = 0m;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // The configured currency text is removed first, then the fixed codes, the euro sign and
        // all spaces, so "€ 12,50" becomes "12,50" before parsing.
        var normalized = text.Trim()
            .Replace(_currencyDisplay, string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("EUR", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("SYP", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("IQD", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("€", string.Empty)
            .Replace(" ", string.Empty);

        // Current culture first without group separators, then a comma-as-dot retry under
        // invariant culture, so "12,50" reads as 12.50 even where the culture expects a dot. A
        // current-culture parse with group separators comes last.
        return decimal.TryParse(normalized, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount)
            || decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
            || decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.CurrentCulture, out amount);
    }

    private string FormatMoney(decimal amount)
    {
        return Application.CurrencyInfo.Ltr(Application.CurrencyInfo.Text(amount) + " " + _currencyDisplay);
    }

    private void CompletePaymentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPaymentMethod == null)
        {
            MessageBox.Show(L("Payment_SelectMethodMsg"),
                L("Payment_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This is computed once, before the tip dialog, because the tip step below must still know
        // whether the cash field was empty.
        var usingCashPlaceholder = _selectedPaymentMethod == Domain.PaymentMethod.Cash &&
            string.IsNullOrWhiteSpace(CashReceivedTextBox.Text);

        if (_selectedPaymentMethod == Domain.PaymentMethod.Cash)
        {
            if (usingCashPlaceholder)
            {
                // These values are provisional; the tip step below replaces them with the amount
                // due including the tip.
                CashReceived = _totalAmount;
                ChangeAmount = 0m;
            }
            else
            {
                if (!TryParseCashAmount(CashReceivedTextBox.Text, out var cashReceived))
                {
                    MessageBox.Show(L("Payment_InvalidCash"),
                        L("Payment_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // This compares against the total without the tip. The sum that includes the tip
                // is checked again after the tip dialog.
                if (cashReceived < _totalAmount)
                {
                    MessageBox.Show(L("Payment_CashTooLow"),
                        L("Payment_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                CashReceived = cashReceived;
                ChangeAmount = cashReceived - _totalAmount;
            }
        }
        else
        {
            CashReceived = 0m;
            ChangeAmount = 0m;
        }

        // The value is non-null here because of the null check at the top of the method.
        SelectedPaymentMethod = _selectedPaymentMethod.Value;

        // Optional tip and the person who receives it.
        var tip = new TipWindow { Owner = this };
        if (tip.ShowDialog() != true) return;   // tip dialog cancelled: payment not completed
        TipAmount = tip.TipAmount;
        // A recipient is kept only when the tip is positive; otherwise it is null.
        TipRecipient = TipAmount > 0 ? tip.SelectedRecipient : (Domain.TipRecipient?)null;

        // A tip is added on top of what's owed. With no cash amount typed, exactly the
        // amount due is taken and no change is given.
        if (SelectedPaymentMethod == Domain.PaymentMethod.Cash)
        {
            // For a total of 20, a tip of 2 and 25 cash, the amount due is 22 and the change is 3.
            // With 21 cash a warning is shown and the window stays open, so the next click asks
            // for the tip again.
            var due = _totalAmount + TipAmount;
            if (usingCashPlaceholder) { CashReceived = due; ChangeAmount = 0m; }
            else if (CashReceived < due)
            {
                MessageBox.Show(L("Payment_CashTooLow"),
                    L("Payment_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            else ChangeAmount = CashReceived - due;
            // The change shown is updated to include the tip before the window closes.
            ChangeAmountText.Text = FormatMoney(ChangeAmount);
        }
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// This looks up a localized string resource by key and returns the key itself when no resource
    /// is found.
    /// </summary>
    private static string L(string key)
        => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
}
