/*
 * Dialog that records how an order is paid: the method, the cash received with its change, and a
 * tip. The caller passes the order number and total, may call PresetTip, and shows the dialog.
 * When it returns true, the caller reads the public properties. The Cash button shows the cash
 * panel and recalculates change as the amount is typed. The Card button enables completion at
 * once. Completion first checks cash against the total without the tip. It then gets the tip from
 * the preset or from a TipWindow, checks cash again against total plus tip, and sets the final
 * change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views
{

    public partial class PaymentWindow : Window
    {
        private readonly decimal _totalAmount;
        private readonly string _currencyDisplay;
        private PaymentMethod? _selectedPaymentMethod;
        /// <summary>
        /// Tip set through PresetTip. When present, completion uses it instead of asking in a
        /// TipWindow, and it counts toward Due.
        /// </summary>
        private (decimal Amount, TipRecipient Recipient)? _presetTip;

        public PaymentMethod SelectedPaymentMethod { get; private set; }
        public decimal CashReceived { get; private set; }
        public decimal ChangeAmount { get; private set; }
        public decimal TipAmount { get; private set; }
        public TipRecipient? TipRecipient { get; private set; }

        /// <summary>
        /// Amount the live change display compares against. For example, a total of 20 with a
        /// preset tip of 2 gives 22.
        /// </summary>
        private decimal Due => _totalAmount + (_presetTip?.Amount ?? 0m);

        public void PresetTip(decimal amount, TipRecipient recipient)
        {
            _presetTip = (amount, recipient);
            // Appends the tip to the order line and shows the total including the tip.
            // _totalAmount itself keeps the amount without the tip.
            OrderNumberText.Text += $"   ·   {L("POS_Tip")} {FormatMoney(amount)}";
            TotalAmountText.Text = FormatMoney(_totalAmount + amount);
        }

        public PaymentWindow(int orderNumber, decimal totalAmount, string currencyDisplay = "€")
        {
            InitializeComponent();
            _totalAmount = totalAmount;
            // A blank currency display falls back to "EUR". It is both the suffix in FormatMoney
            // and one of the strings removed before parsing.
            _currencyDisplay = string.IsNullOrWhiteSpace(currencyDisplay) ? "EUR" : currencyDisplay.Trim();
            OrderNumberText.Text = $"{L("Common_Order")} #{orderNumber}";
            TotalAmountText.Text = FormatMoney(totalAmount);
            ChangeAmountText.Text = FormatMoney(0);
        }

        private void CashButton_Click(object sender, RoutedEventArgs e)
        {
            _selectedPaymentMethod = PaymentMethod.Cash;
            CashDetailsPanel.Visibility = Visibility.Visible;
            SelectedMethodText.Text = L("Payment_MethodCash");
            // Completion starts disabled, but UpdateCashCalculation re-enables it at once if the
            // cash field is empty.
            CompletePaymentButton.IsEnabled = false;
            CashReceivedTextBox.Focus();
            UpdateCashCalculation();
        }

        private void CardButton_Click(object sender, RoutedEventArgs e)
        {
            _selectedPaymentMethod = PaymentMethod.Card;
            CashDetailsPanel.Visibility = Visibility.Collapsed;
            SelectedMethodText.Text = L("Payment_MethodCard");
            CompletePaymentButton.IsEnabled = true;
            ChangeAmountText.Text = FormatMoney(0);
        }

        private void CashReceivedTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCashCalculation();
        }

        private void UpdateCashCalculation()
        {
            if (_selectedPaymentMethod != PaymentMethod.Cash) return;

            // An empty field is allowed. At completion it counts as exact payment of the due
            // amount.
            if (string.IsNullOrWhiteSpace(CashReceivedTextBox.Text))
            {
                ChangeAmountText.Text = FormatMoney(0);
                CompletePaymentButton.IsEnabled = true;
                return;
            }

            if (!TryParseCashAmount(CashReceivedTextBox.Text, out var receivedAmount))
            {
                ChangeAmountText.Text = FormatMoney(0);
                CompletePaymentButton.IsEnabled = false;
                return;
            }

            // With Due 22, receiving 20 shows change 0 and disables completion. Receiving 25 shows
            // change 3.
            if (receivedAmount < Due)
            {
                ChangeAmountText.Text = FormatMoney(0);
                CompletePaymentButton.IsEnabled = false;
                return;
            }

            var change = receivedAmount - Due;
            ChangeAmountText.Text = FormatMoney(change);
            CompletePaymentButton.IsEnabled = true;
        }

        private bool TryParseCashAmount(string text, out decimal amount)
        {
            // amount is 0 whenever parsing fails.
            amount = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // The currency symbol, the listed codes and spaces are removed before parsing, so
            // "25,50 €" becomes "25,50". The current culture is tried first, without group
            // separators. The fallback reads a comma as the decimal point under the invariant
            // culture; a current-culture parse with group separators comes last.
            var normalized = text
                .Trim()
                .Replace(_currencyDisplay, string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("EUR", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("SYP", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("IQD", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("€", string.Empty)
                .Replace(" ", string.Empty);

            return decimal.TryParse(normalized, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount)
                || decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
                || decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.CurrentCulture, out amount);
        }

        private string FormatMoney(decimal amount)
            => CurrencyInfo.Ltr(CurrencyInfo.Text(amount) + " " + _currencyDisplay);

        private void CompletePaymentButton_Click(object sender, RoutedEventArgs e)
        {
            // Reached only if no method button was clicked first.
            if (_selectedPaymentMethod == null)
            {
                MessageBox.Show(L("Payment_SelectMethodMsg"), L("Payment_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Computed once because both validation passes below treat an empty field as exact
            // payment.
            var cashEmpty = _selectedPaymentMethod == PaymentMethod.Cash
                && string.IsNullOrWhiteSpace(CashReceivedTextBox.Text);

            if (_selectedPaymentMethod == PaymentMethod.Cash)
            {
                if (cashEmpty)
                {
                    // خانة المبلغ فارغة: يُعتبر استلام المبلغ الإجمالي (يغطي الدفعة الجزئية تلقائياً)
                    CashReceived = _totalAmount;
                    ChangeAmount = 0;
                }
                else if (TryParseCashAmount(CashReceivedTextBox.Text, out var receivedAmount))
                {
                    // This first pass compares against the total without any tip. For example, a
                    // total of 20 with 19 received is rejected here.
                    if (receivedAmount < _totalAmount)
                    {
                        MessageBox.Show(L("Payment_CashTooLow"), L("Payment_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    CashReceived = receivedAmount;
                    ChangeAmount = receivedAmount - _totalAmount;
                }
                else
                {
                    MessageBox.Show(L("Payment_InvalidCash"), L("Payment_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                CashReceived = 0;
                ChangeAmount = 0;
            }

            SelectedPaymentMethod = _selectedPaymentMethod.Value;

            // With a preset tip, no TipWindow is shown. The recipient is cleared when the tip
            // amount is zero.
            if (_presetTip is { } pre)
            {
                TipAmount = pre.Amount;
                TipRecipient = pre.Amount > 0 ? pre.Recipient : null;
            }
            else
            {
                // The tip dialog opens at zero with BusinessOwner as the default recipient. If it
                // is cancelled, the handler returns and the payment window stays open.
                var tipDialog = new TipWindow(0m, global::RestaurantPOS.Domain.TipRecipient.BusinessOwner) { Owner = this };
                if (tipDialog.ShowDialog() != true) return;
                TipAmount = tipDialog.TipAmount;
                TipRecipient = TipAmount > 0 ? tipDialog.SelectedRecipient : null;
            }

            if (SelectedPaymentMethod == PaymentMethod.Cash)
            {
                // Second check, with the tip included. With a total of 20, a tip of 3 and 25
                // received, the change is 2. With 21 received, this shows the too-low message.
                var totalWithTip = _totalAmount + TipAmount;
                if (cashEmpty)
                {
                    // An empty cash field records exactly the total plus tip as received.
                    CashReceived = totalWithTip;
                    ChangeAmount = 0;
                }
                else
                {
                    if (CashReceived < totalWithTip)
                    {
                        MessageBox.Show(L("Payment_CashTooLow"), L("Payment_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    ChangeAmount = CashReceived - totalWithTip;
                }
                ChangeAmountText.Text = FormatMoney(ChangeAmount);
            }

            // Setting DialogResult to true is the signal for the caller to read the public
            // properties.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// Looks up the localized string for the key in application resources, returning the key
        /// itself when no resource is found.
        /// </summary>
        private static string L(string key) =>
    System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
    }
}
