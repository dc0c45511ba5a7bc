/*
 * Lists a restaurant's delivery drivers and lets the user add, rename, activate or deactivate, and
 * delete them through IDeliveryDriverService. Selecting a grid row stores its driver in
 * _selectedDriver, which switches Save from creating to updating and enables the toggle and delete
 * buttons. Each successful write calls ResetEditor and then LoadDriversAsync, so the editor is
 * back in create mode before the grid is rebuilt from the service. The async void handlers catch
 * their own exceptions and show them in message boxes, so none escapes to the dispatcher.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.POS.Views;

public partial class DeliveryDriverManagementWindow : Window
{
    private readonly IDeliveryDriverService _driverService;
    private readonly Guid _restaurantId;
    /// <summary>
    /// Driver being edited; null means the editor creates a new driver. SelectionChanged sets it
    /// and ResetEditor clears it.
    /// </summary>
    private DeliveryDriver? _selectedDriver;

    public DeliveryDriverManagementWindow(IDeliveryDriverService driverService, Guid restaurantId)
    {
        InitializeComponent();
        DeliveryText.Configure(this);

        _driverService = driverService;
        _restaurantId = restaurantId;

        // The first load runs on Loaded because a constructor cannot await the service call.
        Loaded += DeliveryDriverManagementWindow_Loaded;
    }

    private async void DeliveryDriverManagementWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadDriversAsync();
    }

    private async Task LoadDriversAsync()
    {
        try
        {
            // Each driver is wrapped with a status label chosen from IsActive, and ToList gives
            // the grid a fixed snapshot; every reload replaces ItemsSource wholesale.
            List<DriverRow> rows = (await _driverService.GetAllAsync(_restaurantId, false))
                .Select(driver => new DriverRow(
                    driver,
                    driver.IsActive ? DeliveryText.Get("Delivery_92340695899B") : DeliveryText.Get("Delivery_AC7C949F1211")))
                .ToList();

            DriversGrid.ItemsSource = rows;
        }
        catch (Exception ex)
        {
            // On failure the grid keeps whatever rows it had before.
            MessageBox.Show(
                DeliveryText.Format("Delivery_EC79C7EC6DB9", ex.Message),
                DeliveryText.Get("Delivery_71C056215B72"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void DriversGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reached when the selection is cleared, for example by ResetEditor or a reload. The
        // buttons are disabled, but the name box keeps its text.
        if (DriversGrid.SelectedItem is not DriverRow row)
        {
            _selectedDriver = null;
            ToggleDriverButton.IsEnabled = false;
            DeleteDriverButton.IsEnabled = false;
            return;
        }

        // Keeps a reference to the listed object, not a copy; Save later reads its Id, IsActive
        // and CreatedAtUtc from it.
        _selectedDriver = row.Driver;

        DriverNameTextBox.Text = row.Driver.Name;
        SaveDriverButton.Content = DeliveryText.Get("Delivery_4F6B87D7D040");
        ToggleDriverButton.IsEnabled = true;
        DeleteDriverButton.IsEnabled = true;
        ToggleDriverButton.Content = row.Driver.IsActive
            ? DeliveryText.Get("Delivery_FB1E6FA55327")
            : DeliveryText.Get("Delivery_24433C70EBA5");
    }

    private async void SaveDriverButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed before the check, so "   " becomes "" and is rejected with a warning.
        string name = DriverNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_A4D756CA02A3"),
                DeliveryText.Get("Delivery_71C056215B72"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            DriverNameTextBox.Focus();
            return;
        }

        // Disabled while awaiting so a second click cannot submit twice; finally re-enables it on
        // success and on failure.
        SaveDriverButton.IsEnabled = false;

        try
        {
            DeliveryDriver driver;

            // With no selection the new driver starts active; Id and CreatedAtUtc keep
            // DeliveryDriver's defaults.
            if (_selectedDriver == null)
            {
                driver = new DeliveryDriver
                {
                    RestaurantId = _restaurantId,
                    Name = name,
                    IsActive = true
                };
            }
            else
            {
                // Update builds a fresh object that carries over Id, IsActive and CreatedAtUtc, so
                // only the name changes and the listed object is not mutated.
                driver = new DeliveryDriver
                {
                    Id = _selectedDriver.Id,
                    RestaurantId = _restaurantId,
                    Name = name,
                    IsActive = _selectedDriver.IsActive,
                    CreatedAtUtc = _selectedDriver.CreatedAtUtc
                };
            }

            await _driverService.SaveAsync(driver);

            // Reads _selectedDriver to choose the create or update message, so it has to run
            // before ResetEditor nulls it.
            DriverStatusText.Text = _selectedDriver == null
                ? DeliveryText.Get("Delivery_456A5E1B00A1")
                : DeliveryText.Get("Delivery_F1842E90AEA0");

            ResetEditor();
            await LoadDriversAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_1C215CDD24B3", ex.Message),
                DeliveryText.Get("Delivery_71C056215B72"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SaveDriverButton.IsEnabled = true;
        }
    }

    private async void ToggleDriverButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDriver == null)
        {
            return;
        }

        // Copied locally so the awaited call and its result use this driver even if the selection
        // changes meanwhile.
        DeliveryDriver driver = _selectedDriver;
        // Not re-enabled in a finally block. On success ResetEditor keeps it disabled, and after a
        // failure it stays off until a row is selected again.
        ToggleDriverButton.IsEnabled = false;

        try
        {
            // For example, an active driver sends false, and the status message is chosen from
            // that new value.
            bool newState = !driver.IsActive;
            await _driverService.SetActiveAsync(_restaurantId, driver.Id, newState);

            DriverStatusText.Text = newState
                ? DeliveryText.Get("Delivery_16A79224AA8B")
                : DeliveryText.Get("Delivery_58F25D779D36");

            ResetEditor();
            await LoadDriversAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_2D9CF404FD7C", ex.Message),
                DeliveryText.Get("Delivery_71C056215B72"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void DeleteDriverButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedDriver == null)
        {
            return;
        }

        DeliveryDriver driver = _selectedDriver;

        // Confirmation built from the driver's name plus two fixed texts; any answer other than
        // Yes returns without deleting.
        MessageBoxResult result = MessageBox.Show(
            DeliveryText.Format("Delivery_B8C9F9D80813", driver.Name)
            + Environment.NewLine
            + Environment.NewLine
            + DeliveryText.Get("Delivery_F0EBF8505642")
            + DeliveryText.Get("Delivery_CD3ECA14BC67"),
            DeliveryText.Get("Delivery_777E0B0D349D"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Like the toggle, it stays disabled after a failure until a new selection re-enables it.
        DeleteDriverButton.IsEnabled = false;

        try
        {
            await _driverService.DeleteAsync(_restaurantId, driver.Id);

            DriverStatusText.Text = DeliveryText.Get("Delivery_97D6D04FB60B");

            ResetEditor();
            await LoadDriversAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_2E59468B14EC", ex.Message),
                DeliveryText.Get("Delivery_71C056215B72"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Clears the selection and the status line so the next Save creates a new driver.
    /// </summary>
    private void NewDriverButton_Click(object sender, RoutedEventArgs e)
    {
        ResetEditor();
        DriverStatusText.Text = string.Empty;
        DriverNameTextBox.Focus();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    /// <summary>
    /// Puts the editor back in create mode. Clearing SelectedItem also raises SelectionChanged,
    /// which takes its null branch.
    /// </summary>
    private void ResetEditor()
    {
        _selectedDriver = null;
        DriversGrid.SelectedItem = null;
        DriverNameTextBox.Clear();
        SaveDriverButton.Content = DeliveryText.Get("Delivery_F1777D24A2BE");
        ToggleDriverButton.Content = DeliveryText.Get("Delivery_FB1E6FA55327");
        ToggleDriverButton.IsEnabled = false;
        DeleteDriverButton.IsEnabled = false;
    }

    /// <summary>
    /// Grid row pairing a driver with its precomputed status label; Name exposes the driver's name
    /// for binding.
    /// </summary>
    private sealed record DriverRow(DeliveryDriver Driver, string StatusText)
    {
        public string Name => Driver.Name;
    }
}
