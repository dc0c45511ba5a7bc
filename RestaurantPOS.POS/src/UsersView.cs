/*
 * Builds the user-administration screen in code as three side-by-side columns. The first holds the
 * account list with activate or deactivate and password reset, the second a new-user form whose
 * permission boxes follow the chosen role, and the third a staff list with clock in and out plus
 * today's shifts. On Loaded the view takes the first restaurant the restaurant service returns and
 * fills all lists. Every button then goes through RunAsync, which locks the view, runs one service
 * call and reloads everything through ReloadAsync. Selected users and staff are read back from
 * each ListBoxItem's Tag, and successes and errors share one message line.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The Users tile: the restaurant's sign-in accounts (create with a role and its permissions,
/// activate or deactivate, reset the password) and the staff's work time (clock in or out, today's
/// shifts).
/// </summary>
public sealed class UsersView : UserControl
{
    private readonly IRestaurantService _restaurants;
    private readonly IUserService _users;
    private readonly IWorkTimeService _workTime;
    /// <summary>
    /// Null until Loaded finds a restaurant; while it is null, ReloadAsync and the create, clock-in
    /// and clock-out actions do nothing.
    /// </summary>
    private Restaurant? _restaurant;

    private readonly ListBox _userList = new() { MinHeight = 240, FontSize = 14 };
    private readonly Button _toggleActive = new();
    private readonly PasswordBox _newPassword = new() { Height = 34, Width = 200, FontSize = 14 };
    private readonly TextBox _username = Field();
    private readonly TextBox _fullName = Field();
    private readonly PasswordBox _password = new() { Height = 34, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };
    private readonly ComboBox _role = new() { Height = 34, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// One check box per AppPermission, created in the constructor before CreateColumn places them
    /// in the form and before TickRoleDefaults first runs.
    /// </summary>
    private readonly Dictionary<AppPermission, CheckBox> _permissions = new();
    private readonly ListBox _staffList = new() { MinHeight = 200, FontSize = 14 };
    private readonly ListBox _shiftList = new() { MinHeight = 200, FontSize = 13 };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 8, 0, 0) };

    public UsersView(IServiceProvider serviceProvider)
    {
        _restaurants = serviceProvider.GetRequiredService<IRestaurantService>();
        _users = serviceProvider.GetRequiredService<IUserService>();
        _workTime = serviceProvider.GetRequiredService<IWorkTimeService>();
        CustomerCardText.Directions(this);

        foreach (var role in Enum.GetValues<UserRole>())
            _role.Items.Add(new ComboBoxItem { Content = RoleName(role), Tag = role });
        // The handler is attached before the permission boxes exist, but it only fires once a role
        // is selected below.
        _role.SelectionChanged += (_, _) => TickRoleDefaults();
        foreach (var permission in Enum.GetValues<AppPermission>())
            _permissions[permission] = new CheckBox { Content = PermissionName(permission), Width = 230, Margin = new Thickness(0, 2, 8, 2) };
        // Runs after the permission boxes are built, so the SelectionChanged it raises lets
        // TickRoleDefaults tick the defaults of this initial role.
        _role.SelectedIndex = (int)UserRole.Cashier;
        _userList.SelectionChanged += (_, _) => ShowSelectedUser();

        // Five columns: three equal star-sized panels at 0, 2 and 4, separated by fixed 16-pixel
        // gutters at 1 and 3.
        var grid = new Grid { Margin = new Thickness(16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Add(grid, 0, UsersColumn());
        Add(grid, 2, CreateColumn());
        Add(grid, 4, WorkTimeColumn());
        Content = grid;

        // Loaded can fire again when the view is put back into the visual tree, and each time the
        // restaurant is re-read and all lists are reloaded; any exception is shown in the message
        // line.
        Loaded += async (_, _) =>
        {
            try
            {
                // With no restaurant returned, _restaurant stays null and the lists stay empty.
                _restaurant = (await _restaurants.GetAllAsync()).FirstOrDefault();
                await ReloadAsync();
            }
            catch (Exception ex) { ShowError(ex); }
        };
    }

    private UIElement UsersColumn()
    {
        var panel = new StackPanel();
        panel.Children.Add(Heading(T("Users", "Benutzer", "المستخدمون")));
        panel.Children.Add(_userList);
        _toggleActive.Content = T("Deactivate", "Deaktivieren", "إلغاء التفعيل");
        _toggleActive.IsEnabled = false;
        _toggleActive.Click += async (_, _) => await RunAsync(async () =>
        {
            if (SelectedUser() is not { } user) return;
            // Sends the opposite of the state held in the listed User. The message below reads
            // that same old state, so a user who was active is reported as deactivated.
            await _users.SetActiveAsync(user.Id, !user.IsActive);
            Done(user.IsActive ? T("The user was deactivated.", "Der Benutzer wurde deaktiviert.", "تم إلغاء تفعيل المستخدم.")
                : T("The user was activated.", "Der Benutzer wurde aktiviert.", "تم تفعيل المستخدم."));
        });
        panel.Children.Add(Styled(_toggleActive, "ModernButton"));
        panel.Children.Add(Label(T("New password", "Neues Passwort", "كلمة مرور جديدة")));
        var reset = Styled(new Button { Content = T("Reset password", "Passwort zurücksetzen", "إعادة تعيين كلمة المرور") }, "ModernButton");
        reset.Click += async (_, _) => await RunAsync(async () =>
        {
            // With no selection nothing is sent, but RunAsync still reloads the lists.
            if (SelectedUser() is not { } user) return;
            // The new password is passed exactly as typed, even when empty. The box is cleared
            // only after the call returns, because an exception jumps straight to RunAsync's
            // catch.
            await _users.ChangePasswordAsync(user.Id, _newPassword.Password);
            _newPassword.Clear();
            Done(T("The password was reset.", "Das Passwort wurde zurückgesetzt.", "تمت إعادة تعيين كلمة المرور."));
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_newPassword);
        row.Children.Add(reset);
        panel.Children.Add(row);
        panel.Children.Add(_message);
        return panel;
    }

    private UIElement CreateColumn()
    {
        var panel = new StackPanel();
        panel.Children.Add(Heading(T("New user", "Neuer Benutzer", "مستخدم جديد")));
        panel.Children.Add(Label(T("Username", "Benutzername", "اسم المستخدم")));
        panel.Children.Add(_username);
        panel.Children.Add(Label(T("Full name", "Vollständiger Name", "الاسم الكامل")));
        panel.Children.Add(_fullName);
        panel.Children.Add(Label(T("Password", "Passwort", "كلمة المرور")));
        panel.Children.Add(_password);
        panel.Children.Add(Label(T("Role", "Rolle", "الدور")));
        panel.Children.Add(_role);
        panel.Children.Add(Label(T("Permissions", "Berechtigungen", "الصلاحيات")));
        var boxes = new WrapPanel();
        foreach (var box in _permissions.Values) boxes.Children.Add(box);
        panel.Children.Add(boxes);
        var create = Styled(new Button { Content = T("Create user", "Benutzer anlegen", "إنشاء مستخدم") }, "ModernPrimaryButton");
        create.Click += async (_, _) => await RunAsync(async () =>
        {
            if (_restaurant is null) return;
            // The role comes from the Tag of the selected combo item. If SetAccessAsync then
            // throws, the account from this first call remains, and the form keeps its inputs
            // because the clearing lines are skipped.
            var user = await _users.CreateAsync(_restaurant.Id, _username.Text, _password.Password, _fullName.Text, (UserRole)((ComboBoxItem)_role.SelectedItem).Tag);
            // Only boxes with IsChecked exactly true are sent, so an unchecked or indeterminate
            // box grants nothing.
            await _users.SetAccessAsync(user.Id, _permissions.Where(p => p.Value.IsChecked == true).Select(p => p.Key), null, false);
            _username.Clear();
            _fullName.Clear();
            _password.Clear();
            Done(T("The user was created.", "Der Benutzer wurde angelegt.", "تم إنشاء المستخدم."));
        });
        panel.Children.Add(create);
        // The form sits in a ScrollViewer so the permission boxes can scroll when the column is
        // shorter than the form.
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private UIElement WorkTimeColumn()
    {
        var panel = new StackPanel();
        panel.Children.Add(Heading(T("Work time", "Arbeitszeit", "وقت العمل")));
        panel.Children.Add(_staffList);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var clockIn = Styled(new Button { Content = T("Clock in", "Einstempeln", "تسجيل الدخول") }, "ModernButton");
        clockIn.Click += async (_, _) => await RunAsync(async () =>
        {
            // Needs both a restaurant and a selected staff item whose Tag is a StaffMember;
            // otherwise the call is skipped.
            if (_restaurant is null || _staffList.SelectedItem is not ListBoxItem { Tag: StaffMember member }) return;
            await _workTime.ClockInAsync(_restaurant.Id, member.Id);
            Done(T("Clocked in: ", "Eingestempelt: ", "تم تسجيل الدخول: ") + member.Name);
        });
        var clockOut = Styled(new Button { Content = T("Clock out", "Ausstempeln", "تسجيل الخروج") }, "ModernButton");
        clockOut.Click += async (_, _) => await RunAsync(async () =>
        {
            if (_restaurant is null || _staffList.SelectedItem is not ListBoxItem { Tag: StaffMember member }) return;
            await _workTime.ClockOutAsync(_restaurant.Id, member.Id);
            Done(T("Clocked out: ", "Ausgestempelt: ", "تم تسجيل الخروج: ") + member.Name);
        });
        buttons.Children.Add(clockIn);
        buttons.Children.Add(clockOut);
        panel.Children.Add(buttons);
        panel.Children.Add(Heading(T("Today's shifts", "Schichten heute", "ورديات اليوم")));
        panel.Children.Add(_shiftList);
        return panel;
    }

    /// <summary>
    /// The accounts need ManageUsers and the work time ManageWorkTime, so one list that cannot be
    /// read leaves the other shown.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_restaurant is null) return;
        try
        {
            // Clearing the items also drops the selection, so ShowSelectedUser below disables the
            // toggle until a user is picked again.
            _userList.Items.Clear();
            foreach (var user in await _users.GetByRestaurantIdAsync(_restaurant.Id))
            {
                var state = user.IsActive ? string.Empty : "  · " + T("inactive", "inaktiv", "غير مفعّل");
                _userList.Items.Add(new ListBoxItem { Content = $"{user.FullName} ({user.Username}) · {RoleName(user.Role)}{state}", Tag = user });
            }
        }
        catch (UnauthorizedAccessException ex) { ShowError(ex); }
        // Runs whether or not the account list loaded, so the toggle state always matches the now
        // empty or refilled list.
        ShowSelectedUser();
        // Only UnauthorizedAccessException from the account list is handled here. Any other
        // exception, and any from the work-time load, goes back to RunAsync or the Loaded handler
        // to be shown.
        await ReloadWorkTimeAsync(_restaurant.Id);
    }

    private async Task ReloadWorkTimeAsync(Guid restaurantId)
    {
        _staffList.Items.Clear();
        foreach (var member in await _workTime.GetEmployeesAsync(restaurantId))
        {
            // One extra call per employee; five staff members make six calls before the shift
            // query.
            var open = await _workTime.GetOpenShiftAsync(restaurantId, member.Id);
            // An employee with an open shift is listed with "since" and the shift's local start
            // time.
            var state = open is null ? string.Empty : "  · " + T("since ", "seit ", "منذ ") + Time(open.StartUtc);
            _staffList.Items.Add(new ListBoxItem { Content = member.Name + state, Tag = member });
        }

        _shiftList.Items.Clear();
        // DateTime.Today is local midnight, and converting it gives the UTC instant of that
        // midnight, so the query covers the local day. For example, at UTC+2 it runs from 22:00
        // UTC yesterday to 22:00 UTC today.
        var todayUtc = DateTime.Today.ToUniversalTime();
        foreach (var shift in await _workTime.GetShiftsAsync(restaurantId, todayUtc, todayUtc.AddDays(1)))
            _shiftList.Items.Add($"{shift.UserName}: {Time(shift.StartUtc)} – {(shift.EndUtc is { } end ? Time(end) : "…")}");
    }

    /// <summary>
    /// Null when nothing is selected or the selected item's Tag is not a User.
    /// </summary>
    private User? SelectedUser() => (_userList.SelectedItem as ListBoxItem)?.Tag as User;

    private void ShowSelectedUser()
    {
        var user = SelectedUser();
        _toggleActive.IsEnabled = user is not null;
        // Only an inactive user switches the label to Activate; with no selection the disabled
        // button keeps Deactivate.
        _toggleActive.Content = user is { IsActive: false }
            ? T("Activate", "Aktivieren", "تفعيل")
            : T("Deactivate", "Deaktivieren", "إلغاء التفعيل");
    }

    /// <summary>A new role ticks exactly the permissions RolePermissions gives it.</summary>
    private void TickRoleDefaults()
    {
        if (_role.SelectedItem is not ComboBoxItem { Tag: UserRole role }) return;
        var defaults = RolePermissions.Defaults(role);
        // Every box is overwritten, so ticks made by hand before a role change are replaced, not
        // merged.
        foreach (var (permission, box) in _permissions)
            box.IsChecked = defaults.Contains(permission);
    }

    /// <summary>Runs one action, then reloads the lists; a failure shows its message instead.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Disabling the whole view blocks a second click while the call is awaited; finally
        // re-enables it on success and on failure.
        IsEnabled = false;
        try
        {
            // The old message is cleared first. If the reload throws after Done, the error
            // overwrites the success text.
            _message.Text = string.Empty;
            await action();
            await ReloadAsync();
        }
        catch (Exception ex) { ShowError(ex); }
        finally { IsEnabled = true; }
    }

    private void Done(string text)
    {
        // Done and ShowError share _message and differ only in brush, so whichever runs last
        // decides what is shown.
        _message.Foreground = CustomerCardText.Brush("#2F6B3A");
        _message.Text = text;
    }

    private void ShowError(Exception ex)
    {
        _message.Foreground = CustomerCardText.Brush("#B0412F");
        _message.Text = ex.Message;
    }

    /// <summary>
    /// Shift times are UTC and shown as local 24-hour HH:mm; 07:05 UTC at UTC+1 shows as 08:05.
    /// </summary>
    private static string Time(DateTime utc) => utc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any role other than the three named, including one outside the enum, is labelled Driver.
    /// </summary>
    private static string RoleName(UserRole role) => role switch
    {
        UserRole.Admin => T("Admin", "Administrator", "مدير النظام"),
        UserRole.Manager => T("Manager", "Manager", "مدير"),
        UserRole.Cashier => T("Cashier", "Kassierer", "كاشير"),
        _ => T("Driver", "Fahrer", "سائق"),
    };

    /// <summary>
    /// Any permission not listed falls to the last arm and is labelled Users.
    /// </summary>
    private static string PermissionName(AppPermission permission) => permission switch
    {
        AppPermission.OperateOrders => T("Take orders", "Bestellungen aufnehmen", "تسجيل الطلبات"),
        AppPermission.Payments => T("Payments", "Zahlungen", "المدفوعات"),
        AppPermission.ManageOrders => T("Manage orders", "Bestellungen verwalten", "إدارة الطلبات"),
        AppPermission.ViewOrderHistory => T("Order history", "Bestellverlauf", "سجل الطلبات"),
        AppPermission.ManageReservations => T("Reservations", "Reservierungen", "الحجوزات"),
        AppPermission.DeliveryView => T("See deliveries", "Lieferungen sehen", "عرض التوصيلات"),
        AppPermission.TakeDelivery => T("Take deliveries", "Lieferungen übernehmen", "استلام التوصيلات"),
        AppPermission.CustomersManage => T("Customers", "Kunden", "الزبائن"),
        AppPermission.ManageCashBook => T("Cash book", "Kassenbuch", "دفتر الصندوق"),
        AppPermission.CashReportView => T("Cash reports", "Kassenberichte", "تقارير الصندوق"),
        AppPermission.CashClosingCreate => T("Cash closing", "Kassenabschluss", "إغلاق الصندوق"),
        AppPermission.ViewSalesOverview => T("Sales overview", "Umsatzübersicht", "نظرة على المبيعات"),
        AppPermission.ExportData => T("Export data", "Daten exportieren", "تصدير البيانات"),
        AppPermission.ManageProducts => T("Products", "Produkte", "المنتجات"),
        AppPermission.ManageMenu => T("Menu and add-ons", "Menü und Zusatzartikel", "القائمة والإضافات"),
        AppPermission.ManageRestaurants => T("Categories and prices", "Kategorien und Preise", "التصنيفات والأسعار"),
        AppPermission.ManageWorkTime => T("Work time", "Arbeitszeit", "وقت العمل"),
        AppPermission.ManageSettings => T("Settings", "Einstellungen", "الإعدادات"),
        _ => T("Users", "Benutzer", "المستخدمون"),
    };

    private static void Add(Grid grid, int column, UIElement element)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private static TextBox Field() => new() { Height = 34, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 8)
    };

    private static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(0, 4, 0, 2) };

    /// <summary>
    /// An instance method because TryFindResource searches this control and its ancestors; without
    /// the style the button keeps only the sizes set here.
    /// </summary>
    private Button Styled(Button button, string style)
    {
        button.MinWidth = 120;
        button.Height = 38;
        button.Margin = new Thickness(0, 6, 8, 6);
        if (TryFindResource(style) is Style found) button.Style = found;
        return button;
    }

    /// <summary>
    /// Every label passes English, German and Arabic text, and ReportUi.T picks the one to show.
    /// </summary>
    private static string T(string en, string de, string ar) => ReportUi.T(en, de, ar);
}
