/*
 * Modal picker for a table-account destination: the caller reads SelectedId once the dialog
 * returns true, and accepting without a selection shows a notice instead of closing.
 */
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.Client.Views;

public sealed record TableAccountTarget(int Id, string Label);

public partial class TableAccountTargetWindow : Window
{
    /// <summary>
    /// Null whenever no item is selected, for example when the targets list was empty.
    /// </summary>
    public int? SelectedId => (Targets.SelectedItem as TableAccountTarget)?.Id;

    public TableAccountTargetWindow(string title, string description, IEnumerable<TableAccountTarget> targets)
    {
        InitializeComponent();

        Title = title;
        Heading.Text = title;
        Description.Text = description;
        Targets.ItemsSource = targets.ToList();
        Targets.SelectedIndex = 0;
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        if (!SelectedId.HasValue)
        {
            MessageBox.Show("Selecciona un destino.", "Cuenta de mesa", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }
}
