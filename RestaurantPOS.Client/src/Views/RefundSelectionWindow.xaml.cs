/*
 * Lets the user choose how many units of each refundable order item to return and enter a reason,
 * then exposes that choice once the dialog closes. The constructor keeps only items with quantity
 * left to refund and wraps them in editable lines bound to the grid. Accept_Click checks the
 * reason and the quantities before setting DialogResult. After that, the caller reads Reason and
 * Requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.Views;

public sealed class RefundSelectionLine
{
    public int OrderItemId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public int AvailableQuantity { get; init; }
    public decimal UnitAmount { get; init; }
    /// <summary>
    /// This is the only value the grid edits; it starts at 0, so untouched lines drop out of
    /// Requests.
    /// </summary>
    public int ReturnQuantity { get; set; }
}

public partial class RefundSelectionWindow : Window
{
    public ObservableCollection<RefundSelectionLine> Lines { get; }

    public string Reason => ReasonText.Text.Trim();

    /// <summary>
    /// Built anew on every read; lines with return quantities 2, 0 and 1 yield two requests.
    /// </summary>
    public IReadOnlyCollection<RefundItemRequest> Requests =>
        Lines.Where(x => x.ReturnQuantity > 0)
            .Select(x => new RefundItemRequest(x.OrderItemId, x.ReturnQuantity))
            .ToList();

    public RefundSelectionWindow(IEnumerable<RefundableItem> items)
    {
        InitializeComponent();
        // Items with zero or negative available quantity never get a line.
        Lines = new ObservableCollection<RefundSelectionLine>(items.Where(x => x.AvailableQuantity > 0).Select(x => new RefundSelectionLine
        {
            OrderItemId = x.OrderItemId,
            ProductName = x.ProductName,
            AvailableQuantity = x.AvailableQuantity,
            UnitAmount = x.UnitAmount
        }));
        ItemsGrid.ItemsSource = Lines;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // The check runs on the trimmed text, so five spaces fail.
        if (Reason.Length < 5)
        {
            MessageBox.Show("Escribe un motivo de al menos 5 caracteres.");
            return;
        }

        if (Lines.All(x => x.ReturnQuantity <= 0))
        {
            MessageBox.Show("Selecciona una cantidad para devolver.");
            return;
        }

        // Reached only when some line is positive; this rejects, for example, 4 requested against
        // 3 available.
        if (Lines.Any(x => x.ReturnQuantity < 0 || x.ReturnQuantity > x.AvailableQuantity))
        {
            MessageBox.Show("Hay una cantidad fuera del rango disponible.");
            return;
        }

        DialogResult = true;
    }
}
