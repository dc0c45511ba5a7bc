using System;
using RestaurantPOS.Application;
using RestaurantPOS.POS.Localization;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// First-run setup screen: language, country, currency, restaurant name
/// and the first user account.
/// </summary>
public partial class FirstRunSetupWindow : Window
{
    // Loading flag so the SelectionChanged handlers below do not
    // react to the default selections made in the constructor.
    private bool _loading = true;

    /// <summary>
    /// Two-letter code of the Windows region setting, or an empty string
    /// when the current region cannot be resolved.
    /// </summary>
    private static string SafeRegion()
    {
        try { return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpperInvariant(); }
        catch (ArgumentException) { return ""; }
    }

    private static string DefaultCurrency(string country) =>
        country switch
        {
            "IQ" => "IQD",
            "SY" => "SYN",
            _ => "EUR"
        };

    public FirstRunSetupWindow()
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.CurrentFlowDirection;
        // Pre-select the current language, the country from the Windows
        // region (falling back to IQ) and that country's default currency.
        SelectByTag(LanguageComboBox, LocalizationManager.CurrentLanguage);
        var region = SafeRegion();
        // Only SY and DE are taken from the Windows region; any other or unresolved region falls
        // back to IQ.
        SelectByTag(CountryComboBox, region is "SY" or "DE" ? region : "IQ");
        // The currency follows the country picked on the line above, so these two selections must
        // stay in this order.
        SelectByTag(CurrencyComboBox, DefaultCurrency(CountryTag()));
        // Cleared only after the defaults are set, so the SelectionChanged handlers ignore the
        // constructor's own selections.
        _loading = false;
        RestaurantNameTextBox.Focus();
    }

    private static void SelectByTag(ComboBox box, string tag)
    {
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            // Tags are compared case-insensitively, and a tag with no matching item leaves the
            // current selection unchanged.
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// With nothing selected this falls back to IQ, the same default the constructor uses.
    /// </summary>
    private string CountryTag() =>
        (CountryComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "IQ";

    private string CurrencyTag() =>
        (CurrencyComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? DefaultCurrency(CountryTag());

    private void CountryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Any country change overwrites a currency the user picked by hand with that country's
        // default.
        SelectByTag(CurrencyComboBox, DefaultCurrency(CountryTag()));
    }

    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Apply and persist the picked language right away and re-mirror
        // this window so it flips direction as the user picks.
        if (_loading || LanguageComboBox.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        LocalizationManager.SetLanguage(tag);
        LanguagePreference.Save(tag);
        FlowDirection = LocalizationManager.CurrentFlowDirection;
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorTextBlock.Visibility = Visibility.Collapsed;
        var restaurantName  = RestaurantNameTextBox.Text;
        var fullName        = FullNameTextBox.Text;
        var username        = UsernameTextBox.Text;
        var password        = PasswordBox.Password;
        var confirm         = ConfirmPasswordBox.Password;

        // Only the password match is checked here; any other rejection comes back from the setup
        // service as an exception and is shown as its message.
        if (password != confirm)
        {
            ShowError(L("FirstRun_PasswordMismatch"));
            return;
        }

        // Disabled while the async setup runs so a second click cannot start a second
        // initialization; the finally block turns it back on.
        CreateButton.IsEnabled = false;
        try
        {
            // A fresh scope gives the setup service its own dependencies and disposes them when
            // this block ends.
            using var scope = App.CreateScope();
            var setup = scope.ServiceProvider.GetRequiredService<IFirstRunSetupService>();
            await setup.InitializeAsync(restaurantName, username, password, fullName, CountryTag(), CurrencyTag());
            // Refresh the active currency now that the settings exist.
            App.RefreshActiveCurrency();

            MessageBox.Show(L("FirstRun_Success"), "Bozo.18.21", MessageBoxButton.OK, MessageBoxImage.Information);

            // Continue the normal login flow
            var login = new LoginWindow();
            // The login window becomes the main window before this one closes.
            System.Windows.Application.Current.MainWindow = login;
            login.Show();
            this.Close();
        }
        catch (Exception ex)
        {
            // The exception message is shown as it is, without localization.
            ShowError(ex.Message);
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorTextBlock.Text       = message;
        ErrorTextBlock.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A missing resource shows its key, so untranslated keys are visible on screen.
    /// </summary>
    private static string L(string key) =>
        System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
}
