/*
 * Window form of the table screen: it embeds a restaurant POSView for the given table and closes
 * with a true dialog result when the save button is pressed. The title and status text are fixed
 * English strings, not resources.
 */
using System;
using System.Windows;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class TableOrderWindow : Window
{
    private readonly Table _table;

    public TableOrderWindow(IServiceProvider serviceProvider, Table table)
    {
        InitializeComponent();
        _table = table;
        Title = $"Table {table.TableNumber}";
        TableStatusText.Text = $"Table {table.TableNumber}";
        PosHost.Content = new POSView(serviceProvider, OrderType.Restaurant, table.Id);
    }

    private void SaveTableButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
