/*
 * Lists the given tables in table-number order, each with an occupied or available label, and asks
 * ITableService to merge the rows the user selects. The first selected table is the target, and
 * the id list passed alongside it includes the target's own id. With fewer than two rows selected,
 * a notice is shown and the service is not called.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class TableMergeWindow : Window
{
    private readonly ObservableCollection<TableMergeItem> _tables = [];
    private readonly ITableService _tableService;

    public TableMergeWindow(ITableService tableService, IEnumerable<Table> tables)
    {
        InitializeComponent();
        _tableService = tableService;
        // The list is sorted here, so the caller's order does not matter.
        foreach (var table in tables.OrderBy(table => table.TableNumber))
        {
            _tables.Add(new TableMergeItem
            {
                Table = table,
                DisplayName = $"{L("TableMerge_Table")} {table.TableNumber}",
                StatusText = table.IsOccupied ? L("TableMerge_Occupied") : L("TableMerge_Available")
            });
        }

        TablesList.ItemsSource = _tables;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void MergeButton_Click(object sender, RoutedEventArgs e)
    {
        // The cast holds because ItemsSource is _tables, which contains only TableMergeItem rows.
        var selected = TablesList.SelectedItems.Cast<TableMergeItem>().ToList();
        if (selected.Count < 2)
        {
            MessageBox.Show(L("TableMerge_SelectAtLeastTwo"), L("TableMerge_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Selection order decides which table survives the merge: it is the
        // first one the waiter picked, not the lowest number.
        var target = selected[0].Table;
        try
        {
            // The list is locked while the merge runs; finally unlocks it after both success and
            // failure.
            TablesList.IsEnabled = false;
            await _tableService.MergeTablesAsync(target.Id, selected.Select(item => item.Table.Id).ToList());
            // A true result tells the caller the merge went through; a failure keeps the window
            // open with the message shown, so the user can change the selection and retry.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, L("TableMerge_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            TablesList.IsEnabled = true;
        }
    }

    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;

    /// <summary>
    /// One row of TablesList: the table plus its display name and status label, built once in the
    /// constructor.
    /// </summary>
    private sealed class TableMergeItem
    {
        public Table Table { get; init; } = default!;
        public string DisplayName { get; init; } = string.Empty;
        public string StatusText { get; init; } = string.Empty;
    }
}
