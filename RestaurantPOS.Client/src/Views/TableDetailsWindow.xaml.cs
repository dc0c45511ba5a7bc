/*
 * Read-only dialog that fills its text fields from one table view model and a list of product
 * names, using placeholders for blank values.
 */
using System.Windows;

namespace RestaurantPOS.Client.Views;

public partial class TableDetailsWindow : Window
{
    public TableDetailsWindow(ViewModels.TableItemViewModel table, IEnumerable<string> products)
    {
        InitializeComponent();
        TableNameText.Text = table.Name;
        StatusText.Text = table.StatusText;
        TotalText.Text = table.CurrentTotal.ToString("C");
        WaiterText.Text = string.IsNullOrWhiteSpace(table.WaiterName) ? "Sin mesero" : table.WaiterName;
        // Guest count, stage and channel show a dash for unoccupied tables whatever values the
        // view model holds.
        GuestsText.Text = table.IsOccupied ? table.GuestCount.ToString() : "-";
        StageText.Text = table.IsOccupied ? table.ServiceStage : "-";
        ChannelText.Text = table.IsOccupied ? table.OrderChannel : "-";
        ElapsedText.Text = string.IsNullOrWhiteSpace(table.ElapsedText) ? "-" : table.ElapsedText;
        ReservationText.Text = string.IsNullOrWhiteSpace(table.UpcomingReservation) ? "Sin reservación próxima" : table.UpcomingReservation;
        // A single placeholder entry keeps the list from appearing blank when there are no active
        // products.
        ProductList.ItemsSource = products.Any() ? products : new[] { "Sin productos activos" };
    }
}
