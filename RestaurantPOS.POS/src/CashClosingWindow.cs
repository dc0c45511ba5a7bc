/*
 * A WPF dialog, built in code, that shows the report figures for one register period, takes an
 * optional physical cash count and then closes the period through ICashClosingService. On Loaded,
 * LoadAsync fetches the preview report and, where access allows, the cash book totals. Recalculate
 * turns both into the expected cash and the difference, and it reruns whenever the opening box,
 * the counted box or the count checkbox changes. The denomination counter writes its sum into the
 * counted box, which reaches Recalculate through that box's TextChanged. CloseAsync checks the
 * count, asks for confirmation, creates the closing at most once (kept in _closingId) and then
 * loads its final report into Result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Cash closing (German: Kassenabschluss / Kassensturz). At the end of a shift the cash register is
/// evaluated, the difference between cash in the drawer and the recorded turnover is found, and the
/// period is closed. The physical count is optional, but without it the difference has no meaning,
/// so the count is on by default.
/// </summary>
internal sealed class CashClosingWindow : Window
{
    /// <summary>
    /// Used three times: for the preview before closing, for creating the closing and for fetching
    /// the finished report.
    /// </summary>
    private readonly ICashClosingService _closings;
    /// <summary>
    /// Optional source: if reading its totals throws UnauthorizedAccessException, the dialog
    /// carries on with _book left null.
    /// </summary>
    private readonly ICashBookService _cashBook;
    private readonly Guid _restaurantId;
    private readonly CashRegisterIdentity _register;
    /// <summary>
    /// The same UTC bounds go to the preview, the cash book totals and CreateNextAsync, so all the
    /// figures cover one span.
    /// </summary>
    private readonly DateTime _fromUtc;
    private readonly DateTime _toUtc;
    /// <summary>
    /// Null until LoadAsync succeeds. Recalculate, the preview button and CloseAsync all return
    /// early while it is null, and Money and Denominations read its currency.
    /// </summary>
    private CashReportSnapshot? _preview;
    /// <summary>
    /// Stays null without cash book access. Every reader then falls back to 0 for In and Out.
    /// </summary>
    private CashBookTotals? _book;
    /// <summary>Set once the closing exists, so a later attempt only fetches its report.</summary>
    private Guid? _closingId;

    /// <summary>
    /// Not bound to anything. TryAmount parses their text again on every recalculation and again on
    /// close.
    /// </summary>
    private readonly TextBox _opening = Amount();
    private readonly TextBox _counted = Amount();
    private readonly TextBox _comment = new()
    {
        MinHeight = 64, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Padding = new Thickness(8),
        FontSize = 14, VerticalContentAlignment = VerticalAlignment.Top,
    };
    /// <summary>
    /// Ticked by default. Its Checked and Unchecked handlers enable or dim _countFields and then
    /// recalculate.
    /// </summary>
    private readonly CheckBox _countEnabled = new() { FontSize = 14, IsChecked = true, Margin = new Thickness(0, 0, 0, 10) };
    private readonly StackPanel _countFields = new();
    private readonly TextBlock _expected = Value(18);
    private readonly TextBlock _difference = Value(20);
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), FontSize = 13 };
    private readonly Button _close = new();
    /// <summary>
    /// Maps each denomination to its count box. BuildCounter fills it and PiecesChanged sums it.
    /// </summary>
    private readonly Dictionary<decimal, TextBox> _pieces = new();
    private readonly TextBlock _piecesTotal = Value(15);
    /// <summary>
    /// Holds the "Loading …" placeholder until LoadAsync replaces it with the figures, or clears it
    /// on failure.
    /// </summary>
    private readonly StackPanel _figures;

    /// <summary>The completed closing report when the period was closed; otherwise <c>null</c>.</summary>
    public CashReportSnapshot? Result { get; private set; }

    // The window is built in C#, so its strings are resolved once in the constructor.
    private static string T(string en, string de, string ar) => ReportUi.T(en, de, ar);

    /// <summary>
    /// Parses the hex colour on every call, so each call returns a new brush.
    /// </summary>
    private static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Money entry boxes are forced left-to-right, so digits and the decimal separator keep their
    /// order in the Arabic layout.
    /// </summary>
    private static TextBox Amount() => new()
    {
        Padding = new Thickness(8, 6, 8, 6), FontSize = 16, FontWeight = FontWeights.SemiBold,
        FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Right, MinWidth = 150,
    };

    private static TextBlock Value(double size) => new()
    {
        FontSize = size, FontWeight = FontWeights.Bold, FlowDirection = FlowDirection.LeftToRight,
    };

    /// <summary>
    /// last is the previous closing of this register, or null when there is none; it only feeds the
    /// history card.
    /// </summary>
    public CashClosingWindow(ICashClosingService closings, ICashBookService cashBook, Guid restaurantId,
        CashRegisterIdentity register, DateTime fromUtc, DateTime toUtc, CashClosing? last)
    {
        _closings = closings;
        _cashBook = cashBook;
        _restaurantId = restaurantId;
        _register = register;
        _fromUtc = fromUtc;
        _toUtc = toUtc;

        Title = T("Cash closing", "Kassenabschluss", "إغلاق الكاشير");
        Width = 1120;
        Height = 820;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = B("#EFE8DD");
        ReportUi.Localize(this);
        AutomationProperties.SetAutomationId(this, "CashClosingWindow");

        var root = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };
        Content = root;

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        // Reuses Title, which was already localized above, as the big heading.
        header.Children.Add(new TextBlock { Text = Title, FontSize = 28, FontWeight = FontWeights.Bold, Foreground = B("#2A241F") });
        header.Children.Add(new TextBlock
        {
            Text = T(
                "Count the cash drawer, check the difference and close the period. The report shows the closing date and time.",
                "Kasse zählen, Differenz prüfen und den Zeitraum abschließen. Der Bericht zeigt Datum und Uhrzeit des Abschlusses.",
                "عُدّ النقد في الدرج، راجع الفرق ثم أغلق الفترة. يظهر في التقرير تاريخ ووقت الإغلاق."),
            FontSize = 14, Foreground = B("#6E645A"), TextWrapping = TextWrapping.Wrap,
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // LastChildFill is false so the close button docks at the right edge instead of stretching
        // across the rest of the footer.
        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var cancel = new Button { Content = T("Cancel", "Abbrechen", "إلغاء"), Padding = new Thickness(18, 10, 18, 10), IsCancel = true, Margin = new Thickness(0, 0, 10, 0) };
        ReportUi.StyleButton(cancel, "\uE711", "#4D453D");

        var preview = new Button { Content = T("Daily report (preview)", "Tagesbericht (Vorschau)", "تقرير اليوم (معاينة)"), Padding = new Thickness(18, 10, 18, 10) };
        ReportUi.StyleButton(preview, "\uE749", "#1F6B5E");
        AutomationProperties.SetAutomationId(preview, "ClosingPreviewButton");

        _close.Content = T("Close cash register  [F10]", "Kassenabschluss durchführen  [F10]", "إغلاق الكاشير  [F10]");
        _close.Padding = new Thickness(26, 12, 26, 12);
        ReportUi.StyleButton(_close, "\uE73E", "#2F7A4A");
        _close.MinHeight = 56;
        _close.FontSize = 17;
        AutomationProperties.SetAutomationId(_close, "DoClosingButton");

        DockPanel.SetDock(cancel, Dock.Left);
        DockPanel.SetDock(preview, Dock.Left);
        DockPanel.SetDock(_close, Dock.Right);
        footer.Children.Add(cancel);
        footer.Children.Add(preview);
        footer.Children.Add(_close);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        // Two content columns with a fixed 16-pixel gap; the right column gets a slightly larger
        // share (1 : 1.15).
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        root.Children.Add(grid);

        var left = new StackPanel();
        // Each column scrolls on its own, so a long left card cannot push the count fields out of
        // view.
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        grid.Children.Add(leftScroll);

        var right = new StackPanel();
        var rightScroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(rightScroll, 2);
        grid.Children.Add(rightScroll);

        // History: the last closed period
        var history = Card(left, T("Last closing", "Letzter Abschluss", "آخر إغلاق"));
        if (last is null)
            history.Children.Add(Muted(T("No closing has been made yet on this register.", "Für diese Kasse wurde noch kein Abschluss durchgeführt.", "لم يُجرَ أي إغلاق على هذا الكاشير بعد.")));
        else
        {
            // The closing number is formatted with the invariant culture, so it reads the same in
            // every UI language.
            history.Children.Add(Pair(T("Number", "Nummer", "الرقم"), "#" + last.ClosingNumber.ToString(CultureInfo.InvariantCulture)));
            history.Children.Add(Pair(T("Closed on", "Abschluss am", "تاريخ ووقت الإغلاق"), Local(last.CreatedAtUtc, "dd.MM.yyyy  HH:mm:ss")));
            history.Children.Add(Pair(T("Period", "Zeitraum", "الفترة"), Local(last.PeriodStartUtc, "dd.MM.yyyy HH:mm") + " – " + Local(last.PeriodEndUtc, "dd.MM.yyyy HH:mm")));
        }

        // The period that would be closed
        var day = Card(left, T("This closing", "Dieser Abschluss", "هذا الإغلاق"));
        // These times come from the constructor arguments and are shown before any data loads.
        day.Children.Add(Pair(T("From", "Von", "من"), Local(fromUtc, "dd.MM.yyyy HH:mm")));
        day.Children.Add(Pair(T("To (now)", "Bis (jetzt)", "حتى (الآن)"), Local(toUtc, "dd.MM.yyyy HH:mm")));
        day.Children.Add(Pair(T("Register", "Kasse", "الكاشير"), register.SerialNumber));

        // Assigned here rather than at its declaration because it must sit inside the "This
        // closing" card.
        _figures = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        day.Children.Add(_figures);
        _figures.Children.Add(Muted(T("Loading …", "Wird geladen …", "جارٍ التحميل …")));

        // The physical count
        var count = Card(right, T("Cash count", "Kassensturz", "الجرد النقدي"));
        _countEnabled.Content = T("Count the cash drawer now (recommended)", "Kasse jetzt zählen (empfohlen)", "عدّ النقد الآن (مستحسن)");
        AutomationProperties.SetAutomationId(_countEnabled, "CountEnabled");
        count.Children.Add(_countEnabled);
        count.Children.Add(_countFields);

        // Disabling the panel stops editing of the count. Recalculate then shows "—" for the
        // difference because the count is unticked.
        _countEnabled.Checked += (_, _) => { _countFields.IsEnabled = true; _countFields.Opacity = 1; Recalculate(); };
        _countEnabled.Unchecked += (_, _) => { _countFields.IsEnabled = false; _countFields.Opacity = 0.45; Recalculate(); };

        AutomationProperties.SetAutomationId(_opening, "OpeningCash");
        AutomationProperties.SetAutomationId(_counted, "CountedCash");
        _countFields.Children.Add(Field(T("Opening cash / float", "Anfangsbestand / Wechselgeld", "رصيد البداية / الفكة"), _opening));
        _countFields.Children.Add(Field(T("Counted cash in the drawer", "Gezähltes Bargeld in der Kasse", "النقد المعدود في الدرج"), _counted));
        // Set before the TextChanged handlers are attached below, so it triggers no recalculation.
        // Until a float is entered the expected cash equals ExpectedWithoutOpening.
        _opening.Text = "0";

        // Counting aid: a matrix of notes and coins, the way cashiers tally a drawer by hand. Their total
        // fills the counted-cash box; the box stays editable for a quick direct entry.
        var counting = new Expander
        {
            Header = T("Counting help: notes and coins", "Zählhilfe: Scheine und Münzen", "مساعدة العد: أوراق وقطع نقدية"),
            Margin = new Thickness(0, 4, 0, 8),
            FontSize = 14,
        };
        AutomationProperties.SetAutomationId(counting, "CountingHelp");
        // At this point _preview is still null, so both BuildCounter and the check below use
        // CurrencyInfo.ActiveCode. For a currency with no denominations the expander is never
        // added.
        counting.Content = BuildCounter();
        if (Denominations().Length > 0)
            _countFields.Children.Add(counting);

        // A 2×2 grid: labels in the first column, and the expected and difference values in the
        // Auto-width second column.
        var calc = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        calc.ColumnDefinitions.Add(new ColumnDefinition());
        calc.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        calc.RowDefinitions.Add(new RowDefinition());
        calc.RowDefinitions.Add(new RowDefinition());

        var expectedLabel = Muted(T("Expected cash (target)", "Kassenbestand Soll", "النقد المتوقع"));
        var differenceLabel = new TextBlock
        {
            Text = T("Difference (actual − target)", "Differenz (Ist − Soll)", "الفرق (المعدود − المتوقع)"),
            FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
        };
        // expectedLabel keeps the default row 0 and column 0.
        Grid.SetRow(differenceLabel, 1);
        Grid.SetColumn(_expected, 1);
        Grid.SetColumn(_difference, 1);
        Grid.SetRow(_difference, 1);
        AutomationProperties.SetAutomationId(_difference, "ClosingDifference");

        calc.Children.Add(expectedLabel);
        calc.Children.Add(_expected);
        calc.Children.Add(differenceLabel);
        calc.Children.Add(_difference);

        var calcBorder = new Border
        {
            Background = B("#F7F3EC"), BorderBrush = B("#D8CFC2"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 10), Child = calc,
        };
        count.Children.Add(calcBorder);

        var note = Card(right, T("Comment (optional)", "Bemerkung (optional)", "ملاحظة (اختيارية)"));
        AutomationProperties.SetAutomationId(_comment, "ClosingComment");
        note.Children.Add(_comment);

        // One message block below the right column, used for load errors, the no-payments note and
        // count or close errors.
        right.Children.Add(_error);

        _opening.TextChanged += (_, _) => Recalculate();
        _counted.TextChanged += (_, _) => Recalculate();

        preview.Click += (_, _) =>
        {
            // Does nothing until the preview report has loaded.
            if (_preview is null) return;
            new CashReportWindow(_preview) { Owner = this }.ShowDialog();
        };
        // The button and F10 both go through CloseAsync. Its IsEnabled guard makes a second
        // trigger return while a close is still pending.
        _close.Click += async (_, _) => await CloseAsync();
        PreviewKeyDown += async (_, e) =>
        {
            // PreviewKeyDown tunnels, so F10 is caught even while focus is in a text box. Marking
            // it handled stops any further processing of the key.
            if (e.Key == Key.F10) { e.Handled = true; await CloseAsync(); }
        };

        // Loading starts on Loaded, so the window is already visible with "Loading …" while the
        // service calls run.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// SpecifyKind treats the value as UTC whatever its Kind, then converts it to the machine's
    /// local zone. For example, 22:30 UTC shows as 23:30 at UTC+1, and the invariant culture keeps
    /// the pattern fixed.
    /// </summary>
    private static string Local(DateTime utc, string format) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Appends a bordered card to host and returns its inner panel for the caller to fill. Cards
    /// appear in the order of the calls.
    /// </summary>
    private static StackPanel Card(Panel host, string title)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = B("#1F6B5E"), Margin = new Thickness(0, 0, 0, 10) });
        host.Children.Add(new Border
        {
            Background = B("#FBF8F3"), BorderBrush = B("#D8CFC2"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 16), Margin = new Thickness(0, 0, 0, 14),
            Child = panel,
        });
        return panel;
    }

    private static TextBlock Muted(string text) => new() { Text = text, FontSize = 14, Foreground = B("#6E645A"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Label on the left and value in the Auto column on the right. strong enlarges and bolds the
    /// value, and a hex color replaces the default text colour.
    /// </summary>
    private static Grid Pair(string label, string value, bool strong = false, string? color = null)
    {
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Muted(label));
        var figure = new TextBlock
        {
            Text = value, FontSize = strong ? 17 : 14.5,
            FontWeight = strong ? FontWeights.Bold : FontWeights.SemiBold,
            FlowDirection = FlowDirection.LeftToRight, Foreground = color is null ? B("#2A241F") : B(color),
        };
        Grid.SetColumn(figure, 1);
        row.Children.Add(figure);
        return row;
    }

    private static StackPanel Field(string label, TextBox box)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 14, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(box);
        return panel;
    }

    /// <summary>
    /// Before the preview loads, _preview?.Currency is null and the concatenation adds nothing
    /// after the space, so the amount appears without a currency code.
    /// </summary>
    private string Money(decimal value) => CurrencyInfo.Ltr(CurrencyInfo.Text(value) + " " + _preview?.Currency);

    /// <summary>The denominations a drawer is counted in, for the report's currency (or the active one
    /// before the report is loaded); none for other currencies.</summary>
    private decimal[] Denominations()
    {
        // Falls back to the active currency only while no report is loaded. Any currency code not
        // listed gives an empty array, which hides the counting aid.
        var currency = _preview?.Currency ?? CurrencyInfo.ActiveCode;
        return currency switch
        {
            "EUR" => [500m, 200m, 100m, 50m, 20m, 10m, 5m, 2m, 1m, 0.5m, 0.2m, 0.1m, 0.05m, 0.02m, 0.01m],
            "USD" => [100m, 50m, 20m, 10m, 5m, 2m, 1m, 0.25m, 0.1m, 0.05m, 0.01m],
            _ => [],
        };
    }

    /// <summary>A denomination × count matrix: each amount's value next to a count box, plus the total.</summary>
    private UIElement BuildCounter()
    {
        // A WrapPanel despite the name, so the denomination rows reflow to the available width.
        var grid = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var value in Denominations())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 6), FlowDirection = FlowDirection.LeftToRight };
            row.Children.Add(new TextBlock
            {
                Text = value.ToString(value < 1 ? "0.00" : "0", Decimal) + " ×",
                Width = 58, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 0, 6, 0),
            });
            var box = new TextBox
            {
                Width = 56, Padding = new Thickness(4, 4, 4, 4), FontSize = 13.5, TextAlignment = TextAlignment.Center,
            };
            // The invariant culture keeps these ids the same in every UI language, for example
            // "Piece_0.5".
            AutomationProperties.SetAutomationId(box, "Piece_" + value.ToString(CultureInfo.InvariantCulture));
            box.TextChanged += (_, _) => PiecesChanged();
            _pieces[value] = box;
            row.Children.Add(box);
            grid.Children.Add(row);
        }

        var panel = new StackPanel();
        panel.Children.Add(grid);
        var total = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        total.Children.Add(Muted(T("Counted: ", "Gezählt: ", "المعدود: ")));
        total.Children.Add(_piecesTotal);
        panel.Children.Add(total);
        return panel;
    }

    /// <summary>
    /// Only boxes holding a positive integer count. Blank, zero, negative or non-numeric entries
    /// are skipped, so 3 × 20 plus 4 × 0.5 gives 62.00.
    /// </summary>
    private void PiecesChanged()
    {
        decimal total = 0;
        foreach (var (value, box) in _pieces)
            if (int.TryParse(box.Text.Trim(), out var count) && count > 0)
                total += value * count;

        _piecesTotal.Text = Money(total);
        // Any change in a count box overwrites whatever was typed directly into the counted box.
        // Clearing every count box writes 0.00. A German "62,00" still parses because TryAmount
        // turns commas into dots.
        _counted.Text = total.ToString("0.00", Decimal);
    }

    /// <summary>
    /// German UI text uses de-DE, with a comma as decimal separator; every other language uses
    /// en-US.
    /// </summary>
    private static CultureInfo Decimal => CultureInfo.GetCultureInfo(RestaurantPOS.POS.Localization.LocalizationManager.CurrentLanguage == "de" ? "de-DE" : "en-US");

    /// <summary>
    /// Returns false for an empty box, for text that does not parse, and for amounts with more than
    /// two significant decimals. Commas become dots first, so "12,50" and "12.50" both give 12.50.
    /// "1.500" passes because 1.500 equals its rounded value 1.50. "1.005" and "1,234.50" fail.
    /// Only a decimal point is allowed, so any sign or thousands separator fails the parse.
    /// </summary>
    private static bool TryAmount(TextBox box, out decimal value)
    {
        var text = box.Text.Trim().Replace(',', '.');
        if (text.Length == 0) { value = 0; return false; }
        return decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && value >= 0 && decimal.Round(value, 2) == value;
    }

    /// <summary>Cash expected in the drawer apart from the opening cash. Cash tips are in the drawer
    /// even though they are owed to staff, and cash book movements change it.</summary>
    private decimal ExpectedWithoutOpening => (_preview?.Cash ?? 0) + (_preview?.CashTips ?? 0) + (_book?.In ?? 0) - (_book?.Out ?? 0);

    private void Recalculate()
    {
        if (_preview is null) return;

        // The result of TryAmount is ignored here, so an empty opening box counts as 0 in the live
        // figures.
        TryAmount(_opening, out var opening);
        // With an opening of 100 and 440 from ExpectedWithoutOpening, the target is 540.
        var expected = opening + ExpectedWithoutOpening;
        _expected.Text = Money(expected);

        if (_countEnabled.IsChecked == true && TryAmount(_counted, out var counted))
        {
            // Counted minus target: 535 against 540 gives −5 in red. A plus sign is added only for
            // a surplus, and exactly zero is shown in green.
            var difference = counted - expected;
            _difference.Text = (difference > 0 ? "+" : "") + Money(difference);
            _difference.Foreground = difference == 0 ? B("#2F7A4A") : B("#B0412F");
        }
        else
        {
            // Shown when the count is unticked or the counted box does not hold a valid amount.
            _difference.Text = "—";
            _difference.Foreground = B("#6E645A");
        }
    }

    /// <summary>
    /// The preview must load first, since all figures and the currency depend on it. Any failure
    /// other than missing cash book access ends in the catch below.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _preview = await _closings.PreviewReportAsync(_restaurantId, _fromUtc, _toUtc);

            try { _book = await _cashBook.GetTotalsAsync(_restaurantId, _fromUtc, _toUtc); }
            catch (UnauthorizedAccessException) { /* no cash book access: the closing simply ignores it */ }

            // Replaces the "Loading …" placeholder.
            _figures.Children.Clear();
            _figures.Children.Add(new Separator { Margin = new Thickness(0, 2, 0, 8) });
            _figures.Children.Add(Pair(T("Paid orders", "Bezahlte Aufträge", "الطلبات المدفوعة"), _preview.OrderCount.ToString(CultureInfo.InvariantCulture)));
            // Total sales is cash plus card. Tips and cancellations are listed as separate lines.
            _figures.Children.Add(Pair(T("Total sales", "Gesamtumsatz", "إجمالي المبيعات"), Money(_preview.Cash + _preview.Card), strong: true, color: "#1F6B5E"));
            _figures.Children.Add(Pair(T("Cash", "Bar", "نقداً"), Money(_preview.Cash)));
            _figures.Children.Add(Pair(T("Card", "Karte", "بطاقة"), Money(_preview.Card)));
            _figures.Children.Add(Pair(T("Tips", "Trinkgeld", "الإكرامية"), Money(_preview.Tips)));
            _figures.Children.Add(Pair(
                T("Cancelled", "Storniert", "ملغى"), $"{_preview.VoidedCount} · {Money(_preview.VoidedAmount)}",
                color: _preview.VoidedCount > 0 ? "#B0412F" : null));
            // Cash book lines appear only when totals were read and contain at least one entry.
            if (_book is not null && _book.Entries > 0)
            {
                _figures.Children.Add(Pair(T("Cash book: deposits", "Kassenbuch: Einlagen", "دفتر الصندوق: إيداعات"), Money(_book.In)));
                _figures.Children.Add(Pair(T("Cash book: withdrawals", "Kassenbuch: Entnahmen", "دفتر الصندوق: سحوبات"), Money(_book.Out)));
            }

            // Rewritten now so the counted total shows with the report's currency code.
            _piecesTotal.Text = Money(0);
            // First real calculation, as every earlier call returned early while _preview was
            // null.
            Recalculate();

            // Only a note. Nothing here blocks the close when there are neither payments nor
            // cancellations.
            if (_preview.PaymentCount == 0 && _preview.VoidedCount == 0)
                _error.Text = T(
                    "There were no payments in this period. You can still close it.",
                    "In diesem Zeitraum gab es keine Zahlungen. Ein Abschluss ist trotzdem möglich.",
                    "لا توجد دفعات في هذه الفترة. يمكنك إغلاقها مع ذلك.");
        }
        catch (Exception ex)
        {
            // After a load failure the close button stays disabled, because CloseAsync's guard
            // returns before it could re-enable it.
            _figures.Children.Clear();
            _error.Text = ReportUi.Error(ex);
            _close.IsEnabled = false;
        }
    }

    private async Task CloseAsync()
    {
        // Also stops a second run while a close is pending, because the button is disabled before
        // the first await.
        if (!_close.IsEnabled || _preview is null) return;
        // Switches the message block back to the error colour before a possible validation
        // message.
        _error.Foreground = Brushes.Firebrick;

        CashCountInput? count = null;
        // With the count unticked, count stays null and the closing is created without a physical
        // count.
        if (_countEnabled.IsChecked == true)
        {
            // Unlike Recalculate, an empty opening box blocks the close here, so both amounts must
            // be valid.
            if (!TryAmount(_opening, out var opening) || !TryAmount(_counted, out var counted))
            {
                _error.Text = T(
                    "Enter the opening cash and the counted cash (at most 2 decimal places), or untick the cash count.",
                    "Anfangsbestand und gezähltes Bargeld eingeben (höchstens 2 Nachkommastellen) oder den Kassensturz abwählen.",
                    "أدخل رصيد البداية والنقد المعدود (بمنزلتين عشريتين كحد أقصى)، أو ألغِ تحديد الجرد.");
                return;
            }
            // Cash book in and out fall back to 0 when they could not be read. The trimmed comment
            // goes both into the count and, below, as its own argument.
            count = new CashCountInput(opening, _book?.In ?? 0, _book?.Out ?? 0, counted, _comment.Text.Trim());
        }

        var question = T(
                "Close the cash register now? This cannot be undone.",
                "Kassenabschluss jetzt durchführen? Dies kann nicht rückgängig gemacht werden.",
                "هل تريد إغلاق الكاشير الآن؟ لا يمكن التراجع عن ذلك.")
            + "\n" + Local(_fromUtc, "dd.MM.yyyy HH:mm") + " – " + Local(_toUtc, "dd.MM.yyyy HH:mm");
        // No is the default button, so pressing Enter on the prompt does not close the period.
        if (MessageBox.Show(this, question, Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        _close.IsEnabled = false;
        try
        {
            // ??= makes sure at most one closing is created. If GetReportAsync then fails, a retry
            // only fetches the report again, and the rebuilt count goes unused.
            _closingId ??= (await _closings.CreateNextAsync(_restaurantId, _register.Id, _fromUtc, _toUtc, count, _comment.Text.Trim())).Id;
            Result = await _closings.GetReportAsync(_closingId.Value);
            // Setting DialogResult ends ShowDialog, and the owner reads the report from Result.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Re-enables the button so the user can retry, with the error text kept on screen.
            _error.Text = ReportUi.Error(ex);
            _close.IsEnabled = true;
        }
    }
}
