/*
 * Builds, entirely in code, a WPF window where the restaurant chooses how its TSE is provided
 * (none, cloud or USB stick), picks the stick's maker, searches for removable drives and stores
 * the choice. The constructor loads one TseSettings object through TseSetup, creates the controls,
 * seeds them from those settings and only then attaches the event handlers. When the window has
 * loaded, LoadAsync fetches the register serial for the first restaurant and then shows the status
 * line. Save reads the radio buttons, the vendor box, the selected drive and the serial text back
 * into the same settings object, writes it with TseSetup and refreshes the status.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Infrastructure.Tse;

namespace RestaurantPOS.POS.Views;

// Where a restaurant registers its TSE.
//
// The owner buys an approved TSE himself, and his tax adviser reports it to the
// tax office through ELSTER. The stick is plugged into the register, and this
// window finds it.
//
// Find the stick, pick its maker and save.
//
// Cloud TSE is rented online (e.g. fiskaly); there is nothing to plug in.
internal sealed class TseWindow : Window
{
    /// <summary>
    /// The three services are resolved from the container in the constructor; GetRequiredService
    /// throws if any of them is not registered, so the window cannot be built without them.
    /// </summary>
    private readonly UsbTseFiscalTransactionService _usb;
    private readonly ICashRegisterIdentityService _registers;
    private readonly IRestaurantService _restaurants;
    /// <summary>
    /// Loaded once in the constructor; Save edits and writes back this same instance instead of
    /// creating a new one.
    /// </summary>
    private readonly TseSettings _settings;

    /// <summary>
    /// All three radio buttons share the group name "tse", so checking one unchecks the others;
    /// whichever is checked decides the mode that Save stores.
    /// </summary>
    private readonly RadioButton _none;
    private readonly RadioButton _cloud;
    private readonly RadioButton _stick;
    private readonly ComboBox _vendor;
    /// <summary>
    /// Holds one ListBoxItem per drive, and each item's Tag carries the drive path that Save reads
    /// back.
    /// </summary>
    private readonly ListBox _drives;
    private readonly StackPanel _stickPanel;
    /// <summary>
    /// Tells whether the chosen maker's driver is present, and stays empty while the stick option
    /// is not chosen.
    /// </summary>
    private readonly TextBlock _driver;
    private readonly TextBlock _state;
    /// <summary>
    /// Shows the register serial, or "—" when loading failed; Save reads this text back as the
    /// client ID.
    /// </summary>
    private readonly TextBlock _clientId;
    /// <summary>
    /// Feedback line for search and save results: green for success, rust-coloured for problems.
    /// </summary>
    private readonly TextBlock _message;

    /// <summary>
    /// Picks the English, German or Arabic text through ReportUi.T.
    /// </summary>
    private static string T(string en, string de, string ar) => ReportUi.T(en, de, ar);
    /// <summary>
    /// Turns a hex colour string such as "#2F7A4A" into a new brush on every call.
    /// </summary>
    private static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>The words shown for a status.</summary>
    public static string HealthText(TseHealth health) => health switch
    {
        TseHealth.Ready => T("TSE ready", "TSE bereit", "جهاز TSE جاهز"),
        TseHealth.Cloud => T("Cloud TSE selected", "Cloud-TSE gewählt", "تم اختيار TSE سحابي"),
        TseHealth.StickMissing => T("TSE stick not found – plug it in", "TSE-Stick nicht gefunden – bitte einstecken", "لم يُعثر على فلاشة TSE – أدخلها في الجهاز"),
        TseHealth.DriverMissing => T("TSE stick found – the maker's driver is not installed yet", "TSE-Stick gefunden – der Herstellertreiber ist noch nicht eingebaut", "تم العثور على الفلاشة – برنامج تشغيل الشركة المصنّعة لم يُدمج بعد"),
        TseHealth.NotSetUp => T("No TSE set up yet", "Noch keine TSE eingerichtet", "لم يتم إعداد TSE بعد"),
        _ => "",
    };

    /// <summary>
    /// The order matters: settings are loaded and controls created before the layout uses them, and
    /// the handlers are attached only after the controls have been seeded.
    /// </summary>
    public TseWindow(IServiceProvider services)
    {
        _settings = TseSetup.Load();

        _none = new RadioButton { FontSize = 15, Margin = new Thickness(0, 0, 0, 8), GroupName = "tse" };
        _cloud = new RadioButton { FontSize = 15, Margin = new Thickness(0, 0, 0, 8), GroupName = "tse" };
        _stick = new RadioButton { FontSize = 15, Margin = new Thickness(0, 0, 0, 8), GroupName = "tse" };
        _vendor = new ComboBox { FontSize = 14, MinWidth = 280, Padding = new Thickness(6), HorizontalAlignment = HorizontalAlignment.Left };
        _drives = new ListBox { FontSize = 14, MinHeight = 60, MaxHeight = 140, Margin = new Thickness(0, 8, 0, 0) };
        _stickPanel = new StackPanel { Margin = new Thickness(26, 4, 0, 8) };
        _driver = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        _state = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _clientId = new TextBlock { FontSize = 14, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left };
        _message = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        _usb = services.GetRequiredService<UsbTseFiscalTransactionService>();
        _registers = services.GetRequiredService<ICashRegisterIdentityService>();
        _restaurants = services.GetRequiredService<IRestaurantService>();

        Title = T("TSE (technical security system)", "TSE (Technische Sicherheitseinrichtung)", "جهاز الأمان التقني TSE");

        Width = 860; Height = 820; MinWidth = 700; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = B("#EFE8DD");
        ReportUi.Localize(this);
        AutomationProperties.SetAutomationId(this, "TseWindow");

        // Children are laid out in the order they are added: the button bar is docked to the
        // bottom first, and the ScrollViewer added later fills the rest, so Save stays visible
        // while the content scrolls.
        var frame = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };
        Content = frame;

        // Save has to be found without scrolling.
        var bar = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(bar, Dock.Bottom);
        frame.Children.Add(bar);
        // Close has no Click handler of its own; it relies on IsCancel, which also binds it to the
        // Escape key.
        var close = new Button { Content = T("Close", "Schließen", "إغلاق"), Padding = new Thickness(16, 8, 16, 8), IsCancel = true };
        ReportUi.StyleButton(close, "\uE711", "#4D453D");
        var save = new Button
        {
            Content = T("Save", "Speichern", "حفظ"), Padding = new Thickness(20, 8, 20, 8),
        };
        ReportUi.StyleButton(save, "\uE74E", "#2F7A4A");
        AutomationProperties.SetAutomationId(save, "TseSave");
        // The bar has LastChildFill set to false, so Save keeps its own width on the right instead
        // of stretching over the free space.
        DockPanel.SetDock(close, Dock.Left);
        DockPanel.SetDock(save, Dock.Right);
        bar.Children.Add(close);
        bar.Children.Add(save);

        var column = new StackPanel();
        frame.Children.Add(new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Repeats the translated window title as the page heading.
        column.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 26, FontWeight = FontWeights.Bold,
            Foreground = B("#2A241F"), TextWrapping = TextWrapping.Wrap,
        });

        // ------------------------------------------------------------ Status
        var status = Card(column, T("Status", "Status", "الحالة"));
        // Stays empty until ShowState fills it after loading.
        status.Children.Add(_state);
        var cid = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        cid.Children.Add(new TextBlock
        {
            Text = T("Register serial (client ID in the TSE): ", "Kassen-Seriennummer (Client-ID in der TSE): ", "رقم الكاشير التسلسلي (معرّف العميل في TSE): "),
            FontSize = 14, Foreground = B("#6E645A"),
        });
        // Filled by LoadAsync once the register identity has been fetched.
        cid.Children.Add(_clientId);
        status.Children.Add(cid);

        // ------------------------------------------------------- Which TSE
        var choice = Card(column, T("Which TSE does this restaurant use?", "Welche TSE nutzt dieses Restaurant?", "أي TSE يستخدمه هذا المطعم؟"));
        _none.Content = T("Not set up yet", "Noch nicht eingerichtet", "لم يُعدّ بعد");
        _cloud.Content = T("Cloud TSE (rented online, e.g. fiskaly)", "Cloud-TSE (online gemietet, z. B. fiskaly)", "TSE سحابي (اشتراك عبر الإنترنت، مثل fiskaly)");
        _stick.Content = T("USB TSE stick (bought by the restaurant)", "USB-TSE-Stick (vom Restaurant gekauft)", "فلاشة TSE (يشتريها المطعم)");
        AutomationProperties.SetAutomationId(_none, "TseModeNone");
        AutomationProperties.SetAutomationId(_cloud, "TseModeCloud");
        AutomationProperties.SetAutomationId(_stick, "TseModeStick");
        choice.Children.Add(_none);
        choice.Children.Add(_cloud);
        choice.Children.Add(_stick);
        // The stick options sit right under the stick radio button, and ChooseEnabled enables them
        // only while that button is checked.
        choice.Children.Add(_stickPanel);

        // There is no universal driver: the maker is chosen, and its driver is
        // added in an update. Until then sales are not signed.
        _stickPanel.Children.Add(new TextBlock { Text = T("Maker of the stick", "Hersteller des Sticks", "الشركة المصنّعة للفلاشة"), FontSize = 14, Margin = new Thickness(0, 0, 0, 4) });
        // Adds one item per vendor in the order of UsbTseVendors.All, so a combo index always
        // equals the vendor's index in that list; the FindIndex lookups in the constructor and in
        // FindSticks depend on this.
        foreach (var vendor in UsbTseVendors.All)
        {
            // Only the "Other" key gets a translated label; every other vendor shows its Name, and
            // the key is kept in Tag for VendorKey.
            _vendor.Items.Add(new ComboBoxItem
            {
                Content = vendor.Key == "Other" ? T("Other / unknown", "Andere / unbekannt", "أخرى / غير معروفة") : vendor.Name,
                Tag = vendor.Key,
            });
        }
        AutomationProperties.SetAutomationId(_vendor, "TseVendor");
        _stickPanel.Children.Add(_vendor);

        var findRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var find = new Button { Content = T("Find the stick", "Stick suchen", "ابحث عن الفلاشة"), Padding = new Thickness(14, 6, 14, 6) };
        ReportUi.StyleButton(find, "\uE721", "#1F6B5E");
        AutomationProperties.SetAutomationId(find, "TseFind");
        findRow.Children.Add(find);
        _stickPanel.Children.Add(findRow);
        AutomationProperties.SetAutomationId(_drives, "TseDrives");
        _stickPanel.Children.Add(_drives);
        _stickPanel.Children.Add(_driver);

        // ------------------------------------------------------ What you do
        var guide = Card(column, T("What the owner has to do", "Was der Inhaber tun muss", "ما يجب على صاحب المطعم فعله"));
        foreach (var line in new[]
        {
            T("1. Buy the TSE in the restaurant's own name (not in the name of the software seller). Keep the PIN/PUK letter safe – the program never stores it.",
              "1. Die TSE auf den Namen des Restaurants kaufen (nicht auf den Softwarehändler). PIN/PUK-Brief sicher aufbewahren – das Programm speichert ihn nie.",
              "1. يشتري المطعم جهاز TSE باسمه هو (وليس باسم بائع البرنامج). يحتفظ بورقة الـ PIN/PUK في مكان آمن – البرنامج لا يحفظها أبداً."),
            T("2. Plug the stick into this computer, choose the maker, press “Find the stick” and save.",
              "2. Stick in diesen Computer stecken, Hersteller wählen, „Stick suchen“ drücken und speichern.",
              "2. أدخل الفلاشة في هذا الكمبيوتر، اختر الشركة المصنّعة، اضغط «ابحث عن الفلاشة» ثم احفظ."),
            T("3. The tax adviser reports the cash register and the TSE (serial numbers) to the tax office via ELSTER.",
              "3. Der Steuerberater meldet Kasse und TSE (Seriennummern) über ELSTER beim Finanzamt.",
              "3. المحاسب الضريبي يبلّغ مكتب الضرائب عن الكاشير وجهاز TSE (الأرقام التسلسلية) عبر ELSTER."),
            T("4. Every receipt then carries the TSE signature, and the closing shows it.",
              "4. Danach trägt jeder Beleg die TSE-Signatur, und der Kassenabschluss weist sie aus.",
              "4. بعدها يحمل كل إيصال توقيع TSE، ويظهر ذلك في تقرير الإغلاق."),
        })
        {
            // Each step becomes its own wrapping line with a small gap below it.
            guide.Children.Add(new TextBlock { Text = line, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        }
        guide.Children.Add(new TextBlock
        {
            Text = T("This is guidance, not tax advice. The tax adviser confirms the registration.",
                     "Dies ist eine Hilfe, keine Steuerberatung. Die Meldung bestätigt der Steuerberater.",
                     "هذه إرشادات وليست استشارة ضريبية. المحاسب الضريبي هو من يؤكد التسجيل."),
            FontSize = 12.5, Foreground = B("#6E645A"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
        });

        // Placed after all the cards, so feedback appears at the end of the scrolling column.
        column.Children.Add(_message);

        // ----------------------------------------------------------- Wiring
        var current = _settings.Mode switch
        {
            TseMode.Cloud => _cloud,
            TseMode.UsbStick => _stick,
            _ => _none,
        };
        // This is set before the Checked handlers are attached, so it fires nothing; ChooseEnabled
        // is called explicitly further down instead.
        current.IsChecked = true;

        // Looks the saved vendor key up in the same list the combo was filled from. A null or
        // unknown key gives -1, which falls back to the first vendor. Because SelectionChanged is
        // not yet subscribed, ShowDriver does not run here.
        var wanted = UsbTseVendors.All.ToList().FindIndex(v => v.Key == _settings.Vendor);
        _vendor.SelectedIndex = wanted >= 0 ? wanted : 0;

        // A saved drive is shown as one pre-selected item holding the raw path, so Save can keep
        // it without a new search.
        if (!string.IsNullOrWhiteSpace(_settings.DrivePath))
        {
            _drives.Items.Add(new ListBoxItem { Content = _settings.DrivePath, Tag = _settings.DrivePath, IsSelected = true });
        }

        // Only Checked is handled: picking a button checks it, which is enough to refresh the
        // stick panel.
        _none.Checked += (_, _) => ChooseEnabled();
        _cloud.Checked += (_, _) => ChooseEnabled();
        _stick.Checked += (_, _) => ChooseEnabled();
        _vendor.SelectionChanged += (_, _) => ShowDriver();

        // Applies the enabled state and the driver line once for the values seeded from settings.
        ChooseEnabled();

        find.Click += (_, _) => FindSticks();
        save.Click += (_, _) => Save();
        // LoadAsync runs after the window is shown; it catches errors from the service calls
        // itself.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Wraps a titled panel in a rounded, bordered card, adds the card to host and returns the
    /// inner panel so the caller can fill it below the title.
    /// </summary>
    private static StackPanel Card(Panel host, string title)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18, FontWeight = FontWeights.SemiBold,
            Foreground = B("#1F6B5E"), Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap,
        });
        host.Children.Add(new Border
        {
            Background = B("#FBF8F3"), BorderBrush = B("#D8CFC2"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 16), Margin = new Thickness(0, 14, 0, 0),
            Child = panel,
        });
        return panel;
    }

    /// <summary>
    /// Null when nothing is selected or the Tag is not a string.
    /// </summary>
    private string? VendorKey => (_vendor.SelectedItem as ComboBoxItem)?.Tag as string;

    /// <summary>Greyed out when it cannot be used.</summary>
    private void ChooseEnabled()
    {
        // Disabling the panel also disables the vendor box, the search button and the drive list
        // inside it; the lower opacity makes this visible.
        _stickPanel.IsEnabled = _stick.IsChecked == true;
        _stickPanel.Opacity = _stick.IsChecked == true ? 1 : 0.45;
        // Refreshes the driver line, which clears it when the stick option is not chosen.
        ShowDriver();
    }

    private void ShowDriver()
    {
        // The driver line only matters for the stick option, so it is cleared for the others.
        if (_stick.IsChecked != true)
        {
            _driver.Text = "";
            return;
        }

        // Asks the USB service about the currently selected key, which may be null.
        var ready = _usb.HasDriver(VendorKey);
        _driver.Foreground = B(ready ? "#2F7A4A" : "#9A3412");
        _driver.Text = ready
            ? T("The driver for this maker is installed.", "Der Treiber für diesen Hersteller ist eingebaut.", "برنامج التشغيل لهذه الشركة موجود.")
            : T("The maker's driver (SDK) is not built into this version yet. It is added in an update once the restaurant has its stick – until then sales are not signed.",
                "Der Herstellertreiber (SDK) ist in dieser Version noch nicht eingebaut. Er kommt mit einem Update, sobald der Stick des Restaurants vorliegt – bis dahin wird nicht signiert.",
                "برنامج تشغيل الشركة المصنّعة (SDK) غير مدمج في هذه النسخة بعد. يُضاف بتحديث عندما تصبح فلاشة المطعم متوفرة – وحتى ذلك الحين لا يتم توقيع المبيعات.");
    }

    /// <summary>
    /// Searches again for removable drives, lists them, preselects the first and aligns the vendor
    /// box with it when its vendor is known.
    /// </summary>
    private void FindSticks()
    {
        // Clearing first also drops the saved drive added by the constructor; if a search then
        // finds nothing, Save in stick mode stops with "Find and select the stick first".
        _drives.Items.Clear();
        var found = UsbTseDetector.Find();

        foreach (var drive in found)
        {
            // A drive that looks like a TSE reads as its label, "✓ TSE found" and its vendor key
            // in brackets when one is known; any other drive reads as its label plus "removable
            // drive".
            var label = drive.LooksLikeTse
                ? $"{drive.Label}   ✓ {T("TSE found", "TSE erkannt", "تم التعرّف على TSE")}{(drive.VendorKey == null ? "" : " (" + drive.VendorKey + ")")}"
                : $"{drive.Label}   {T("removable drive", "Wechseldatenträger", "قرص قابل للإزالة")}";
            _drives.Items.Add(new ListBoxItem { Content = label, Tag = drive.DrivePath });
        }

        // With no drives found, the list stays empty, the vendor box is left unchanged and a
        // rust-coloured hint is shown.
        if (found.Count == 0)
        {
            _message.Foreground = B("#9A3412");
            _message.Text = T("No USB stick found. Plug the TSE in and search again.",
                              "Kein USB-Stick gefunden. TSE einstecken und erneut suchen.",
                              "لم يُعثر على أي فلاشة. أدخل جهاز TSE وابحث مجدداً.");
            return;
        }

        // The first drive is selected automatically, so Save has a path without an extra click.
        _drives.SelectedIndex = 0;

        // Only the first drive is used to guess the maker and choose the message, even when
        // several drives are listed.
        var first = found[0];
        if (first.VendorKey != null)
        {
            // An unknown key gives -1 and leaves the current choice. Setting the index raises
            // SelectionChanged, which refreshes the driver line.
            var index = UsbTseVendors.All.ToList().FindIndex(v => v.Key == first.VendorKey);
            if (index >= 0)
            {
                _vendor.SelectedIndex = index;
            }
        }

        _message.Foreground = B("#2F7A4A");
        _message.Text = first.LooksLikeTse
            ? T("TSE stick found.", "TSE-Stick gefunden.", "تم العثور على فلاشة TSE.")
            : T("A removable drive was found, but it does not look like a known TSE. Check the maker.",
                "Ein Wechseldatenträger wurde gefunden, sieht aber nicht wie eine bekannte TSE aus. Bitte Hersteller prüfen.",
                "تم العثور على قرص قابل للإزالة لكنه لا يبدو كجهاز TSE معروف. تحقق من الشركة المصنّعة.");
    }

    /// <summary>
    /// Uses the first restaurant returned by GetAllAsync and asks EnsureAsync for that restaurant's
    /// register identity. With no restaurant the serial text stays empty, and on any error it
    /// becomes "—"; Save turns both cases into a null client ID.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var restaurant = (await _restaurants.GetAllAsync()).FirstOrDefault();
            if (restaurant != null)
            {
                var identity = await _registers.EnsureAsync(restaurant.Id);
                _clientId.Text = identity.SerialNumber;
            }
        }
        catch
        {
            _clientId.Text = "—";
        }

        // Runs whether or not loading the identity succeeded.
        ShowState();
    }

    private void ShowState()
    {
        // Passes the country code "DE" and the HasDriver method itself as a delegate, so the check
        // can ask about a driver for any vendor key.
        var health = TseStatus.Check("DE", _usb.HasDriver);
        _state.Text = HealthText(health);
        // Ready and Cloud are green, StickMissing is red-brown, and DriverMissing, NotSetUp or any
        // other value is rust-coloured.
        _state.Foreground = B(health is TseHealth.Ready or TseHealth.Cloud ? "#2F7A4A" : health == TseHealth.StickMissing ? "#B0412F" : "#9A3412");
        // Exposes the enum name (for example "Ready") and a fixed id so UI automation can read the
        // state without the translated text.
        AutomationProperties.SetItemStatus(_state, health.ToString());
        AutomationProperties.SetAutomationId(_state, "TseState");
    }

    /// <summary>
    /// Only one radio button in the group can be checked; if none is, the mode is None.
    /// </summary>
    private void Save()
    {
        _settings.Mode = _stick.IsChecked == true ? TseMode.UsbStick
                       : _cloud.IsChecked == true ? TseMode.Cloud
                       : TseMode.None;

        // Vendor and drive only make sense for a stick, so they are cleared for Cloud and None.
        _settings.Vendor = _settings.Mode == TseMode.UsbStick ? VendorKey : null;
        _settings.DrivePath = _settings.Mode == TseMode.UsbStick ? (_drives.SelectedItem as ListBoxItem)?.Tag as string : null;
        // An empty serial or the "—" failure marker becomes null rather than being saved as text.
        _settings.ClientId = string.IsNullOrWhiteSpace(_clientId.Text) || _clientId.Text == "—" ? null : _clientId.Text;
        // Set only while still null, so the first setup time in UTC is kept across later saves.
        _settings.SetUpAtUtc ??= DateTime.UtcNow;

        // Stick mode needs a selected drive. For example, choosing the stick with no saved path
        // and no search leaves DrivePath null, so the method stops here without writing.
        if (_settings.Mode == TseMode.UsbStick && _settings.DrivePath == null)
        {
            _message.Foreground = B("#9A3412");
            _message.Text = T("Find and select the stick first.", "Zuerst den Stick suchen und auswählen.", "ابحث عن الفلاشة واخترها أولاً.");
            return;
        }

        // Writes the edited settings through TseSetup.
        TseSetup.Save(_settings);

        _message.Foreground = B("#2F7A4A");
        _message.Text = T("Saved.", "Gespeichert.", "تم الحفظ.");
        // Refreshes the status line after the settings are written.
        ShowState();
    }
}
