/*
 * Modal dialog that records a sale outside the menu as a concept, an integer quantity and a unit
 * price. Typing in the inputs refreshes a currency total. Accept validates all three, stores them
 * in the public properties and closes with a true DialogResult; Cancel closes with false and
 * leaves the defaults in place.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.Client.Views
{
    public partial class ExternalSaleWindow : Window
    {
        public string Concept { get; private set; } = string.Empty;
        /// <summary>
        /// Quantity stays 1 and PrintTicketRequested stays true if the dialog is cancelled.
        /// </summary>
        public int Quantity { get; private set; } = 1;
        public decimal UnitPrice { get; private set; }
        /// <summary>
        /// Computed from the stored, rounded UnitPrice, e.g. 3 × 2.50 = 7.50.
        /// </summary>
        public decimal TotalAmount => Quantity * UnitPrice;
        public bool PrintTicketRequested { get; private set; } = true;

        public ExternalSaleWindow()
        {
            InitializeComponent();
            UpdateTotal();
        }

        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateTotal();
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            var concept = (ConceptTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(concept))
            {
                MessageBox.Show("Ingresa un concepto para la venta externa.");
                return;
            }

            // Quantity and price are parsed in the current culture; zero, negatives and text that
            // does not parse each stop here with a message.
            if (!int.TryParse(QuantityTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var quantity) || quantity <= 0)
            {
                MessageBox.Show("La cantidad debe ser un entero mayor a cero.");
                return;
            }

            if (!decimal.TryParse(UnitPriceTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var unitPrice) || unitPrice <= 0)
            {
                MessageBox.Show("Ingresa un precio unitario mayor a cero.");
                return;
            }

            Concept = concept;
            Quantity = quantity;
            // Rounded to cents with midpoints away from zero: 2.345 becomes 2.35.
            UnitPrice = decimal.Round(unitPrice, 2, MidpointRounding.AwayFromZero);
            PrintTicketRequested = PrintTicketCheckBox.IsChecked == true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void UpdateTotal()
        {
            // TextChanged can fire while InitializeComponent is still building the controls,
            // before these fields are assigned, so the method exits until all three exist.
            if (QuantityTextBox == null || UnitPriceTextBox == null || TotalTextBlock == null)
                return;

            // Invalid or non-positive input counts as 0, so the preview shows a zero total instead
            // of an error.
            var quantity = int.TryParse(QuantityTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsedQuantity) && parsedQuantity > 0
                ? parsedQuantity
                : 0;
            var unitPrice = decimal.TryParse(UnitPriceTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsedUnitPrice) && parsedUnitPrice > 0
                ? parsedUnitPrice
                : 0m;

            TotalTextBlock.Text = (quantity * unitPrice).ToString("C");
        }
    }
}
