/*
 * Backs the settings screen: it loads the single restaurant record (the first one returned) into
 * the form, validates the edits and either creates the restaurant or updates it, and manages the
 * logo file, the SMTP password, the cash register identity, the UI language and backups. Loading
 * sets _isLoadingSettings so the country handler does not change the currency while fields are
 * filled in by code. Logo and language choices stay pending in fields until Save, which applies
 * them in a fixed order around the service calls. A currency change or a new language sends the
 * user back to login. Every error shown to the user goes through LocalizedSettingsError.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.POS.Localization;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RestaurantPOS.POS.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Turns an exception into a message for the user, after tracing the full exception. Two
    /// currency-change keys become localized text, with counts read from ex.Data. For example,
    /// OpenOrders = 3 and ActiveDeliveries = 1 add a formatted detail line after a blank line. If
    /// either value is not an int, the details are left out. The logo messages are already
    /// localized when thrown, so they pass through unchanged. Anything else gets a generic hint in
    /// the current language: German, Arabic, or English as the fallback.
    /// </summary>
    private static string LocalizedSettingsError(Exception ex)
    {
        System.Diagnostics.Trace.TraceError(ex.ToString());
        // Matches on the raw resource key, so the thrower must put the key itself, not translated
        // text, in the message.
        if (ex.Message == "CurrencyChange_OpenOrders")
        {
            var message = L(ex.Message);
            if (ex.Data["OpenOrders"] is int open
                && ex.Data["ActiveDeliveries"] is int deliveries)
                message += "\n\n" + string.Format(L("CurrencyChange_OpenOrdersDetails"), open, deliveries);
            return message;
        }

        if (ex.Message == "CurrencyChange_CloseRegister")
        {
            var message = L(ex.Message);
            if (ex.Data["UnclosedPayments"] is int count)
                message += "\n\n" + string.Format(L("CurrencyChange_CloseRegisterDetails"), count);
            return message;
        }

        // ApplyPendingRestaurantLogo throws with L() of these keys, so comparing against the same
        // lookups recognises them.
        if (ex.Message == L("Settings_LogoMissing") || ex.Message == L("Settings_LogoFormat"))
            return ex.Message;

        return LocalizationManager.CurrentLanguage switch
        {
            "de" => "Prüfen Sie Ihre Eingaben sowie Datei- und Zugriffsrechte. Versuchen Sie es erneut.",
            "ar" => "تحقق من البيانات المدخلة والملفات وصلاحيات الوصول، ثم حاول مجدداً.",
            _ => "Check your entries, files and access permissions, then try again."
        };
    }

    /// <summary>
    /// Looks the key up in application resources and falls back to the key itself. A missing
    /// translation therefore shows the key rather than null.
    /// </summary>
    private static string L(string key)
        => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;

    /// <summary>
    /// Services are resolved once in the constructor. GetRequiredService throws if a registration
    /// is missing, so the view cannot be built without all four.
    /// </summary>
    private readonly IRestaurantService _restaurantService;
    private readonly ISmtpCredentialStore _smtpCredentialStore;
    private readonly IBackupService _backupService;
    private readonly ICashRegisterIdentityService _cashRegisterIdentityService;
    /// <summary>
    /// The restaurant as last loaded or saved. Null means no restaurant exists yet, and Save then
    /// takes the create path.
    /// </summary>
    private Restaurant? _currentRestaurant;
    /// <summary>
    /// True while SettingsView_Loaded fills the controls. It stops CountryComboBox_SelectionChanged
    /// from overriding the stored currency.
    /// </summary>
    private bool _isLoadingSettings;
    /// <summary>
    /// A logo file the user picked but that is not yet saved. It is copied into the managed logo
    /// folder only when Save runs ApplyPendingRestaurantLogo.
    /// </summary>
    private string? _pendingRestaurantLogoSourcePath;
    /// <summary>
    /// Set by the remove button. At save time it takes precedence over any pending source path.
    /// </summary>
    private bool _removeRestaurantLogoPending;
    /// <summary>
    /// The language picked in the dialog. It starts as the active language and is only applied by
    /// ApplyLanguageAfterSave.
    /// </summary>
    private string _selectedLanguage = LocalizationManager.CurrentLanguage;

    public SettingsView(IServiceProvider serviceProvider)
    {
        // Must run first, because the named controls used below are created by
        // InitializeComponent.
        InitializeComponent();
        DeliveryText.Configure(this);
        StyleSettingsButton(ChooseLanguageButton, "\uE774", "#7C3AED");
        StyleSettingsButton(SaveSettingsButton, "\uE74E", "#16A34A");
        StyleSettingsButton(CreateBackupButton, "\uE74E", "#2563EB");
        StyleSettingsButton(RestoreBackupButton, "\uE777", "#D97706");
        StyleSettingsButton(ChooseRestaurantLogoButton, "\uE8B9", "#2563EB");
        StyleSettingsButton(RemoveRestaurantLogoButton, "\uE74D", "#DC2626");
        // The button text uses _selectedLanguage, which is already set by its field initializer at
        // this point.
        UpdateLanguageButton();
        _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
        _backupService = serviceProvider.GetRequiredService<IBackupService>();
        _smtpCredentialStore = serviceProvider.GetRequiredService<ISmtpCredentialStore>();
        _cashRegisterIdentityService = serviceProvider.GetRequiredService<ICashRegisterIdentityService>();
        // Data is loaded on Loaded, not in the constructor, so the async service calls run with
        // the visual tree ready.
        Loaded += SettingsView_Loaded;
    }

    /// <summary>
    /// Loads the shared style dictionary from the assembly resource on every call, then sets the
    /// icon glyph and parses the hex colour string into a brush. BrushConverter throws on a
    /// malformed colour string.
    /// </summary>
    private static void StyleSettingsButton(Button button, string glyph, string color)
    {
        var styles = new ResourceDictionary { Source = new Uri("/Meldevik.18.21;component/Views/SettingsButtonStyles.xaml", UriKind.Relative) };
        button.Style = (Style)styles["SettingsActionButton"];
        MenuButtonIcon.SetGlyph(button, glyph);
        button.Background = (Brush)new BrushConverter().ConvertFromString(color)!;
    }

    /// <summary>
    /// Shows the pending choice, not the active language, so the label can differ from the UI
    /// language until Save.
    /// </summary>
    private void UpdateLanguageButton()
        => ChooseLanguageButton.Content = L("Settings_Language") + ": " + _selectedLanguage switch
        {
            "de" => "Deutsch",
            "ar" => "العربية",
            _ => "English"
        };

    /// <summary>
    /// Builds a modal dialog in code with one button per supported language. The currently selected
    /// language's button gets a different colour. Clicking a button stores its code and sets
    /// DialogResult, which closes the dialog. Closing the window any other way leaves the selection
    /// unchanged.
    /// </summary>
    private void ChooseLanguageButton_Click(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Margin = new Thickness(24) };
        var dialog = new Window
        {
            Owner = Window.GetWindow(this),
            Title = L("Settings_Language"),
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Content = panel
        };

        foreach (var option in new[]
        {
            (Code: "en", Name: "English"),
            (Code: "de", Name: "Deutsch"),
            (Code: "ar", Name: "العربية")
        })
        {
            // A per-iteration copy captured by the click lambda, so each button keeps its own
            // code.
            var code = option.Code;
            var button = new Button
            {
                Content = option.Name,
                Margin = new Thickness(0, 6, 0, 6),
                Padding = new Thickness(20, 14, 20, 14)
            };
            StyleSettingsButton(button, "\uE774", code == _selectedLanguage ? "#16A34A" : "#2563EB");
            button.Click += (_, _) =>
            {
                _selectedLanguage = code;
                UpdateLanguageButton();
                dialog.DialogResult = true;
            };
            panel.Children.Add(button);
        }

        dialog.ShowDialog();
    }

    /// <summary>
    /// Does nothing when the language is unchanged, unless refreshSession forces it (Save passes
    /// true after a currency change). Otherwise the new language is set and the host window returns
    /// to login. This is queued through the dispatcher, so it runs after the current click handler
    /// has finished. If the view is not hosted in a MainWindow, host is null and only the language
    /// changes.
    /// </summary>
    private void ApplyLanguageAfterSave(bool refreshSession = false)
    {
        if (!refreshSession && _selectedLanguage == LocalizationManager.CurrentLanguage)
            return;

        var host = Window.GetWindow(this) as MainWindow;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            LocalizationManager.SetLanguage(_selectedLanguage);
            host?.ReturnToLogin();
        }));
    }

    /// <summary>
    /// Loads the auto-backup panel first, outside the try, and then the restaurant. Without a
    /// restaurant the form is reset to defaults for first-time creation and manual backup is
    /// disabled. With one, the fields and the cash register identity are filled in. The early
    /// return still reaches finally, which clears _isLoadingSettings.
    /// </summary>
    private async void SettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        LoadAutoBackupUi();

        try
        {
            _isLoadingSettings = true;

            _currentRestaurant = (await _restaurantService.GetAllAsync())
                .FirstOrDefault();

            if (_currentRestaurant is null)
            {
                RestaurantNameTextBox.Clear();
                AddressTextBox.Clear();
                PhoneTextBox.Clear();
                ClearRestaurantLogoPreview();
                _pendingRestaurantLogoSourcePath = null;
                _removeRestaurantLogoPending = false;
                TaxNumberTextBox.Clear();
                VatIdTextBox.Clear();
                CashRegisterSerialNumberTextBox.Clear();
                SmtpFromEmailTextBox.Clear();
                SmtpHostTextBox.Clear();
                SmtpPortTextBox.Clear();
                SmtpUsernameTextBox.Clear();
                SmtpPasswordBox.Clear();
                SmtpUseSslCheckBox.IsChecked = true;
                SmtpPasswordStatusText.Text = L("Settings_SmtpNoPassword");

                // Index 0 is a starting default. The country handler does not run here because the
                // loading flag is set.
                CountryComboBox.SelectedIndex = 0;
                CurrencyComboBox.SelectedIndex = 0;
                ReceiptPaperSizeComboBox.SelectedIndex = 0;

                SaveSettingsButton.Content = L("Settings_CreateRestaurant");
                SaveSettingsButton.IsEnabled = true;
                CreateBackupButton.IsEnabled = false;

                return;
            }

            // Synchronous, apart from the SMTP password status, which it starts without awaiting.
            LoadRestaurantSettings();
            await LoadCashRegisterIdentityAsync();

            SaveSettingsButton.Content = L("Settings_SaveSettings");
            SaveSettingsButton.IsEnabled = true;
            CreateBackupButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Load errors are shown but not rethrown, because an exception escaping an async void
            // handler would reach the dispatcher.
            System.Windows.MessageBox.Show(
                L("Settings_LoadError") + "\n\n" + LocalizedSettingsError(ex),
                L("Settings_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _isLoadingSettings = false;
        }
    }

    /// <summary>
    /// Copies the restaurant into the controls and converts null optional values to empty text. It
    /// discards any pending logo change and reloads the preview from the stored path. The password
    /// box is always emptied, because the stored password is never shown; only its status is.
    /// </summary>
    private void LoadRestaurantSettings()
    {
        if (_currentRestaurant is null)
            return;

        RestaurantNameTextBox.Text = _currentRestaurant.Name;
        AddressTextBox.Text = _currentRestaurant.Address ?? string.Empty;
        PhoneTextBox.Text = _currentRestaurant.Phone ?? string.Empty;
        _pendingRestaurantLogoSourcePath = null;
        _removeRestaurantLogoPending = false;
        LoadRestaurantLogoPreview(_currentRestaurant.LogoPath);
        TaxNumberTextBox.Text = _currentRestaurant.TaxNumber ?? string.Empty;
        VatIdTextBox.Text = _currentRestaurant.VatId ?? string.Empty;
        // Called directly because the guarded selection handler skips this step while loading.
        ShowGermanOnlyFields(_currentRestaurant.CountryCode);

        SmtpFromEmailTextBox.Text = _currentRestaurant.EmailFromAddress ?? string.Empty;
        SmtpHostTextBox.Text = _currentRestaurant.SmtpHost ?? string.Empty;
        SmtpPortTextBox.Text = _currentRestaurant.SmtpPort?.ToString() ?? string.Empty;
        SmtpUsernameTextBox.Text = _currentRestaurant.SmtpUsername ?? string.Empty;
        SmtpUseSslCheckBox.IsChecked = _currentRestaurant.SmtpUseSsl;
        SmtpPasswordBox.Clear();
        // Fire-and-forget. LoadSmtpPasswordStatusAsync catches its own errors, so none go
        // unobserved.
        _ = LoadSmtpPasswordStatusAsync();

        // Country is selected before currency, so the stored currency is the one left selected.
        SelectComboBoxItemByTag(CountryComboBox, _currentRestaurant.CountryCode);
        SelectComboBoxItemByTag(CurrencyComboBox, _currentRestaurant.CurrencyCode);

        SelectCurrentPaperSize();
    }

    /// <summary>
    /// Once an identity exists, its serial number becomes read-only. An empty box stays editable,
    /// so a serial can be entered and created on the next Save.
    /// </summary>
    private async Task LoadCashRegisterIdentityAsync()
    {
        if (_currentRestaurant is null) return;
        var identity = await _cashRegisterIdentityService.GetByRestaurantAsync(_currentRestaurant.Id);
        CashRegisterSerialNumberTextBox.Text = identity?.SerialNumber ?? string.Empty;
        CashRegisterSerialNumberTextBox.IsReadOnly = identity is not null;
    }

    /// <summary>
    /// Shows the VAT ID only for country code "DE", compared case-insensitively. A null code hides
    /// it.
    /// </summary>
    private void ShowGermanOnlyFields(string? countryCode)
    {
        var visibility = string.Equals(countryCode, "DE", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;
        VatIdLabel.Visibility = visibility;
        VatIdTextBox.Visibility = visibility;
    }

    /// <summary>
    /// Reacts only to user changes, since loading sets _isLoadingSettings. Three country tags map
    /// to a currency tag, and other countries leave the currency selection as it is. For example,
    /// choosing "IQ" selects the item tagged "IQD".
    /// </summary>
    private void CountryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingSettings) return;
        if (CountryComboBox.SelectedItem is not ComboBoxItem item) return;
        var country = item.Tag?.ToString();
        ShowGermanOnlyFields(country);
        // Country implies currency, so pick it for them.
        var currency = country switch
        {
            "DE" => "EUR",
            "SY" => "SYN",
            "IQ" => "IQD",
            _ => null
        };
        if (currency is not null)
            SelectComboBoxItemByTag(CurrencyComboBox, currency);
    }

    /// <summary>
    /// Selects the item whose Tag parses to the stored ReceiptPaperSize. Items with no Tag or an
    /// unparsable one are skipped. If nothing matches, it falls back to the first item.
    /// </summary>
    private void SelectCurrentPaperSize()
    {
        if (_currentRestaurant is null)
            return;

        foreach (var item in ReceiptPaperSizeComboBox.Items)
        {
            if (item is ComboBoxItem comboBoxItem &&
                comboBoxItem.Tag is not null &&
                Enum.TryParse<ReceiptPaperSize>(
                    comboBoxItem.Tag.ToString(),
                    out var paperSize) &&
                paperSize == _currentRestaurant.ReceiptPaperSize)
            {
                ReceiptPaperSizeComboBox.SelectedItem = comboBoxItem;
                return;
            }
        }

        ReceiptPaperSizeComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Selects the first item whose Tag matches case-insensitively. A blank tag, or no match,
    /// leaves the current selection untouched.
    /// </summary>
    private static void SelectComboBoxItemByTag(ComboBox comboBox, string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return;

        foreach (var item in comboBox.Items)
        {
            if (item is ComboBoxItem comboBoxItem &&
                string.Equals(
                    comboBoxItem.Tag?.ToString(),
                    tag,
                    StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = comboBoxItem;
                return;
            }
        }
    }

    /// <summary>
    /// Validates the form in order and stops at the first problem with a message: name, then
    /// country, currency and paper size selections, then their tags, then the SMTP port. After
    /// that, inside the try, come the currency and VAT confirmations, and then either the create
    /// path or the update path. Returns inside the try still run finally, which re-enables the
    /// button.
    /// </summary>
    private async void SaveSettingsButton_Click(
    object sender,
    RoutedEventArgs e)
    {
        var restaurantName = RestaurantNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(restaurantName))
        {
            System.Windows.MessageBox.Show(
                L("Settings_RequiredRestaurantName"),
                L("Settings_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            RestaurantNameTextBox.Focus();
            return;
        }

        if (CountryComboBox.SelectedItem is not ComboBoxItem selectedCountryItem)
        {
            System.Windows.MessageBox.Show(
                L("Settings_SelectCountry"),
                L("Settings_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (CurrencyComboBox.SelectedItem is not ComboBoxItem selectedCurrencyItem)
        {
            System.Windows.MessageBox.Show(
                L("Settings_SelectCurrency"),
                L("Settings_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (ReceiptPaperSizeComboBox.SelectedItem is not ComboBoxItem selectedPaperSizeItem)
        {
            System.Windows.MessageBox.Show(
                L("Settings_SelectPaperSize"),
                L("Settings_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var countryCode = selectedCountryItem.Tag?.ToString();
        var currencyCode = selectedCurrencyItem.Tag?.ToString();

        if (string.IsNullOrWhiteSpace(countryCode) ||
            string.IsNullOrWhiteSpace(currencyCode))
        {
            System.Windows.MessageBox.Show(
                L("Settings_InvalidCountryCurrency"),
                L("Settings_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        if (selectedPaperSizeItem.Tag is null ||
            !Enum.TryParse<ReceiptPaperSize>(
                selectedPaperSizeItem.Tag.ToString(),
                out var selectedPaperSize))
        {
            System.Windows.MessageBox.Show(
                L("Settings_InvalidPaperSize"),
                L("Settings_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // An empty port box means no port (null). Otherwise the value must be a whole number from
        // 1 to 65535: "587" is accepted, while "0" or "70000" is rejected and the box gets focus.
        int? smtpPort = null;
        if (!string.IsNullOrWhiteSpace(SmtpPortTextBox.Text))
        {
            if (!int.TryParse(SmtpPortTextBox.Text.Trim(), out var port) ||
                port is < 1 or > 65535)
            {
                System.Windows.MessageBox.Show(
                    L("Settings_SmtpInvalidPort"),
                    L("Settings_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                SmtpPortTextBox.Focus();
                return;
            }
            smtpPort = port;
        }

        try
        {
            SaveSettingsButton.IsEnabled = false;

            // Syrian switch: optionally rescale stored amounts by 100.
            decimal? conversionFactor = null;
            // Only an existing restaurant whose currency code really changes (case-insensitive)
            // gets asked.
            if (_currentRestaurant is not null &&
                !string.Equals(
                    _currentRestaurant.CurrencyCode,
                    currencyCode,
                    StringComparison.OrdinalIgnoreCase))
            {
                // A non-null factor picks the direction text: below 1 shows "÷ 100", otherwise "×
                // 100". Yes passes the factor to UpdateAsync. No keeps the currency change without
                // rescaling. Cancel aborts the whole save.
                var factor = CurrencyInfo.SyrianConversionFactor(
                    _currentRestaurant.CurrencyCode,
                    currencyCode);
                if (factor is not null)
                {
                    var direction = factor.Value < 1 ? "÷ 100" : "× 100";
                    var answer = System.Windows.MessageBox.Show(
                        string.Format(L("Settings_SyrianConvertPrompt"), direction),
                        L("Settings_Title"),
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Cancel)
                        return;
                    if (answer == MessageBoxResult.Yes)
                        conversionFactor = factor.Value;
                }
                else if (System.Windows.MessageBox.Show(
                        L("Settings_CurrencyChangeConfirm"),
                        L("Settings_Title"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // Losing VAT needs an explicit confirmation.
            if (_currentRestaurant is not null &&
                CurrencyInfo.VatApplies(_currentRestaurant.CountryCode) &&
                !CurrencyInfo.VatApplies(countryCode) &&
                System.Windows.MessageBox.Show(
                    L("Settings_NoVatConfirm"),
                    L("Settings_Title"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // First save: create the restaurant.
            if (_currentRestaurant is null)
            {
                Restaurant restaurant = new()
                {
                    Name = restaurantName,
                    Address = string.IsNullOrWhiteSpace(AddressTextBox.Text)
                        ? null
                        : AddressTextBox.Text.Trim(),
                    Phone = string.IsNullOrWhiteSpace(PhoneTextBox.Text)
                        ? null
                        : PhoneTextBox.Text.Trim(),
                    TaxNumber = string.IsNullOrWhiteSpace(TaxNumberTextBox.Text)
                        ? null
                        : TaxNumberTextBox.Text.Trim(),
                    VatId = string.IsNullOrWhiteSpace(VatIdTextBox.Text)
                        ? null
                        : VatIdTextBox.Text.Trim(),
                    EmailFromAddress = NormalizeOptional(SmtpFromEmailTextBox.Text),
                    SmtpHost = NormalizeOptional(SmtpHostTextBox.Text),
                    SmtpPort = smtpPort,
                    SmtpUsername = NormalizeOptional(SmtpUsernameTextBox.Text),
                    SmtpUseSsl = SmtpUseSslCheckBox.IsChecked == true,
                    CountryCode = countryCode,
                    CurrencyCode = currencyCode,
                    ReceiptPaperSize = selectedPaperSize
                };

                // The restaurant now exists and _currentRestaurant points to it. If a later step
                // throws, a retry goes through the update path instead of creating a second
                // record.
                await _restaurantService.CreateAsync(restaurant);
                _currentRestaurant = restaurant;

                // Runs after creation and names the logo file after restaurant.Id. UpdateAsync is
                // called again only when a logo path was set, so the path is stored.
                ApplyPendingRestaurantLogo(restaurant);
                if (!string.IsNullOrWhiteSpace(restaurant.LogoPath))
                    await _restaurantService.UpdateAsync(restaurant);

                // Password and identity are stored after the restaurant exists, because both are
                // keyed by its Id.
                await SaveSmtpPasswordIfEnteredAsync(restaurant);
                await EnsureCashRegisterIdentityAsync(restaurant);

                SaveSettingsButton.Content = L("Settings_SaveSettings");
                CreateBackupButton.IsEnabled = true;

                RestaurantPOS.POS.Localization.LanguagePreference.Save(_selectedLanguage);
                System.Windows.MessageBox.Show(
                    L("Settings_RestaurantCreated"),
                    L("Settings_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Without refreshSession, this returns to login only if the language was changed.
                ApplyLanguageAfterSave();
                return;
            }

            // Update existing.
            var currentRestaurant = await _restaurantService.GetByIdAsync(_currentRestaurant.Id)
                ?? throw new InvalidOperationException("Restaurant information is not available.");
            // Compared against the freshly loaded currency. True forces a return to login after
            // saving.
            var currencyWasChanged = !string.Equals(
                currentRestaurant.CurrencyCode,
                currencyCode,
                StringComparison.OrdinalIgnoreCase);

            currentRestaurant.Name = restaurantName;
            currentRestaurant.Address = string.IsNullOrWhiteSpace(AddressTextBox.Text)
                ? null
                : AddressTextBox.Text.Trim();
            currentRestaurant.Phone = string.IsNullOrWhiteSpace(PhoneTextBox.Text)
                ? null
                : PhoneTextBox.Text.Trim();
            currentRestaurant.TaxNumber = string.IsNullOrWhiteSpace(TaxNumberTextBox.Text)
                ? null
                : TaxNumberTextBox.Text.Trim();
            currentRestaurant.VatId = string.IsNullOrWhiteSpace(VatIdTextBox.Text)
                ? null
                : VatIdTextBox.Text.Trim();
            currentRestaurant.EmailFromAddress = NormalizeOptional(SmtpFromEmailTextBox.Text);
            currentRestaurant.SmtpHost = NormalizeOptional(SmtpHostTextBox.Text);
            currentRestaurant.SmtpPort = smtpPort;
            currentRestaurant.SmtpUsername = NormalizeOptional(SmtpUsernameTextBox.Text);
            currentRestaurant.SmtpUseSsl = SmtpUseSslCheckBox.IsChecked == true;
            currentRestaurant.CountryCode = countryCode;
            currentRestaurant.CurrencyCode = currencyCode;
            currentRestaurant.ReceiptPaperSize = selectedPaperSize;

            // Runs before UpdateAsync, so the new or cleared LogoPath is saved in the same update.
            // A logo error throws before anything is persisted.
            ApplyPendingRestaurantLogo(currentRestaurant);
            await _restaurantService.UpdateAsync(currentRestaurant, conversionFactor);

            _currentRestaurant = currentRestaurant;
            // Called after the update so the rest of the app picks up the saved currency.
            App.RefreshActiveCurrency();
            await SaveSmtpPasswordIfEnteredAsync(currentRestaurant);
            await EnsureCashRegisterIdentityAsync(currentRestaurant);
            LanguagePreference.Save(_selectedLanguage);

            System.Windows.MessageBox.Show(
                L("Settings_SavedSuccessfully"),
                L("Settings_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            ApplyLanguageAfterSave(currencyWasChanged);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                L("Settings_SaveError") + "\n\n" + LocalizedSettingsError(ex),
                L("Settings_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SaveSettingsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sets the status text from whether the credential store holds a non-empty password for this
    /// restaurant. Any failure reading it is caught and shown as a read error instead.
    /// </summary>
    private async Task LoadSmtpPasswordStatusAsync()
    {
        if (_currentRestaurant is null) return;
        try
        {
            var password = await _smtpCredentialStore.GetPasswordAsync(_currentRestaurant.Id);
            SmtpPasswordStatusText.Text = string.IsNullOrEmpty(password)
                ? L("Settings_SmtpNoPassword")
                : L("Settings_SmtpPasswordSaved");
        }
        catch
        {
            SmtpPasswordStatusText.Text = L("Settings_SmtpPasswordReadError");
        }
    }

    /// <summary>
    /// An empty password box means "keep the stored password", so there is no way to clear a saved
    /// password from here. After saving, the box is emptied so the secret does not stay in the
    /// control.
    /// </summary>
    private async Task SaveSmtpPasswordIfEnteredAsync(Restaurant restaurant)
    {
        var password = SmtpPasswordBox.Password;
        if (string.IsNullOrEmpty(password)) return;
        await _smtpCredentialStore.SavePasswordAsync(restaurant.Id, password);
        SmtpPasswordBox.Clear();
        SmtpPasswordStatusText.Text = L("Settings_SmtpPasswordSaved");
    }

    /// <summary>
    /// Trims non-blank input and maps empty or whitespace-only text to null. For example, "
    /// smtp.host  " becomes "smtp.host" and "   " becomes null.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Creates a cash register identity only once per restaurant. An existing identity wins, and
    /// its serial replaces whatever was typed. With no identity and a blank serial, nothing is
    /// created. Otherwise the trimmed serial is sent together with the two fixed strings, and the
    /// box becomes read-only with the serial returned by the service.
    /// </summary>
    private async Task EnsureCashRegisterIdentityAsync(Restaurant restaurant)
    {
        var existing = await _cashRegisterIdentityService.GetByRestaurantAsync(restaurant.Id);
        if (existing is not null)
        {
            CashRegisterSerialNumberTextBox.Text = existing.SerialNumber;
            CashRegisterSerialNumberTextBox.IsReadOnly = true;
            return;
        }

        var serialNumber = CashRegisterSerialNumberTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(serialNumber))
            return;

        var identity = await _cashRegisterIdentityService.CreateAsync(
            restaurant.Id,
            serialNumber,
            "Meldevik.18.21",
            "1.0.0");
        CashRegisterSerialNumberTextBox.Text = identity.SerialNumber;
        CashRegisterSerialNumberTextBox.IsReadOnly = true;
    }

    /// <summary>
    /// Suppresses AutoBackupCheckBox_Changed while LoadAutoBackupUi sets the checkbox from code, so
    /// loading does not write the settings back.
    /// </summary>
    private bool _loadingBackupUi;

    private void LoadAutoBackupUi()
    {
        _loadingBackupUi = true;
        try
        {
            // Settings are re-read from AutoBackup each time, not cached in this view.
            var settings = AutoBackup.Load();
            AutoBackupCheckBox.IsChecked = settings.Enabled;
            ShowAutoBackupState(settings);
        }
        finally { _loadingBackupUi = false; }
    }

    /// <summary>
    /// Shows the effective folder, resolved by FolderOf so a null folder shows its default. It
    /// shows the last success time in local time with the short "g" format, or a "never" text. Any
    /// last error is added on a new line, and the text turns red instead of gray.
    /// </summary>
    private void ShowAutoBackupState(AutoBackupSettings settings)
    {
        AutoBackupFolderTextBox.Text = AutoBackup.FolderOf(settings);
        var last = settings.LastSuccessUtc is null
            ? L("Backup_AutoNever")
            : string.Format(L("Backup_AutoLast"),
                settings.LastSuccessUtc.Value.ToLocalTime().ToString("g"));
        AutoBackupStatusText.Text = settings.LastError is null
            ? last
            : last + "\n" + string.Format(L("Backup_BannerError"), settings.LastError);
        AutoBackupStatusText.Foreground = settings.LastError is null
            ? System.Windows.Media.Brushes.DimGray
            : System.Windows.Media.Brushes.Firebrick;
    }

    /// <summary>
    /// Also ignores changes before the view is loaded. Each handler below loads the current
    /// settings and changes one property with a `with` copy, so other stored values are kept.
    /// </summary>
    private void AutoBackupCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingBackupUi || !IsLoaded) return;
        var settings = AutoBackup.Load() with
        {
            Enabled = AutoBackupCheckBox.IsChecked == true
        };
        AutoBackup.Save(settings);
        ShowAutoBackupState(settings);
    }

    private void ChooseAutoBackupFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = L("Backup_AutoFolderChoose")
        };
        // A cancelled folder dialog leaves the settings untouched.
        if (dialog.ShowDialog() != true) return;
        var settings = AutoBackup.Load() with { Folder = dialog.FolderName };
        AutoBackup.Save(settings);
        ShowAutoBackupState(settings);
    }

    private void UseDefaultAutoBackupFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting Folder to null clears the custom choice, so FolderOf falls back to its default.
        var settings = AutoBackup.Load() with { Folder = null };
        AutoBackup.Save(settings);
        ShowAutoBackupState(settings);
    }

    /// <summary>
    /// Finds the database file through a short-lived DI scope and disposes the scope before the
    /// backup runs. If no path can be found, it returns silently. BackupNowAsync reports success
    /// and a message as a tuple, and the status panel is refreshed from saved settings either way.
    /// </summary>
    private async void AutoBackupNowButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AutoBackupNowButton.IsEnabled = false;

            string? sourcePath;
            using (var scope = App.CreateScope())
            {
                var ownDb = scope.ServiceProvider
                    .GetRequiredService<AppDbContext>();
                sourcePath = AutoBackup.DatabasePathOf(ownDb);
            }
            if (sourcePath is null) return;

            var (ok, message) = await AutoBackup.BackupNowAsync(sourcePath);
            ShowAutoBackupState(AutoBackup.Load());

            System.Windows.MessageBox.Show(
                ok
                    ? L("Backup_CreatedSuccessfully")
                    : L("Backup_CreateError") + "\n\n" + message,
                L("Backup_Title"),
                MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Error);
        }
        finally { AutoBackupNowButton.IsEnabled = true; }
    }

    private void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        new LicenseWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void CreateBackupButton_Click(object sender, RoutedEventArgs e)
    {
        // The sortable timestamp pattern gives each default backup file name a distinct,
        // chronologically ordered name.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var saveFileDialog = new SaveFileDialog
        {
            Title = L("Backup_CreateDialogTitle"),
            FileName = $"Meldevik.18.21_Backup_{timestamp}.db",
            DefaultExt = ".db",
            Filter = L("Backup_Filter"),
            AddExtension = true,
            OverwritePrompt = true
        };

        // A cancelled dialog returns before the button is disabled.
        if (saveFileDialog.ShowDialog() != true)
            return;

        try
        {
            CreateBackupButton.IsEnabled = false;

            await _backupService.CreateBackupAsync(saveFileDialog.FileName);

            System.Windows.MessageBox.Show(
                L("Backup_CreatedSuccessfully"),
                L("Backup_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                L("Backup_CreateError") + "\n\n" + LocalizedSettingsError(ex),
                L("Backup_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            CreateBackupButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks for a backup file and an explicit confirmation, then disables all three action buttons
    /// while the restore runs. After a successful restore the application shuts down. finally still
    /// runs, and re-enables manual backup only when a restaurant is loaded.
    /// </summary>
    private async void RestoreBackupButton_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Title = L("Restore_SelectDialogTitle"),
            DefaultExt = ".db",
            Filter = L("Backup_Filter"),
            CheckFileExists = true,
            Multiselect = false
        };

        if (openFileDialog.ShowDialog() != true)
            return;

        if (!ConfirmWindow.Show(
            Window.GetWindow(this),
            L("Restore_Confirmation"),
            L("Restore_Title")))
        {
            return;
        }

        try
        {
            RestoreBackupButton.IsEnabled = false;
            CreateBackupButton.IsEnabled = false;
            SaveSettingsButton.IsEnabled = false;

            await _backupService.RestoreBackupAsync(openFileDialog.FileName);

            System.Windows.MessageBox.Show(
                L("Restore_Success"),
                L("Restore_CompleteTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Close the application so nothing keeps working against the replaced database.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                L("Restore_Error") + "\n\n" + LocalizedSettingsError(ex),
                L("Restore_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            RestoreBackupButton.IsEnabled = true;
            CreateBackupButton.IsEnabled = _currentRestaurant is not null;
            SaveSettingsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Validates the chosen image by decoding it for the preview. Only then is the path recorded as
    /// pending and any pending removal cancelled. A file that fails to decode shows its exception
    /// message, and the previous pending state stays.
    /// </summary>
    private void ChooseRestaurantLogoButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = L("Settings_ChooseLogo"),
            Filter = L("Settings_ImageFilter"),
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var bitmap = LoadRestaurantLogoBitmap(dialog.FileName);
            RestaurantLogoPreview.Source = bitmap;
            RestaurantLogoPreview.Visibility = Visibility.Visible;
            RestaurantLogoPlaceholderText.Visibility = Visibility.Collapsed;
            RemoveRestaurantLogoButton.IsEnabled = true;
            _pendingRestaurantLogoSourcePath = dialog.FileName;
            _removeRestaurantLogoPending = false;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                ex.Message,
                L("Settings_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only clears the preview now. The stored file and LogoPath are changed at the next Save.
    /// </summary>
    private void RemoveRestaurantLogoButton_Click(object sender, RoutedEventArgs e)
    {
        _pendingRestaurantLogoSourcePath = null;
        _removeRestaurantLogoPending = true;
        ClearRestaurantLogoPreview();
    }

    private void ClearRestaurantLogoPreview()
    {
        RestaurantLogoPreview.Source = null;
        RestaurantLogoPreview.Visibility = Visibility.Collapsed;
        RestaurantLogoPlaceholderText.Visibility = Visibility.Visible;
        RemoveRestaurantLogoButton.IsEnabled = false;
    }

    /// <summary>
    /// OnLoad caching reads the whole image during EndInit, so the stream can be disposed on return
    /// without keeping the file locked. Freeze makes the bitmap immutable.
    /// </summary>
    private static BitmapImage LoadRestaurantLogoBitmap(string filePath)
    {
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A blank path, a missing file or a file that fails to decode all leave the placeholder
    /// showing instead of an error.
    /// </summary>
    private void LoadRestaurantLogoPreview(string? logoPath)
    {
        ClearRestaurantLogoPreview();
        if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
            return;

        try
        {
            RestaurantLogoPreview.Source = LoadRestaurantLogoBitmap(logoPath);
            RestaurantLogoPreview.Visibility = Visibility.Visible;
            RestaurantLogoPlaceholderText.Visibility = Visibility.Collapsed;
            RemoveRestaurantLogoButton.IsEnabled = true;
        }
        catch
        {
            ClearRestaurantLogoPreview();
        }
    }

    /// <summary>
    /// Applies the pending logo change to the restaurant object but does not persist it; the caller
    /// saves afterwards. Removal deletes the managed file and clears LogoPath. A new logo must
    /// exist and end in .png, .jpg or .jpeg, in any case. It is copied as &lt;Id in "N"
    /// format&gt;&lt;extension&gt; into the managed folder. For example, Logo.PNG becomes &lt;32
    /// hex digits&gt;.png, and an older .jpg for the same restaurant is deleted first.
    /// </summary>
    private void ApplyPendingRestaurantLogo(Restaurant restaurant)
    {
        if (_removeRestaurantLogoPending)
        {
            DeleteManagedRestaurantLogo(restaurant.LogoPath);
            restaurant.LogoPath = null;
            _pendingRestaurantLogoSourcePath = null;
            _removeRestaurantLogoPending = false;
            ClearRestaurantLogoPreview();
            return;
        }

        if (string.IsNullOrWhiteSpace(_pendingRestaurantLogoSourcePath))
            return;

        var sourcePath = _pendingRestaurantLogoSourcePath;
        // The message is the localized text that LocalizedSettingsError passes straight through.
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException(L("Settings_LogoMissing"), sourcePath);

        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not ".png" and not ".jpg" and not ".jpeg")
            throw new InvalidOperationException(L("Settings_LogoFormat"));

        var logoDirectory = GetRestaurantLogoDirectory();
        Directory.CreateDirectory(logoDirectory);
        var targetPath = Path.Combine(logoDirectory, $"{restaurant.Id:N}{extension}");

        if (!string.IsNullOrWhiteSpace(restaurant.LogoPath) &&
            !string.Equals(restaurant.LogoPath, targetPath, StringComparison.OrdinalIgnoreCase))
        {
            DeleteManagedRestaurantLogo(restaurant.LogoPath);
        }

        // Skips the copy when the user picked the managed file itself, since copying a file onto
        // itself would throw.
        if (!string.Equals(
            Path.GetFullPath(sourcePath),
            Path.GetFullPath(targetPath),
            StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(sourcePath, targetPath, true);
        }

        restaurant.LogoPath = targetPath;
        _pendingRestaurantLogoSourcePath = null;
        _removeRestaurantLogoPending = false;
        // Reloads the preview from the managed copy, not from the original source file.
        LoadRestaurantLogoPreview(targetPath);
    }

    private static string GetRestaurantLogoDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RestaurantPOS",
            "Logos");

    /// <summary>
    /// Deletes only files inside the managed logo folder. The trailing separator keeps a sibling
    /// folder such as "LogosOld" from matching the "Logos\" prefix. A path outside the folder, or a
    /// missing file, is left alone.
    /// </summary>
    private static void DeleteManagedRestaurantLogo(string? logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
            return;

        var logoDirectory = Path.GetFullPath(GetRestaurantLogoDirectory())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(logoPath);

        if (fullPath.StartsWith(logoDirectory, StringComparison.OrdinalIgnoreCase))
            File.Delete(fullPath);
    }
}
