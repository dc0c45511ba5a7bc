/*
 * Lets the user pick a payment method for a known total and exposes the resulting split through
 * read-only properties after the window closes with DialogResult true. Cash closes the window at
 * once. Card and transfer also close at once unless a reference folio is required, in which case
 * they show the reference box and wait for OK. Mixed shows a panel for the cash part and leaves
 * the amounts to Ok_Click, which gives the remainder to card.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.Client.Views
{
    public partial class PaymentMethodWindow : Window
    {
        public decimal CashAmount { get; private set; }
        public decimal CardAmount { get; private set; }
        public decimal TransferAmount { get; private set; }
        /// <summary>
        /// Empty until a method button is pressed, and Ok_Click refuses to close while it stays
        /// empty.
        /// </summary>
        public string Method { get; private set; } = "";
        public string ReferenceFolio { get; private set; } = string.Empty;

        private readonly decimal _total;
        private readonly bool _requireReferenceFolio;

        public PaymentMethodWindow(decimal total, bool requireReferenceFolio = false)
        {
            InitializeComponent();
            _total = total;
            _requireReferenceFolio = requireReferenceFolio;
        }

        private void Cash_Click(object sender, RoutedEventArgs e)
        {
            Method = "Efectivo";
            CashAmount = _total;
            CardAmount = 0m;
            TransferAmount = 0m;
            DialogResult = true;
            Close();
        }

        private void Card_Click(object sender, RoutedEventArgs e)
        {
            Method = "Tarjeta";
            CashAmount = 0m;
            CardAmount = _total;
            TransferAmount = 0m;
            MixedPanel.Visibility = Visibility.Collapsed;
            if (!_requireReferenceFolio)
            {
                DialogResult = true;
                Close();
                return;
            }

            // With a folio required, the window stays open and the user finishes with OK, which
            // checks the reference.
            ShowReferenceIfRequired(focusReference: true);
        }

        private void Mixed_Click(object sender, RoutedEventArgs e)
        {
            Method = "Mixto";
            MixedPanel.Visibility = Visibility.Visible;
            // Without focusReference the reference box is shown if needed, but focus goes to the
            // cash amount.
            ShowReferenceIfRequired();
            CashText.Focus();
            CashText.SelectAll();
        }

        private void Transfer_Click(object sender, RoutedEventArgs e)
        {
            Method = "Transferencia";
            CashAmount = 0m;
            CardAmount = 0m;
            TransferAmount = _total;
            MixedPanel.Visibility = Visibility.Collapsed;
            if (!_requireReferenceFolio)
            {
                DialogResult = true;
                Close();
                return;
            }

            ShowReferenceIfRequired(focusReference: true);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The cash part is clamped to 0..total and card takes the rest: on a 300.00 total, 350
            // gives cash 300.00 and card 0, while unparsable text gives cash 0 and card 300.00.
            if (Method == "Mixto")
            {
                if (!decimal.TryParse(CashText.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal cash))
                    cash = 0m;

                if (cash < 0) cash = 0m;
                if (cash > _total) cash = _total;

                CashAmount = cash;
                CardAmount = _total - cash;
                TransferAmount = 0m;
            }

            // Checked after the mixed branch; reaching here with an empty Method means OK was
            // pressed before any method button.
            if (string.IsNullOrEmpty(Method))
            {
                MessageBox.Show("Seleccione un metodo de pago.");
                return;
            }

            // The trimmed text is kept for every method, and the check below applies only to card,
            // mixed and transfer when a folio is required.
            ReferenceFolio = (ReferenceText.Text ?? string.Empty).Trim();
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

        private void ShowReferenceIfRequired(bool focusReference = false)
        {
            ReferencePanel.Visibility = _requireReferenceFolio ? Visibility.Visible : Visibility.Collapsed;
            ReferenceText.IsEnabled = _requireReferenceFolio;
            if (focusReference && _requireReferenceFolio)
            {
                // Deferred through the dispatcher so focus is set after the click handler finishes
                // and the newly shown panel can receive it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ReferenceText.Focus();
                    ReferenceText.SelectAll();
                }));
            }
        }

        /// <summary>
        /// Same list as in PaymentDialog: every method except Efectivo needs a reference, compared
        /// ignoring case.
        /// </summary>
        private static bool RequiresReference(string method)
        {
            return string.Equals(method, "Tarjeta", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "Mixto", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "Transferencia", StringComparison.OrdinalIgnoreCase);
        }
	}
}
