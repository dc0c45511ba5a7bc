/*
 * A WPF dialog lets the user choose how a restaurant's delivery charge is calculated and maintain
 * its delivery zones and their fees. On load it fetches the restaurant and sets the mode combo box
 * while the _loadingMode guard is on, then fills the zones grid. The zones panel is visible only
 * while Zone mode is selected. One editor serves both creating and updating zones: a selected grid
 * row is loaded into it, and after each save or toggle the editor is reset and the grid is
 * reloaded from the service. DeliveryText supplies the resource lookups, culture-aware formatting
 * and layout settings used throughout.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class DeliverySettingsWindow : Window
{
    private readonly IRestaurantService _restaurantService;
    private readonly IDeliveryZoneService _zoneService;
    private readonly Guid _restaurantId;
    private Restaurant? _restaurant;
    /// <summary>
    /// Zone loaded in the editor; null means the next save creates a zone instead of updating one.
    /// </summary>
    private DeliveryZone? _selectedZone;
    /// <summary>
    /// True while code sets the combo box, so SelectionChanged does not treat the stored value as a
    /// user change.
    /// </summary>
    private bool _loadingMode;

    public DeliverySettingsWindow(
        IRestaurantService restaurantService,
        IDeliveryZoneService zoneService,
        Guid restaurantId)
    {
        InitializeComponent();
        // Sets flow direction, language and number substitution on the window, which its child
        // elements inherit.
        DeliveryText.Configure(this);

        _restaurantService = restaurantService;
        _zoneService = zoneService;
        _restaurantId = restaurantId;

        // Loading waits for Loaded so the controls exist before the async fetch fills them.
        Loaded += DeliverySettingsWindow_Loaded;
    }

    private async void DeliverySettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadSettingsAsync();
    }

    private async Task LoadSettingsAsync()
    {
        try
        {
            _restaurant = await _restaurantService.GetByIdAsync(_restaurantId);
            if (_restaurant == null)
            {
                // Thrown so a missing restaurant ends in the same error box as a service failure.
                throw new InvalidOperationException(DeliveryText.Get("Delivery_4BE0AD8F837F"));
            }

            _loadingMode = true;
            // The combo box must keep Route at index 0 and Zone at index 1 for this mapping to
            // hold.
            CalculationModeComboBox.SelectedIndex =
                _restaurant.DeliveryCalculationMode == DeliveryCalculationMode.Zone ? 1 : 0;
            _loadingMode = false;

            // Called directly because the SelectionChanged handler returned early while
            // _loadingMode was set.
            UpdateZonesVisibility();
            await LoadZonesAsync();
        }
        catch (Exception ex)
        {
            // Cleared again so a failure here cannot leave later selection changes ignored.
            _loadingMode = false;
            MessageBox.Show(
                DeliveryText.Format("Delivery_28ECA3FADFE8", ex.Message),
                DeliveryText.Get("Delivery_084563113E92"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async Task LoadZonesAsync()
    {
        var zones = await _zoneService.GetAllAsync(_restaurantId);
        // Each zone becomes a ZoneRow with its fee formatted invariantly and a status label chosen
        // by IsActive. Replacing ItemsSource also drops the grid's selection.
        ZonesGrid.ItemsSource = zones
            .Select(x => new ZoneRow(
                x,
                x.DeliveryFee.ToString(
                    CurrencyInfo.InputFormat,
                    System.Globalization.CultureInfo.InvariantCulture),
                x.IsActive
                    ? DeliveryText.Get("Delivery_92340695899B")
                    : DeliveryText.Get("Delivery_AC7C949F1211")))
            .ToList();
    }

    private void CalculationModeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingMode)
        {
            return;
        }

        UpdateZonesVisibility();
        // The mode is only shown here; nothing is stored until SaveModeButton is clicked.
        ModeStatusText.Text = DeliveryText.Get("Delivery_3D4D7F46642F");
    }

    private void UpdateZonesVisibility()
    {
        ZonesPanel.Visibility = GetSelectedMode() == DeliveryCalculationMode.Zone
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private DeliveryCalculationMode GetSelectedMode()
    {
        var selected = CalculationModeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
        // Compare the Tag ordinally. Any other tag, or no selection at all, counts as Route.
        return string.Equals(selected?.Tag?.ToString(), "Zone", StringComparison.Ordinal)
            ? DeliveryCalculationMode.Zone
            : DeliveryCalculationMode.Route;
    }

    private async void SaveModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_restaurant == null)
        {
            return;
        }

        // Disabled so a second click cannot start a concurrent update; the finally block enables
        // it again.
        SaveModeButton.IsEnabled = false;
        try
        {
            _restaurant.DeliveryCalculationMode = GetSelectedMode();
            await _restaurantService.UpdateAsync(_restaurant);

            // Re-fetched so _restaurant matches the stored state after the update.
            _restaurant = await _restaurantService.GetByIdAsync(_restaurantId);
            ModeStatusText.Text = DeliveryText.Get("Delivery_3AF419EE9B46");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_7EECFADCED5A", ex.Message),
                DeliveryText.Get("Delivery_084563113E92"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SaveModeButton.IsEnabled = true;
        }
    }

    private void ZonesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Runs when no row is selected, including after ResetZoneEditor clears the selection. It
        // drops the selected zone and disables toggling but leaves the editor text as it is.
        if (ZonesGrid.SelectedItem is not ZoneRow row)
        {
            _selectedZone = null;
            ToggleZoneButton.IsEnabled = false;
            return;
        }

        _selectedZone = row.Zone;
        ZoneNameTextBox.Text = row.Zone.Name;
        // Uses the same invariant format as the grid so the text parses back in
        // SaveZoneButton_Click.
        ZoneFeeTextBox.Text = row.Zone.DeliveryFee.ToString(
            CurrencyInfo.InputFormat,
            System.Globalization.CultureInfo.InvariantCulture);
        SaveZoneButton.Content = DeliveryText.Get("Delivery_65961498ABE8");
        ToggleZoneButton.IsEnabled = true;
        ToggleZoneButton.Content = row.Zone.IsActive
            ? DeliveryText.Get("Delivery_FB1E6FA55327")
            : DeliveryText.Get("Delivery_24433C70EBA5");
    }

    private async void SaveZoneButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed so a whitespace-only name is rejected and a stored name has no surrounding
        // spaces.
        var name = ZoneNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_BE8FF3B18992"),
                DeliveryText.Get("Delivery_084563113E92"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            ZoneNameTextBox.Focus();
            return;
        }

        // Parses with the invariant culture, where the comma is a group separator: "12.50" gives
        // 12.50 and "12,50" gives 1250. Zero is accepted and negatives are rejected.
        if (!decimal.TryParse(
                ZoneFeeTextBox.Text.Trim(),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var fee) ||
            fee < 0)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_1AF46F386B5B"),
                DeliveryText.Get("Delivery_084563113E92"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            ZoneFeeTextBox.Focus();
            return;
        }

        SaveZoneButton.IsEnabled = false;
        try
        {
            // Captured before ResetZoneEditor clears _selectedZone, so the status message matches
            // the operation performed.
            var wasNew = _selectedZone == null;
            if (wasNew)
            {
                await _zoneService.CreateAsync(_restaurantId, name, fee);
            }
            else
            {
                await _zoneService.UpdateAsync(_selectedZone!.Id, name, fee);
            }

            ZoneStatusText.Text = wasNew
                ? DeliveryText.Get("Delivery_F456AE5C401D")
                : DeliveryText.Get("Delivery_802368ADBEB8");
            // Resetting first clears the grid selection, and the reload then shows the stored
            // zones.
            ResetZoneEditor();
            await LoadZonesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_5284D5D8D54A", ex.Message),
                DeliveryText.Get("Delivery_084563113E92"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SaveZoneButton.IsEnabled = true;
        }
    }

    private async void ToggleZoneButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedZone == null)
        {
            return;
        }

        // Local copy, because ResetZoneEditor and the grid's selection events set the field to
        // null during the awaits.
        var selected = _selectedZone;
        ToggleZoneButton.IsEnabled = false;

        try
        {
            // The new state is the inverse of IsActive as loaded at the last grid refresh.
            var newState = !selected.IsActive;
            await _zoneService.SetActiveAsync(_restaurantId, selected.Id, newState);
            ZoneStatusText.Text = newState
                ? DeliveryText.Get("Delivery_1AFED5AFC3D0")
                : DeliveryText.Get("Delivery_38AC2AA53A66");
            ResetZoneEditor();
            await LoadZonesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_52ACE1F18D5E", ex.Message),
                DeliveryText.Get("Delivery_084563113E92"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void NewZoneButton_Click(object sender, RoutedEventArgs e)
    {
        ResetZoneEditor();
        ZoneStatusText.Text = string.Empty;
        ZoneNameTextBox.Focus();
    }

    private void ResetZoneEditor()
    {
        _selectedZone = null;
        ZonesGrid.SelectedItem = null;
        ZoneNameTextBox.Clear();
        ZoneFeeTextBox.Text = CurrencyInfo.InputFormat;
        SaveZoneButton.Content = DeliveryText.Get("Delivery_A1A76E29BA4D");
        ToggleZoneButton.Content = DeliveryText.Get("Delivery_FB1E6FA55327");
        ToggleZoneButton.IsEnabled = false;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Grid row that keeps the domain zone for selection and carries ready-made display text; Name
    /// forwards to the zone so the grid can bind to it.
    /// </summary>
    private sealed record ZoneRow(DeliveryZone Zone, string FeeText, string StatusText)
    {
        public string Name => Zone.Name;
    }
}

internal static class DeliveryText
{
    /// <summary>
    /// de-DE when the current language is "de", otherwise en-US. It is evaluated on every access,
    /// so later calls follow a language switch.
    /// </summary>
    public static CultureInfo Culture =>
        CultureInfo.GetCultureInfo(Localization.LocalizationManager.CurrentLanguage == "de" ? "de-DE" : "en-US");

    /// <summary>
    /// Looks the key up in the application resources; a missing or non-string resource returns the
    /// key itself.
    /// </summary>
    public static string Get(string key) =>
        System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    /// <summary>
    /// Builds the key from the English text: SHA-256 over its UTF-8 bytes, the first 12 uppercase
    /// hex characters (6 bytes), prefixed with "Delivery_". If nothing is found, the generated key
    /// is shown, not the English text.
    /// </summary>
    public static string Translate(string english) =>
        Get("Delivery_" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(english))).Substring(0, 12));
    /// <summary>
    /// Formats with Culture, so numbers and dates in args follow de-DE or en-US.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(Culture, Get(key), args);

    public static string Render(FormattableString text) =>
        text.ToString(Culture);

    /// <summary>
    /// OutForDelivery is given spaced English text before lookup; every other status uses its enum
    /// name.
    /// </summary>
    public static string Status(DeliveryStatus status) =>
        Translate(status == DeliveryStatus.OutForDelivery ? "Out for Delivery" : status.ToString());

    /// <summary>
    /// Only Cash and Card are translated; any other provider shows its raw enum name.
    /// </summary>
    public static string Payment(DeliveryPaymentProvider provider) =>
        provider switch
        {
            DeliveryPaymentProvider.Cash => Translate("Cash"),
            DeliveryPaymentProvider.Card => Translate("Card"),
            _ => provider.ToString()
        };

    /// <summary>
    /// European substitution keeps digits in European form regardless of the flow direction.
    /// </summary>
    public static void Configure(FrameworkElement view)
    {
        view.FlowDirection = Localization.LocalizationManager.CurrentFlowDirection;
        view.Language = System.Windows.Markup.XmlLanguage.GetLanguage(Culture.Name);
        System.Windows.Media.NumberSubstitution.SetSubstitution(
            view, System.Windows.Media.NumberSubstitutionMethod.European);
    }

    /// <summary>
    /// Applies the same settings as the window overload to a FlowDocument.
    /// </summary>
    public static void Configure(System.Windows.Documents.FlowDocument document)
    {
        document.FlowDirection = Localization.LocalizationManager.CurrentFlowDirection;
        document.Language = System.Windows.Markup.XmlLanguage.GetLanguage(Culture.Name);
        System.Windows.Media.NumberSubstitution.SetSubstitution(
            document, System.Windows.Media.NumberSubstitutionMethod.European);
    }
}
