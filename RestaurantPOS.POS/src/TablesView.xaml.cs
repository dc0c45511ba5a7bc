/*
 * Manages a restaurant's tables: on load it takes the first restaurant from the restaurant
 * service, fills an observable list of display rows from that restaurant's tables and mirrors the
 * selected row in an editor. Whether _selectedTable is set decides between create and update on
 * save. ClearEditor is the only place that resets _selectedTable and disables the row buttons.
 * Each successful save, dialog change or delete reloads the list from the service before clearing
 * the editor.
 */
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;

namespace RestaurantPOS.POS.Views;

public partial class TablesView : UserControl
{
    private readonly IRestaurantService _restaurantService;
    private readonly ITableService _tableService;
    /// <summary>
    /// Bound once as the list's ItemsSource, so clearing and refilling it updates the view without
    /// rebinding.
    /// </summary>
    private readonly ObservableCollection<TableDisplayItem> _tables = new();

    /// <summary>
    /// Null when no restaurant exists; the load, save and reload paths return early in that case.
    /// </summary>
    private Restaurant? _currentRestaurant;
    /// <summary>
    /// Null means a save creates a new table; otherwise the save edits this instance and the manage
    /// and delete buttons act on it.
    /// </summary>
    private RestaurantPOS.Domain.Table? _selectedTable;

    public TablesView(IServiceProvider serviceProvider)
    {
        InitializeComponent();

        _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
        _tableService = serviceProvider.GetRequiredService<ITableService>();

        TablesList.ItemsSource = _tables;

        Loaded += TablesView_Loaded;
        TablesList.SelectionChanged += TablesList_SelectionChanged;
        NewTableButton.Click += NewTableButton_Click;
        SaveTableButton.Click += SaveTableButton_Click;
    }

    // ======================================================
    // LOAD
    // ======================================================

    private async void TablesView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var restaurants = await _restaurantService.GetAllAsync();
            // Only the first restaurant is used. With none, a warning is shown, saving is disabled
            // and the list stays empty.
            _currentRestaurant = restaurants.FirstOrDefault();

            if (_currentRestaurant is null)
            {
                MessageBox.Show(
                    L("Tables_NoRestaurant"),
                    L("Tables_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                SaveTableButton.IsEnabled = false;
                return;
            }

            await LoadTablesAsync();
            // Clearing after the first load starts the view with no table selected and the manage
            // and delete buttons disabled.
            ClearEditor();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("Tables_LoadError") + "\n\n" + ex.Message,
                L("Tables_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    // ======================================================
    // DATA
    // ======================================================

    private async Task LoadTablesAsync()
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        var tables =
            await _tableService.GetByRestaurantIdAsync(_currentRestaurant.Id);

        // Clearing removes the selected row, which raises SelectionChanged with no item. The
        // handler ignores that, so _selectedTable keeps its value until ClearEditor runs.
        _tables.Clear();

        foreach (var table in tables)
        {
            _tables.Add(new TableDisplayItem
            {
                Table = table,
                DisplayName = $"{L("Common_Table")} {table.TableNumber}",
                CapacityText =
                    $"{L("Common_Capacity")}: {table.Capacity}",
                StatusText =
                    table.IsOccupied
                        ? L("Common_Occupied")
                        : L("Common_Available")
            });
        }
    }

    // ======================================================
    // SELECTION
    // ======================================================

    private void TablesList_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // A null selection, from clearing or reloading, is ignored here rather than resetting the
        // editor; resets go through ClearEditor.
        if (TablesList.SelectedItem
            is not TableDisplayItem selectedItem)
        {
            return;
        }

        _selectedTable = selectedItem.Table;

        ManageTableButton.IsEnabled = true;
        DeleteTableButton.IsEnabled = true;

        TableNumberTextBox.Text =
            _selectedTable.TableNumber.ToString();
        CapacityTextBox.Text =
            _selectedTable.Capacity.ToString();
    }

    private void NewTableButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Clearing the selection alone leaves _selectedTable set, so ClearEditor follows to switch
        // the editor to create mode.
        TablesList.SelectedItem = null;
        ClearEditor();
        TableNumberTextBox.Focus();
    }

    // ======================================================
    // SAVE
    // ======================================================

