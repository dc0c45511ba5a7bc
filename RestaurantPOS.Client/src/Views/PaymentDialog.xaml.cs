/*
 * Collects how a known total is paid (cash, card, transfer or a cash-and-card mix) and exposes the
 * split through read-only properties once the dialog closes with DialogResult true. The four
 * Checked handlers leave one toggle on, show the matching input panel and pre-fill the amounts,
 * and Ok_Click then validates what was typed and writes the final figures. Method holds the
 * Spanish method name, and every branch compares against those exact strings, so the handlers,
 * Ok_Click, UpdateChangePreview and RequiresReference must agree on them. In cash mode, tendered
 * money is tracked apart from the amount applied to the bill so that change can be shown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;

namespace RestaurantPOS.Client.Views
{
    public partial class PaymentDialog : Window
    {
        public decimal CashAmount { get; private set; }
        /// <summary>
        /// Money handed over in cash, which in the Efectivo path can exceed the bill; CashAmount is
        /// the part applied to the total.
        /// </summary>
        public decimal CashReceivedAmount { get; private set; }
        public decimal CardAmount { get; private set; }
        public decimal TransferAmount { get; private set; }
        /// <summary>
        /// Starts as cash to match the constructor's cash-only defaults, so the untouched dialog
        /// describes a full cash payment.
        /// </summary>
        public string Method { get; private set; } = "Efectivo";
        /// <summary>
        /// Filled in Ok_Click from the trimmed reference box, and empty when nothing was typed.
        /// </summary>
        public string ReferenceFolio { get; private set; } = string.Empty;

        private readonly decimal _total;
        private readonly bool _requireReferenceFolio;
        /// <summary>
        /// False while InitializeComponent runs, so any Checked event raised before _total is set
        /// is ignored.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Set while a Checked handler rewrites the toggles, so a handler re-entered by those
        /// changes returns at once instead of recursing.
        /// </summary>
        private bool _changingToggle;

        /// <summary>
        /// Opens in cash mode with the whole total as cash, no card or transfer, and zero change;
        /// requireReferenceFolio decides whether non-cash methods need a folio.
        /// </summary>
        public PaymentDialog(decimal total, bool requireReferenceFolio = false)
        {
            InitializeComponent();
            _total = total;
            _requireReferenceFolio = requireReferenceFolio;
            TotalText.Text = $"Total: {_total:C}";
            Method = "Efectivo";
            CashAmount = _total;
            CashReceivedAmount = _total;
            CardAmount = 0m;
            TransferAmount = 0m;
            ChangeText.Text = $"CAMBIO: {0m:C}";
            ChangeText.Foreground = Brushes.Green;
            // Set last so the toggle handlers act only once every field above holds its starting
            // value.
            _initialized = true;
        }

        private void Cash_Checked(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            if (_changingToggle) return;
            _changingToggle = true;
            // Sets all four toggles so only the cash toggle stays on, making them behave as one
            // radio group.
            CashToggle.IsChecked = true;
            CardToggle.IsChecked = false;
            MixedToggle.IsChecked = false;
            TransferToggle.IsChecked = false;
            Method = "Efectivo";
            MixedGrid.Visibility = Visibility.Collapsed;
            CashOnlyGrid.Visibility = Visibility.Visible;
            // Cash never needs a reference, so the panel hides regardless of
            // requireReferenceFolio.
            ReferencePanel.Visibility = Visibility.Collapsed;
            CashAmount = _total;
            CardAmount = 0m;
            TransferAmount = 0m;
            CashReceivedAmount = _total;
            // Recomputes change from whatever is already typed in the cash box rather than showing
            // zero.
            UpdateChangePreview();
            _changingToggle = false;
        }

        private void Card_Checked(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            if (_changingToggle) return;
            _changingToggle = true;
            CashToggle.IsChecked = false;
            CardToggle.IsChecked = true;
            MixedToggle.IsChecked = false;
            TransferToggle.IsChecked = false;
            Method = "Tarjeta";
            MixedGrid.Visibility = Visibility.Collapsed;
            CashOnlyGrid.Visibility = Visibility.Collapsed;
            // Card, mixed and transfer show the reference box only when the dialog was opened with
            // requireReferenceFolio.
            ReferencePanel.Visibility = _requireReferenceFolio ? Visibility.Visible : Visibility.Collapsed;
            CashAmount = 0m;
            CardAmount = _total;
            TransferAmount = 0m;
            // No cash changes hands, so the change is fixed at zero rather than computed.
            CashReceivedAmount = 0m;
            ChangeText.Text = $"CAMBIO: {0m:C}";
            ChangeText.Foreground = Brushes.Green;
            _changingToggle = false;
            FocusReferenceIfRequired();
        }

        private void Mixed_Checked(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            if (_changingToggle) return;
            _changingToggle = true;
            CashToggle.IsChecked = false;
            CardToggle.IsChecked = false;
            MixedToggle.IsChecked = true;
            TransferToggle.IsChecked = false;
            Method = "Mixto";
            MixedGrid.Visibility = Visibility.Visible;
            CashOnlyGrid.Visibility = Visibility.Collapsed;
            ReferencePanel.Visibility = _requireReferenceFolio ? Visibility.Visible : Visibility.Collapsed;
            // Mixed leaves CashAmount and CardAmount as they were; Ok_Click sets them from the two
            // boxes.
            CashReceivedAmount = 0m;
            ChangeText.Text = $"CAMBIO: {0m:C}";
            ChangeText.Foreground = Brushes.Green;
            _changingToggle = false;
            // Focus goes to the cash box, the first of the two mixed amounts.
            CashBox.Focus();
        }

        private void Transfer_Checked(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            if (_changingToggle) return;
            _changingToggle = true;
            CashToggle.IsChecked = false;
            CardToggle.IsChecked = false;
            MixedToggle.IsChecked = false;
            TransferToggle.IsChecked = true;
            Method = "Transferencia";
            MixedGrid.Visibility = Visibility.Collapsed;
            CashOnlyGrid.Visibility = Visibility.Collapsed;
            ReferencePanel.Visibility = _requireReferenceFolio ? Visibility.Visible : Visibility.Collapsed;
            CashAmount = 0m;
            CardAmount = 0m;
            TransferAmount = _total;
            CashReceivedAmount = 0m;
            ChangeText.Text = $"CAMBIO: {0m:C}";
            ChangeText.Foreground = Brushes.Green;
            _changingToggle = false;
            FocusReferenceIfRequired();
        }

        /// <summary>
        /// Validates input for the current Method and writes the final amounts; a failed check
        /// shows a message and returns with the dialog still open and DialogResult unset.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (Method == "Mixto")
            {
                // An unparsable box leaves its amount at zero, which the sum check below catches
                // unless the other box alone equals the total.
                decimal.TryParse(CashBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal cash);
                decimal.TryParse(CardBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal card);
                // Rejects more than two decimals: 10.505 rounds to 10.51 and so differs, while
                // 10.50 passes.
                if (decimal.Round(cash, 2, MidpointRounding.AwayFromZero) != cash ||
                    decimal.Round(card, 2, MidpointRounding.AwayFromZero) != card)
                {
                    MessageBox.Show("Los importes deben expresarse en centavos.");
                    return;
                }
                // The parts must match the total exactly: a 250.00 total accepts cash 100.50 plus
                // card 149.50, but not 100.50 plus 149.00.
                if (cash + card != _total)
                {
                    MessageBox.Show("La suma de efectivo y tarjeta debe ser igual al total.");
                    return;
                }
                CashAmount = cash;
                CardAmount = card;
                TransferAmount = 0m;
                // In mixed mode all of the cash counts toward the bill, so received and applied
                // cash are equal.
                CashReceivedAmount = cash;
            }
            else if (Method == "Efectivo")
            {
                if (!decimal.TryParse(CashOnlyBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal received))
                {
                    MessageBox.Show("Ingrese el efectivo recibido.");
                    return;
                }
                if (decimal.Round(received, 2, MidpointRounding.AwayFromZero) != received)
                {
                    MessageBox.Show("El efectivo recibido debe expresarse en centavos.");
                    return;
                }

                CashReceivedAmount = received;
                // Only up to the total is applied to the bill: receiving 500.00 on a 320.00 total
                // gives CashAmount 320.00 and CashReceivedAmount 500.00, which the preview showed
                // as 180.00 change.
                CashAmount = Math.Min(received, _total);
                CardAmount = 0m;
                TransferAmount = 0m;
            }
            else if (Method == "Tarjeta")
            {
                CashAmount = 0m;
                CashReceivedAmount = 0m;
                CardAmount = _total;
                TransferAmount = 0m;
            }
            else if (Method == "Transferencia")
            {
                CashAmount = 0m;
                CashReceivedAmount = 0m;
                CardAmount = 0m;
                TransferAmount = _total;
            }

            // The reference is read for every method, including cash, but enforced below only for
            // the methods RequiresReference lists.
            ReferenceFolio = (ReferenceBox.Text ?? string.Empty).Trim();
            if (_requireReferenceFolio && RequiresReference(Method) && string.IsNullOrWhiteSpace(ReferenceFolio))
            {
                MessageBox.Show("Ingrese el folio o referencia del pago.");
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CashOnlyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateChangePreview();
        }

        /// <summary>
        /// Shows received minus total, in green when the cash covers the bill and in red when it
        /// falls short; outside cash mode it always shows zero.
        /// </summary>
        private void UpdateChangePreview()
        {
            if (Method != "Efectivo")
            {
                ChangeText.Text = $"CAMBIO: {0m:C}";
                ChangeText.Foreground = Brushes.Green;
                return;
            }

            // Unparsable or empty text counts as zero received, so on a 320.00 total the preview
            // shows -320.00 in red.
            decimal.TryParse(CashOnlyBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal received);
            decimal change = received - _total;
            ChangeText.Text = $"CAMBIO: {change:C}";
            ChangeText.Foreground = change >= 0 ? Brushes.Green : Brushes.Red;
        }

        private void CashOnlyBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter submits through the same validation as the OK button.
                Ok_Click(sender, new RoutedEventArgs());
            }
        }

        private void MixedBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Ok_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Efectivo is the only one of the four methods not listed, so cash payments never need a
        /// folio; the comparison ignores case.
        /// </summary>
        private static bool RequiresReference(string method)
        {
            return string.Equals(method, "Tarjeta", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "Mixto", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "Transferencia", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enables the reference box only when a folio is required, and then focuses it with its
        /// text selected.
        /// </summary>
        private void FocusReferenceIfRequired()
        {
            ReferenceBox.IsEnabled = _requireReferenceFolio;
            if (!_requireReferenceFolio)
            {
                return;
            }

            // Queued on the dispatcher so the focus runs after the current handler, once the panel
            // made visible just before can take focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ReferenceBox.Focus();
                ReferenceBox.SelectAll();
            }));
        }
	}
}
