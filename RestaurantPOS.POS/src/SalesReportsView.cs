/*
 * Shows a row of report actions that each run an async task against the report services taken from
 * the provider. Results and errors appear in one shared message line. Action wraps every task: it
 * clears the message, disables its button while running and turns exceptions into error text. The
 * cash closing takes the period from the register's last closing up to now. The daily report and
 * the DSFinV-K export turn picked local calendar days into UTC bounds with LocalDayStartUtc.
 * Reports open in CashReportWindow.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The Sales Reports tile's screen: the cash book, the cash closing with its Z report, the daily
/// report (with the sold-products part), the reports of earlier closings and the DSFinV-K export
/// for a range of days.
/// </summary>
internal sealed class SalesReportsView : UserControl
{
    private readonly IServiceProvider _services;
    private readonly ICashClosingService _closings;
    private readonly ICashBookService _cashBook;
    private readonly ICashRegisterIdentityService _registers;
    private readonly IRestaurantService _restaurants;
    private readonly IDsfinvkExportService _dsfinvk;
    /// <summary>
    /// This shows the cash book view once its action is chosen; the other actions open dialogs or
    /// windows instead.
    /// </summary>
    private readonly ContentControl _host = new();
    private readonly TextBlock _message = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };

    /// <summary>
    /// Picks the English, German or Arabic text through ReportUi.
    /// </summary>
    private static string T(string en, string de, string ar) => ReportUi.T(en, de, ar);

    public SalesReportsView(IServiceProvider services)
    {
        _services = services;
        // The services are resolved once here and kept for the view's lifetime.
        _closings = services.GetRequiredService<ICashClosingService>();
        _cashBook = services.GetRequiredService<ICashBookService>();
        _registers = services.GetRequiredService<ICashRegisterIdentityService>();
        _restaurants = services.GetRequiredService<IRestaurantService>();
        _dsfinvk = services.GetRequiredService<IDsfinvkExportService>();
        ReportUi.Localize(this);
        AutomationProperties.SetAutomationId(this, "SalesReportsView");

        var root = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(_host);
        Content = root;

        top.Children.Add(new TextBlock { Text = T("Sales reports", "Verkaufsberichte", "تقارير المبيعات"), FontSize = 28, FontWeight = FontWeights.Bold });
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        top.Children.Add(actions);
        top.Children.Add(_message);

        // The cash book only swaps the hosted content, returning a completed task to fit the
        // Func<Task> shape the other actions use.
        Action(actions, "SalesReportsCashBook", T("Cash book", "Kassenbuch", "دفتر الصندوق"), "\uE7BF", "#1F6B5E",
            () => { _host.Content = new CashBookView(_services); return Task.CompletedTask; });
        Action(actions, "SalesReportsClosing", T("Cash closing (Z report)", "Kassenabschluss (Z-Bericht)", "إغلاق الكاشير (تقرير Z)"), "\uE73E", "#2F7A4A", CloseAsync);
        Action(actions, "SalesReportsDaily", T("Daily report", "Tagesbericht", "التقرير اليومي"), "\uE787", "#2563EB", DailyReportAsync);
        Action(actions, "SalesReportsOld", T("Old reports", "Frühere Berichte", "التقارير السابقة"), "\uE81C", "#4D453D", OldReportsAsync);
        Action(actions, "SalesReportsDsfinvk", T("DSFinV-K export", "DSFinV-K-Export", "تصدير DSFinV-K"), "\uE896", "#D97706", ExportAsync);
    }

    private void Action(Panel host, string id, string text, string glyph, string color, Func<Task> run)
    {
        var button = new Button { Content = text, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 10, 10) };
        ReportUi.StyleButton(button, glyph, color);
        AutomationProperties.SetAutomationId(button, id);
        // The handler is async void, so the catch below keeps exceptions from escaping into the
        // dispatcher.
        button.Click += async (_, _) =>
        {
            _message.Text = string.Empty;
            // Disabling the button stops a second click from starting the same action again while
            // the first run is still in progress.
            button.IsEnabled = false;
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                Show(ReportUi.Error(ex), error: true);
            }
            finally
            {
                // The finally block re-enables the button after success, failure or cancellation
                // alike.
                button.IsEnabled = true;
            }
        };
        host.Children.Add(button);
    }

    private void Show(string text, bool error = false)
    {
        // Errors show in firebrick; confirmations show in green.
        _message.Foreground = error ? Brushes.Firebrick : new SolidColorBrush(Color.FromRgb(0x2F, 0x7A, 0x4A));
        _message.Text = text;
    }

    /// <summary>
    /// This is null when the view is not hosted in a window.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);

    /// <summary>The restaurant of this till: the first one, as the other screens take it.</summary>
    private async Task<Restaurant> RestaurantAsync() =>
        (await _restaurants.GetAllAsync()).FirstOrDefault()
        ?? throw new InvalidOperationException("Restaurant was not found.");

    /// <summary>
    /// The range runs from the Unix epoch to one minute past now, so it takes in every closing,
    /// including one stamped just now.
    /// </summary>
    private async Task<List<CashClosing>> ClosingsAsync(Guid restaurantId) =>
        (await _closings.GetByRestaurantAndDateRangeAsync(restaurantId, DateTime.UnixEpoch, DateTime.UtcNow.AddMinutes(1))).ToList();

    /// <summary>
    /// Closes the period since the register's last closing (the first one since the restaurant
    /// was set up) up to now, then shows its Z report.
    /// </summary>
    private async Task CloseAsync()
    {
        var restaurant = await RestaurantAsync();
        var register = await _registers.GetByRestaurantAsync(restaurant.Id)
            ?? throw new InvalidOperationException("Active cash register identity was not found.");
        // This is the latest closing of this register by period end, or null when the register has
        // none.
        var last = (await ClosingsAsync(restaurant.Id))
            .Where(c => c.CashRegisterId == register.Id)
            .MaxBy(c => c.PeriodEndUtc);
        // SpecifyKind marks the stored value as UTC without converting it. For example, a last end
        // at 10:00 UTC and now at 18:00 UTC give a period of 10:00–18:00.
        var from = DateTime.SpecifyKind(last?.PeriodEndUtc ?? restaurant.CreatedAt, DateTimeKind.Utc);
        var to = DateTime.UtcNow;
        // A period that is empty or reversed is refused. The exception reaches Action, which shows
        // it as an error.
        if (from >= to)
            throw new InvalidOperationException("There is no new period to close.");

        var window = new CashClosingWindow(_closings, _cashBook, restaurant.Id, register, from, to, last) { Owner = Owner };
        // The report is shown only when the dialog is confirmed and produced a result.
        if (window.ShowDialog() == true && window.Result is { } report)
        {
            Show(T($"Closing #{report.ClosingNumber} saved.", $"Abschluss #{report.ClosingNumber} gespeichert.", $"تم حفظ الإغلاق \u200E#{report.ClosingNumber}."));
            new CashReportWindow(report) { Owner = Owner }.ShowDialog();
        }
    }

    /// <summary>The report of one calendar day, not a closing; its product part is an option of the report window.</summary>
    private async Task DailyReportAsync()
    {
        var restaurant = await RestaurantAsync();
        // A null day means the picker was cancelled.
        if (ReportUi.PickDay(Owner!, T("Daily report", "Tagesbericht", "التقرير اليومي")) is not { } day)
            return;
        // The bounds run from local midnight of the day to local midnight of the next day, in UTC.
        // For example, in a UTC+1 zone that is 23:00 UTC of the previous day to 23:00 UTC of the
        // chosen day.
        var report = await _closings.PreviewReportAsync(restaurant.Id, LocalDayStartUtc(day), LocalDayStartUtc(day.AddDays(1)));
        new CashReportWindow(report) { Owner = Owner }.ShowDialog();
    }

    private async Task OldReportsAsync()
    {
        var restaurant = await RestaurantAsync();
        // Newest first, so the picker lists the most recent closing at the top.
        var closings = (await ClosingsAsync(restaurant.Id)).OrderByDescending(c => c.PeriodEndUtc).ToList();
        if (closings.Count == 0)
        {
            Show(T("There is no closing yet.", "Es gibt noch keinen Abschluss.", "لا يوجد إغلاق بعد."));
            return;
        }
        if (ReportUi.PickClosing(Owner!, closings) is not { } closing)
            return;
        new CashReportWindow(await _closings.GetReportAsync(closing.Id)) { Owner = Owner }.ShowDialog();
    }

    /// <summary>The DSFinV-K tables of the chosen days, in a new folder inside the folder picked.</summary>
    private async Task ExportAsync()
    {
        var restaurant = await RestaurantAsync();
        if (ReportUi.PickDay(Owner!, T("DSFinV-K export: first day", "DSFinV-K-Export: erster Tag", "تصدير DSFinV-K: اليوم الأول")) is not { } first)
            return;
        if (ReportUi.PickDay(Owner!, T("DSFinV-K export: last day", "DSFinV-K-Export: letzter Tag", "تصدير DSFinV-K: اليوم الأخير")) is not { } last)
            return;
        // Days picked in reverse order are swapped, so the range is always forward.
        if (last < first)
            (first, last) = (last, first);

        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = T("Save the export in", "Export speichern in", "حفظ التصدير في") };
        if (dialog.ShowDialog(Owner) != true)
            return;
        // The new folder is named after the first and last day as yyyyMMdd, with invariant culture
        // so the name does not depend on the UI language.
        var folder = Path.Combine(dialog.FolderName, string.Create(CultureInfo.InvariantCulture, $"DSFinV-K_{first:yyyyMMdd}_{last:yyyyMMdd}"));

        // The end bound is the start of the day after the last day, so the whole last day is
        // exported.
        var result = await _dsfinvk.ExportAsync(restaurant.Id, LocalDayStartUtc(first), LocalDayStartUtc(last.AddDays(1)), folder);
        Show(T($"Exported {result.ExportedOrders} orders, {result.ExportedPayments} payments and {result.ExportedCashClosings} closings: {result.ZipFilePath}",
               $"{result.ExportedOrders} Aufträge, {result.ExportedPayments} Zahlungen und {result.ExportedCashClosings} Abschlüsse exportiert: {result.ZipFilePath}",
               $"تم تصدير {result.ExportedOrders} طلبات و{result.ExportedPayments} دفعات و{result.ExportedCashClosings} إغلاقات: {result.ZipFilePath}"));
    }

    /// <summary>
    /// Strips the time, treats the date as local midnight and converts it with the local zone's
    /// rules, daylight saving included.
    /// </summary>
    private static DateTime LocalDayStartUtc(DateTime day) =>
        DateTime.SpecifyKind(day.Date, DateTimeKind.Local).ToUniversalTime();
}