    private async void SaveTableButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        // Checks run in order: number parses, number positive, capacity parses, capacity positive.
        // The first failure focuses its text box and stops. For example, "0" parses but fails the
        // positive check, and "abc" fails the parse.
        if (!int.TryParse(
                TableNumberTextBox.Text.Trim(),
                out var tableNumber))
        {
            MessageBox.Show(
                L("Tables_InvalidNumber"),
                L("Tables_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            TableNumberTextBox.Focus();
            return;
        }

        if (tableNumber <= 0)
        {
            MessageBox.Show(
                L("Tables_NumberGreaterZero"),
                L("Tables_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            TableNumberTextBox.Focus();
            return;
        }

        if (!int.TryParse(
                CapacityTextBox.Text.Trim(),
                out var capacity))
        {
            MessageBox.Show(
                L("Tables_InvalidCapacity"),
                L("Tables_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            CapacityTextBox.Focus();
            return;
        }

        if (capacity <= 0)
        {
            MessageBox.Show(
                L("Tables_CapacityGreaterZero"),
                L("Tables_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            CapacityTextBox.Focus();
            return;
        }

        // Only applies when editing, because new tables are created with IsOccupied false.
        if (_selectedTable is not null &&
            _selectedTable.IsOccupied)
        {
            MessageBox.Show(
                L("Tables_OccupiedCannotEdit"),
                L("Tables_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        try
        {
            // Reads the current stored tables rather than the displayed rows, so the duplicate
            // check sees changes made since the last reload.
            var tables =
                await _tableService.GetByRestaurantIdAsync(
                    _currentRestaurant.Id);

            // When editing the table with Id 7 and keeping number 5, that table's own row is
            // skipped by the Id test, so no duplicate is reported. For a new table
            // _selectedTable?.Id is null, so any table with the same number counts.
            var exists = tables.Any(table =>
                table.TableNumber == tableNumber &&
                table.Id != _selectedTable?.Id);

            if (exists)
            {
                MessageBox.Show(
                    $"{L("Tables_AlreadyExists")}\n\n" +
                    $"{L("Common_Table")} {tableNumber}",
                    L("Tables_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TableNumberTextBox.Focus();
                return;
            }

            if (_selectedTable is null)
            {
                var table = new RestaurantPOS.Domain.Table
                {
                    TableNumber = tableNumber,
                    Capacity = capacity,
                    IsOccupied = false,
                    RestaurantId = _currentRestaurant.Id
                };

                await _tableService.CreateAsync(table);
            }
            else
            {
                // The selected instance is changed in place and then passed to UpdateAsync.
                _selectedTable.TableNumber = tableNumber;
                _selectedTable.Capacity = capacity;

                await _tableService.UpdateAsync(_selectedTable);
            }

            // Reloading builds new row objects, so the selection and editor are reset afterwards.
            await LoadTablesAsync();

            TablesList.SelectedItem = null;
            ClearEditor();

            MessageBox.Show(
                L("Tables_Saved"),
                L("Tables_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("Tables_SaveError") + "\n\n" + ex.Message,
                L("Tables_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    // ======================================================
    // MANAGE
    // ======================================================

    private async void ManageTableButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_selectedTable is null)
        {
            return;
        }

        // Owning the dialog by the hosting window keeps it above that window. Only a true result
        // triggers a reload.
        var window =
            new TableManagementWindow(
                _selectedTable,
                _tableService)
            {
                Owner = Window.GetWindow(this)
            };

        var result = window.ShowDialog();

        if (result == true)
        {
            await LoadTablesAsync();
            ClearEditor();
        }
    }

    // ======================================================
    // DELETE
    // ======================================================

    private async void DeleteTableButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_selectedTable is null)
        {
            return;
        }

        var confirm = MessageBox.Show(
            string.Format(
                L("Tables_DeleteConfirm"),
                _selectedTable.TableNumber),
            L("Tables_Title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Disabled while the delete runs so repeated clicks cannot start a second delete.
        DeleteTableButton.IsEnabled = false;

        try
        {
            await _tableService.DeleteAsync(_selectedTable.Id);

            await LoadTablesAsync();
            ClearEditor();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("Tables_DeleteBlocked") + "\n\n" + ex.Message,
                L("Tables_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // On failure _selectedTable is still set, so the button becomes usable again for
            // another attempt.
            DeleteTableButton.IsEnabled =
                _selectedTable is not null;
        }
    }

    // ======================================================
    // UTIL
    // ======================================================

    private void ClearEditor()
    {
        ManageTableButton.IsEnabled = false;
        DeleteTableButton.IsEnabled = false;

        _selectedTable = null;

        TableNumberTextBox.Text = string.Empty;
        CapacityTextBox.Text = string.Empty;
    }

    /// <summary>
    /// Same lookup as elsewhere: the resource text, or the key when the resource is missing.
    /// </summary>
    private static string L(string key)
    {
        return System.Windows.Application.Current
            .TryFindResource(key)
            ?.ToString()
            ?? key;
    }

    /// <summary>
    /// One list row that pairs the domain table with its localized display, capacity and status
    /// strings.
    /// </summary>
    private sealed class TableDisplayItem
    {
        public RestaurantPOS.Domain.Table Table { get; set; } = null!;
        public string DisplayName { get; set; } = string.Empty;
        public string CapacityText { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
    }
}
