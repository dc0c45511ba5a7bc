/*
 * Hosts a restaurant-type POSView for one table beside its number. The back button raises
 * RestaurantRequested only after the POS view agrees the table can be left, so owners should
 * switch screens on that event, not on the click.
 */
using System;
using System.Windows.Controls;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class TableOrderView : UserControl
{
    private readonly POSView _posView;

    public event EventHandler? RestaurantRequested;

    public TableOrderView(IServiceProvider serviceProvider, Table table)
    {
        InitializeComponent();
        TableNumberText.Text = table.TableNumber.ToString();
        _posView = new POSView(serviceProvider, OrderType.Restaurant, table.Id);
        PosHost.Content = _posView;
    }

    private async void RestaurantButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A false answer keeps the user on the table and raises no event.
        if (!await _posView.PrepareToLeaveTableAsync())
        {
            return;
        }
        RestaurantRequested?.Invoke(this, EventArgs.Empty);
    }
}
