/*
 * Builds a WPF window showing one customer's record for a restaurant: contact details, stat chips,
 * an editable discount/birthday/block card, loyalty points with a restaurant-wide points rule, and
 * the latest orders. The input controls are created once in the constructor and reused, while
 * LoadAsync rebuilds the scrollable body from the customer service each time it runs. LoadAsync
 * runs when the window loads and again after every successful save. Each save handler parses text
 * input, calls the service, reloads, and reports through the shared message line. The
 * ManageSettings permission decides whether the card fields and the rule can be edited.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace RestaurantPOS.POS.Views;

public sealed class CustomerCardWindow : Window
{
    private readonly ICustomerService _customers;
    private readonly IAuthorizationService _authorization;
    private readonly Restaurant _restaurant;
    private readonly Guid _customerId;

    private readonly StackPanel _body;
    /// <summary>
    /// These input fields outlive each rebuild of the body; LoadAsync resets their text and moves
    /// them into fresh rows.
    /// </summary>
    private readonly TextBox _discount, _birth;
    private readonly CheckBox _blocked;
    private readonly TextBox _reason, _usePoints, _rule;
    private readonly TextBlock _message;

    /// <summary>
    /// Starts from the restaurant's LoyaltyAmountPerPoint and changes only after SaveRuleAsync
    /// succeeds; any value above zero turns the points section on. It stays readable after the
    /// window closes.
    /// </summary>
    public decimal LoyaltyRule { get; private set; }

    public CustomerCardWindow(IServiceProvider services, Restaurant restaurant, Guid customerId)
    {
        _customers = services.GetRequiredService<ICustomerService>();
        _authorization = services.GetRequiredService<IAuthorizationService>();
        _restaurant = restaurant;
        _customerId = customerId;
        // Nothing in this class writes the new rule back to _restaurant, so LoyaltyRule is the
        // only up-to-date copy here.
        LoyaltyRule = restaurant.LoyaltyAmountPerPoint;

        Title = CustomerCardText.T("Customer file", "Kundenakte", "ملف الزبون");
        Width = 760;
        Height = 780;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = CustomerCardText.Brush("#F5EFE6");
        CustomerCardText.Directions(this);

        // Everything LoadAsync builds goes into this panel, which sits inside the ScrollViewer
        // below.
        _body = new StackPanel { Margin = new Thickness(22) };

        _discount = Box(90);
        _birth = Box(140);
        _blocked = new CheckBox { VerticalAlignment = VerticalAlignment.Center, FontSize = 15 };
        _reason = Box(320);
        _usePoints = Box(90);
        _rule = Box(120);
        _message = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        // Automation ids give UI automation stable names for the controls, independent of the
        // translated labels.
        Id(_discount, "CardDiscount");
        Id(_birth, "CardBirth");
        Id(_blocked, "CardBlocked");
        Id(_reason, "CardReason");
        Id(_usePoints, "CardUsePoints");
        Id(_rule, "CardRule");
        Id(_message, "CardMessage");
        _blocked.Content = CustomerCardText.T("Block this customer", "Kunde sperren", "حظر هذا الزبون");

        var close = Button(CustomerCardText.T("Close", "Schließen", "إغلاق"), "ModernButton");
        // IsCancel lets the Escape key trigger this button, which closes the window.
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        var footer = new DockPanel();
        close.HorizontalAlignment = HorizontalAlignment.Left;
        var foot = new Border { Padding = new Thickness(22, 10, 22, 14), Child = close, BorderBrush = CustomerCardText.Brush("#CFC3B1"), BorderThickness = new Thickness(0, 1, 0, 0) };
        // The footer is docked to the bottom and added before the ScrollViewer. The last child
        // fills the remaining space, so the Close button stays visible while the body scrolls.
        DockPanel.SetDock(foot, Dock.Bottom);
        footer.Children.Add(foot);
        footer.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = footer;

        Loaded += async (_, _) => await LoadAsync();
    }

    private static void Id(FrameworkElement element, string id) =>
        AutomationProperties.SetAutomationId(element, id);

    private static TextBox Box(double width)
    {
        var t = new TextBox { Width = width, Height = 36, FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center };
        // When there is no current Application or no ModernTextBox style, the box keeps the
        // default look.
        if (System.Windows.Application.Current?.TryFindResource("ModernTextBox") is Style style) t.Style = style;
        return t;
    }

    private Button Button(string text, string style)
    {
        var button = new Button { Content = text, Height = 40, MinWidth = 120, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 10, 0) };
        // Uses the window's own resource lookup, which also falls back to application resources;
        // if the style is missing, the default button look stays.
        if (TryFindResource(style) is Style s) button.Style = s;
        return button;
    }

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = CustomerCardText.Brush("#1F6B5E"), Margin = new Thickness(0, 18, 0, 8) };

    private static TextBlock Label(string text) =>
        new() { Text = text, Foreground = CustomerCardText.Brush("#4D453D"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };

    private static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    /// <summary>
    /// Fetches the customer, then the stats with 30 as the last argument. If the customer is not
    /// found, the window closes without building anything.
    /// </summary>
    private async Task LoadAsync()
    {
        var customer = await _customers.GetByIdAsync(_restaurant.Id, _customerId);
        if (customer is null) { Close(); return; }
        var stats = await _customers.GetStatsAsync(_restaurant.Id, _customerId, 30);
        bool canManage = _authorization.HasPermission(AppPermission.ManageSettings);

        // A WPF element can have only one parent panel, so the reused controls are detached from
        // the rows of the previous build. Without this, adding them to new rows would throw.
        foreach (FrameworkElement used in new FrameworkElement[] { _discount, _birth, _blocked, _reason, _usePoints, _rule, _message })
        {
            if (used.Parent is Panel oldPanel) oldPanel.Children.Remove(used);
        }
        _body.Children.Clear();
        _body.Children.Add(new TextBlock { Text = customer.FullName, FontSize = 24, FontWeight = FontWeights.Bold, Foreground = CustomerCardText.Brush("#2A241F") });
        // Joins only the non-blank parts with single spaces. For example, parts A, blank, C, D
        // give "A C D".
        var address = string.Join(" ", new[] { customer.Street, customer.HouseNumber, customer.PostalCode, customer.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
        _body.Children.Add(new TextBlock { Text = CurrencyInfo.Ltr(customer.Phone), Foreground = CustomerCardText.Brush("#4D453D"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
        // If every address part is blank, no address line is shown.
        if (address.Length > 0) _body.Children.Add(new TextBlock { Text = address, Foreground = CustomerCardText.Brush("#6E645A"), TextWrapping = TextWrapping.Wrap });

        _body.Children.Add(new Border { Height = 10 });
        var chips = new WrapPanel();
        foreach (var (text, tone) in CustomerCardText.Chips(customer, stats, LoyaltyRule > 0))
            chips.Children.Add(CustomerCardText.Chip(text, tone));
        // The average chip appears only when there is at least one paid order.
        if (stats.PaidOrders > 0)
            chips.Children.Add(CustomerCardText.Chip(CustomerCardText.T("Average order: " + CustomerCardText.Money(stats.AverageOrder), "Durchschnitt: " + CustomerCardText.Money(stats.AverageOrder), "متوسط الطلب: " + CustomerCardText.Money(stats.AverageOrder)), CustomerCardText.Tone.Plain));
        _body.Children.Add(chips);

        // --- Discount, block, birthday ---
        _body.Children.Add(Heading(CustomerCardText.T("Discount, birthday and block", "Rabatt, Geburtstag und Sperre", "الخصم وعيد الميلاد والحظر")));
        // The "0.##" format with the invariant culture shows 12.50 as "12.5" and 10 as "10", which
        // TryNumber can parse back.
        _discount.Text = customer.DiscountPercent.ToString("0.##", CultureInfo.InvariantCulture);
        // Forcing left-to-right keeps day/month/year in order when the window uses a right-to-left
        // layout.
        _birth.FlowDirection = System.Windows.FlowDirection.LeftToRight;
        _birth.Text = customer.BirthDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
        _blocked.IsChecked = customer.IsBlocked;
        _reason.Text = customer.BlockReason ?? string.Empty;
        _body.Children.Add(Row(Label(CustomerCardText.T("Permanent discount %", "Dauerrabatt %", "خصم دائم %")), _discount,
            new TextBlock { Text = CustomerCardText.T("goes on every delivery of this customer", "gilt für jede Lieferung", "يُطبّق على كل توصيل لهذا الزبون"), Foreground = CustomerCardText.Brush("#6E645A"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) }));
        _body.Children.Add(Row(Label(CustomerCardText.T("Birthday", "Geburtstag", "تاريخ الميلاد")), _birth,
            new TextBlock { Text = CustomerCardText.T("day/month/year, e.g. 15/03/1990", "Tag/Monat/Jahr, z. B. 15/03/1990", "يوم/شهر/سنة، مثلاً 15/03/1990"), Foreground = CustomerCardText.Brush("#6E645A"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) }));
        _body.Children.Add(Row(_blocked));
        _body.Children.Add(Row(Label(CustomerCardText.T("Reason", "Grund", "السبب")), _reason));
        var save = Button(CustomerCardText.T("Save", "Speichern", "حفظ"), "ModernPrimaryButton");
        Id(save, "CardSave");
        save.Click += async (_, _) => await SaveCardAsync();
        _body.Children.Add(Row(save));

        // Only the card controls and Save depend on the permission; the points box and its button
        // are not in this list.
        foreach (Control control in new Control[] { _discount, _birth, _blocked, _reason, save })
            control.IsEnabled = canManage;
        if (!canManage)
            _body.Children.Add(new TextBlock { Text = CustomerCardText.T("Only a manager can change these.", "Nur ein Manager kann das ändern.", "فقط المدير يستطيع تغيير هذه."), Foreground = CustomerCardText.Brush("#6E645A"), Margin = new Thickness(0, 6, 0, 0) });

        // --- Loyalty points ---
        _body.Children.Add(Heading(CustomerCardText.T("Loyalty points", "Treuepunkte", "نقاط الولاء")));
        // With a rule of zero, no redeem controls are built and only a hint is shown.
        if (LoyaltyRule > 0)
        {
            _body.Children.Add(new TextBlock { Text = CustomerCardText.T($"Earned {stats.PointsEarned} · given out {stats.PointsUsed} · available {stats.PointsAvailable}", $"Gesammelt {stats.PointsEarned} · eingelöst {stats.PointsUsed} · verfügbar {stats.PointsAvailable}", $"مكتسبة {stats.PointsEarned} · مستخدمة {stats.PointsUsed} · المتاحة {stats.PointsAvailable}"), FontSize = 15, Margin = new Thickness(0, 0, 0, 10) });
            // Clearing the box on each rebuild stops a redeemed amount from staying in the field.
            _usePoints.Text = string.Empty;
            var use = Button(CustomerCardText.T("Use points", "Punkte einlösen", "استخدام النقاط"), "ModernButton");
            Id(use, "CardUse");
            use.Click += async (_, _) => await UsePointsAsync();
            // Redemption is disabled when the stats report no available points.
            use.IsEnabled = stats.PointsAvailable > 0;
            _body.Children.Add(Row(Label(CustomerCardText.T("Points to use", "Einzulösende Punkte", "عدد النقاط")), _usePoints, use));
        }
        else
        {
            _body.Children.Add(new TextBlock { Text = CustomerCardText.T("Points are off. Set a rule below to start.", "Punkte sind aus. Unten eine Regel festlegen.", "النقاط متوقفة. حدّد القاعدة بالأسفل لتبدأ."), Foreground = CustomerCardText.Brush("#6E645A"), Margin = new Thickness(0, 0, 0, 10) });
        }
        _rule.Text = LoyaltyRule.ToString(CurrencyInfo.InputFormat, CultureInfo.InvariantCulture);
        var saveRule = Button(CustomerCardText.T("Save rule", "Regel speichern", "حفظ القاعدة"), "ModernButton");
        Id(saveRule, "CardSaveRule");
        saveRule.Click += async (_, _) => await SaveRuleAsync();
        // This chained assignment enables or disables the rule box and its button together.
        _rule.IsEnabled = saveRule.IsEnabled = canManage;
        _body.Children.Add(Row(Label(CustomerCardText.T("1 point for every (" + CurrencyInfo.ActiveCode + ")", "1 Punkt je (" + CurrencyInfo.ActiveCode + ")", "نقطة واحدة لكل (" + CurrencyInfo.ActiveCode + ")")), _rule,
            new TextBlock { Text = CustomerCardText.T("0 = off · for all customers", "0 = aus · für alle Kunden", "0 = إيقاف · لكل الزبائن"), Foreground = CustomerCardText.Brush("#6E645A"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) }, saveRule));
        // _message is added last in this block, so feedback from every save handler appears under
        // the rule row. Its text survives the rebuild because the same TextBlock is reused.
        _body.Children.Add(_message);

        // --- Latest orders ---
        _body.Children.Add(Heading(CustomerCardText.T("Latest orders", "Letzte Bestellungen", "آخر الطلبات")));
        if (stats.Latest.Count == 0)
            _body.Children.Add(new TextBlock { Text = CustomerCardText.T("No orders yet.", "Noch keine Bestellungen.", "لا توجد طلبات بعد."), Foreground = CustomerCardText.Brush("#6E645A") });
        foreach (var line in stats.Latest)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // Four columns: date (130), order number (90), total (takes the remaining width) and
            // status (110).
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            AddCell(grid, 0, CustomerCardText.Date(line.CreatedAtUtc));
            AddCell(grid, 1, "#" + line.OrderNumber);
            AddCell(grid, 2, CustomerCardText.Money(line.Total), bold: true);
            AddCell(grid, 3, CustomerCardText.Status(line.Status, line.OrderStatus));
            _body.Children.Add(new Border { Child = grid, Padding = new Thickness(10, 6, 10, 6), Background = CustomerCardText.Brush("#ECE4D8"), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 4) });
        }
    }

    private static void AddCell(Grid grid, int column, string text, bool bold = false)
    {
        var cell = new TextBlock { Text = text, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    /// <summary>
    /// Maps Arabic-Indic digits U+0660–U+0669 to 0–9 and the Arabic decimal separator U+066B to
    /// '.', then turns commas into dots before an invariant parse. For example, "١٢,٥" becomes
    /// "12.5". "1,000" becomes "1.000", which parses as 1.
    /// </summary>
    private static bool TryNumber(string text, out decimal value) =>
        decimal.TryParse(new string(text.Trim().Select(c => c is >= '\u0660' and <= '\u0669' ? (char)('0' + (c - '\u0660')) : c == '\u066B' ? '.' : c).ToArray()).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Sets the shared message text and picks one of two brushes depending on whether the action
    /// succeeded.
    /// </summary>
    private void Say(string text, bool ok)
    {
        _message.Text = text;
        _message.Foreground = CustomerCardText.Brush(ok ? "#2F7A4A" : "#B0412F");
    }

    private async Task SaveCardAsync()
    {
        // An empty box counts as 0. The accepted range is 0 to 100 inclusive, so "100" passes
        // while "-1", "100.5" and "abc" are rejected.
        if (!TryNumber(_discount.Text.Length == 0 ? "0" : _discount.Text, out var discount) || discount < 0 || discount > 100)
        {
            Say(CustomerCardText.T("The discount must be between 0 and 100.", "Der Rabatt muss zwischen 0 und 100 liegen.", "الخصم لازم يكون بين 0 و 100."), false);
            return;
        }
        try
        {
            DateOnly? birth = null;
            // Converts Arabic-Indic digits and normalizes '.' and '-' to '/', so "15.03.1990" and
            // "15-03-1990" both become "15/03/1990". "d/M/yyyy" also accepts "5/3/1990".
            var raw = new string(_birth.Text.Trim().Select(c => c is >= '\u0660' and <= '\u0669' ? (char)('0' + (c - '\u0660')) : c).ToArray()).Replace('.', '/').Replace('-', '/');
            // An empty box leaves birth null, which passes no birthday to the service.
            if (raw.Length > 0)
            {
                // Dates after today or before 1900 are rejected, just like text that does not
                // parse.
                if (!DateOnly.TryParseExact(raw, new[] { "d/M/yyyy", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date > DateOnly.FromDateTime(DateTime.Today) || date.Year < 1900)
                {
                    Say(CustomerCardText.T("Write the birthday like 15/03/1990.", "Geburtstag bitte wie 15/03/1990 eingeben.", "اكتب تاريخ الميلاد بهذا الشكل: 15/03/1990"), false);
                    return;
                }
                birth = date;
            }
            // A null IsChecked counts as not blocked. The reason is passed exactly as typed.
            await _customers.SaveCardAsync(_restaurant.Id, _customerId, discount, birth, _blocked.IsChecked == true, _reason.Text);
            // Reloading refreshes the chips and fields from stored data before the success message
            // is set.
            await LoadAsync();
            Say(CustomerCardText.T("Saved.", "Gespeichert.", "تم الحفظ."), true);
        }
        catch (Exception exception) { Say(exception.Message, false); }
    }

    private async Task UsePointsAsync()
    {
        // Accepts only positive whole numbers: "3" passes, while "2.5", "0" and "-4" fail.
        if (!TryNumber(_usePoints.Text, out var points) || points <= 0 || points != Math.Floor(points))
        {
            Say(CustomerCardText.T("Write a whole number of points.", "Bitte ganze Punkte eingeben.", "اكتب عدد نقاط صحيح."), false);
            return;
        }
        try
        {
            // Casting a decimal above the int range throws OverflowException, and the catch below
            // reports it.
            await _customers.UseLoyaltyPointsAsync(_restaurant.Id, _customerId, (int)points);
            await LoadAsync();
            Say(CustomerCardText.T($"{points} points used.", $"{points} Punkte eingelöst.", $"تم استخدام {points} نقطة."), true);
        }
        catch (Exception exception) { Say(exception.Message, false); }
    }

    private async Task SaveRuleAsync()
    {
        // An empty box counts as 0, which turns points off; negative amounts are rejected.
        if (!TryNumber(_rule.Text.Length == 0 ? "0" : _rule.Text, out var rule) || rule < 0)
        {
            Say(CustomerCardText.T("Write an amount (0 = off).", "Bitte einen Betrag eingeben (0 = aus).", "اكتب مبلغاً (0 = إيقاف)."), false);
            return;
        }
        try
        {
            await _customers.SetLoyaltyRuleAsync(_restaurant.Id, rule);
            // The service receives the unrounded value, but the window keeps banker's rounding to
            // two places, so 2.345 becomes 2.34. The reload then uses this value to decide whether
            // the points section appears.
            LoyaltyRule = Math.Round(rule, 2);
            await LoadAsync();
            Say(CustomerCardText.T("Rule saved.", "Regel gespeichert.", "تم حفظ القاعدة."), true);
        }
        catch (Exception exception) { Say(exception.Message, false); }
    }
}
