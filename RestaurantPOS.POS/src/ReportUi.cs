/*
 * Builds the report screens' dialogs in code and shows them modally: a day picker, an optional
 * cash count form, a closing picker, and a preview window that can print a cash report and save it
 * as PDF. Every dialog goes through Localize for flow direction and language, and through T for
 * its text in English, German or Arabic. Error turns exceptions into messages the user can act on.
 * CashReportWindow keeps one report snapshot and builds a fresh document from it for the preview,
 * for printing and for the PDF, so each output has its own page settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Markup;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// <summary>Shared dialogs and helpers for report screens.</summary>
internal static class ReportUi
{
    /// <summary>
    /// Loads the style dictionary anew on each call and applies its ReportActionButton style, then
    /// sets the icon glyph and background. A missing key makes the cast throw, and so does a colour
    /// string the BrushConverter cannot parse.
    /// </summary>
    public static void StyleButton(Button button, string glyph, string color)
    {
        var themeStyles = new ResourceDictionary
        {
            Source = new Uri("/Meldevik.18.21;component/Views/ReportButtonStyles.xaml", UriKind.Relative)
        };
        button.Style = (Style)themeStyles["ReportActionButton"];
        MenuButtonIcon.SetGlyph(button, glyph);
        button.Background = (Brush)new BrushConverter().ConvertFromString(color)!;
        button.MinHeight = 44;
    }

    public static void Localize(FrameworkElement element)
    {
        // Flow direction comes from the current language, so Arabic lays the element out right to
        // left.
        element.FlowDirection = RestaurantPOS.POS.Localization.LocalizationManager.CurrentFlowDirection;
        element.Language = XmlLanguage.GetLanguage(T("en-US", "de-DE", "ar-EG"));
        System.Windows.Media.NumberSubstitution.SetCultureSource(element, System.Windows.Media.NumberCultureSource.Override);
        // Digit shaping is forced to the en-US culture with European substitution, so numbers keep
        // Western digits even while the language is Arabic.
        System.Windows.Media.NumberSubstitution.SetCultureOverride(element, CultureInfo.GetCultureInfo("en-US"));
        System.Windows.Media.NumberSubstitution.SetSubstitution(element, System.Windows.Media.NumberSubstitutionMethod.European);
    }

    /// <summary>
    /// Formats with the invariant culture, so the Gregorian calendar and fixed separators are used
    /// whatever the thread culture is; the default gives day.month.year followed by 24-hour
    /// hours:minutes.
    /// </summary>
    public static string Gregorian(DateTime value, string format = "dd.MM.yyyy HH:mm") =>
        value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes the full exception to trace output, then maps it to a localized message by exact
    /// match on the English text of Message. Any other message, or one with different wording,
    /// falls back to the generic hint to check the period, printer or save location.
    /// </summary>
    public static string Error(Exception ex)
    {
        Trace.TraceError(ex.ToString());
        return ex.Message switch
        {
            "There is no new period to close." => T(
                "There is no new period to close.",
                "Es gibt keinen neuen Zeitraum zum Abschließen.",
                "لا توجد فترة جديدة لإغلاقها."),
            "The cash closing period overlaps an existing closing." => T(
                "This period overlaps an existing closing. Open Old reports.",
                "Dieser Zeitraum überschneidet sich mit einem vorhandenen Abschluss. Öffnen Sie frühere Berichte.",
                "تتداخل هذه الفترة مع إغلاق مسجل. افتح التقارير السابقة."),
            "Active cash register identity was not found." => T(
                "Configure an active cash register in Settings first.",
                "Richten Sie zuerst eine aktive Kasse in den Einstellungen ein.",
                "أعد إعداد كاشير نشط من الإعدادات أولاً."),
            "Cash closing was not found." => T(
                "The closing was not found.",
                "Der Kassenabschluss wurde nicht gefunden.",
                "لم يتم العثور على الإغلاق."),
            _ => T(
                "The operation could not be completed. Check the selected period, printer or save location and try again.",
                "Der Vorgang konnte nicht abgeschlossen werden. Prüfen Sie Zeitraum, Drucker oder Speicherort und versuchen Sie es erneut.",
                "تعذر إتمام العملية. تحقق من الفترة المحددة أو الطابعة أو مكان الحفظ ثم حاول مجدداً.")
        };
    }

    /// <summary>
    /// Any language code other than "de" or "ar" falls through to English, including an unset one.
    /// </summary>
    public static string T(string en, string de, string ar) => RestaurantPOS.POS.Localization.LocalizationManager.CurrentLanguage switch
    {
        "de" => de,
        "ar" => ar,
        _ => en
    };

    /// <summary>Shows a full calendar day picker with explicit confirmation.</summary>
    public static DateTime? PickDay(Window owner, string title)
    {
        // Setting DisplayDateEnd to today means the picker cannot browse past today, so no future
        // day can be picked.
        var calendar = new System.Windows.Controls.Calendar
        {
            SelectedDate = DateTime.Today,
            DisplayDateEnd = DateTime.Today,
            Language = XmlLanguage.GetLanguage("en-US"),
            Margin = new Thickness(12)
        };
        System.Windows.Media.NumberSubstitution.SetCultureSource(calendar, System.Windows.Media.NumberCultureSource.Override);
        System.Windows.Media.NumberSubstitution.SetCultureOverride(calendar, CultureInfo.GetCultureInfo("en-US"));
        System.Windows.Media.NumberSubstitution.SetSubstitution(calendar, System.Windows.Media.NumberSubstitutionMethod.European);
        Localize(calendar);
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new Viewbox { Child = calendar, Height = 420, Stretch = Stretch.Uniform });
        var ok = new Button { Content = T("OK", "OK", "موافق"), Margin = new Thickness(12), Padding = new Thickness(12), IsDefault = true };
        panel.Children.Add(ok);
        StyleButton(ok, "\uE73E", "#2F7A4A");
        var cancel = new Button { Content = T("Cancel", "Abbrechen", "إلغاء"), Margin = new Thickness(12, 0, 12, 0), Padding = new Thickness(12), IsCancel = true };
        StyleButton(cancel, "\uE711", "#4D453D");
        panel.Children.Add(cancel);
        // Allow compact operator windows to scroll the picker instead of clipping.
        var window = new Window
        {
            Title = title,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 620,
            Height = 650,
            MinWidth = 480,
            MinHeight = 480,
            MaxHeight = SystemParameters.WorkArea.Height,
            Background = Brushes.WhiteSmoke,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        // Setting the language and direction on the window reaches child elements that do not set
        // their own values, because these properties inherit down the element tree.
        Localize(window);
        // The dialog closes only once a date is selected, so pressing OK with no selection leaves
        // it open. IsDefault sends Enter to this handler, and IsCancel lets Escape close the
        // window with a false result.
        ok.Click += (_, _) =>
        {
            if (calendar.SelectedDate is not null)
            {
                window.DialogResult = true;
            }
        };
        // A cancelled or closed dialog gives null. Otherwise the time part is removed, so the
        // caller always gets midnight of the chosen day.
        return window.ShowDialog() != true ? null : calendar.SelectedDate?.Date;
    }

    /// <summary>
    /// Returns Ok false only when the window is closed without Continue. Ok true with a null Count
    /// means the user went on without recording a count. Count is set only when the checkbox is
    /// ticked and all four amounts pass validation.
    /// </summary>
    public static (bool Ok, CashCountInput? Count) CashCount(Window owner, CashBookTotals? book = null)
    {
        // Optional monetary cash count.
        var panel = new StackPanel { Margin = new Thickness(20) };
        var enabled = new CheckBox { Content = T("Record cash count (optional)", "Kassensturz erfassen (optional)", "تسجيل الجرد النقدي (اختياري)"), Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(enabled);
        // The entry fields stay disabled until the checkbox is ticked, and the Checked and
        // Unchecked handlers below switch them back and forth.
        var fields = new StackPanel { IsEnabled = false };
        panel.Children.Add(fields);
        string[] labels =
        [
            T("Opening cash / float", "Anfangsbestand / Wechselgeld", "رصيد البداية / الفكة"),
            T("Cash deposits", "Bareinlagen", "الإيداعات النقدية"),
            T("Cash withdrawals (including tips taken out)", "Barentnahmen (einschließlich entnommener Trinkgelder)", "السحوبات النقدية بما فيها البخشيش المسحوب"),
            T("Counted cash balance", "Gezählter Kassenbestand", "الرصيد النقدي المعدود")
        ];
        // The inputs keep the order of the labels: opening, deposits, withdrawals, counted. The
        // validation loop and the CashCountInput constructor depend on this order by index.
        var inputs = new List<TextBox>();
        foreach (var label in labels)
        {
            fields.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 4) });
            var input = new TextBox { MinWidth = 380, Padding = new Thickness(8), FlowDirection = FlowDirection.LeftToRight };
            fields.Children.Add(input);
            inputs.Add(input);
        }
        // When the cash book has entries for the period, deposits and withdrawals are filled in
        // from it and locked. The "0.##" format shows 12.5 as "12.5" and 12.00 as "12".
        if (book is { Entries: > 0 })
        {
            inputs[1].Text = book.In.ToString("0.##", CultureInfo.InvariantCulture);
            inputs[2].Text = book.Out.ToString("0.##", CultureInfo.InvariantCulture);
            inputs[1].IsReadOnly = inputs[2].IsReadOnly = true;
            inputs[1].Background = inputs[2].Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xEA, 0xDF));
            // Index of the deposits box minus one is its label, so the explanation goes above the
            // deposits label instead of between the label and its box.
            fields.Children.Insert(fields.Children.IndexOf(inputs[1]) - 1, new TextBlock
            {
                Text = T($"Deposits and withdrawals are taken from the cash book ({book.Entries} entries in this period).", $"Einlagen und Entnahmen werden aus dem Kassenbuch übernommen ({book.Entries} Buchungen in diesem Zeitraum).", $"الإيداعات والسحوبات مأخوذة من دفتر الصندوق ({book.Entries} قيود في هذه الفترة)."),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x6B, 0x5E)),
                Margin = new Thickness(0, 10, 0, 0)
            });
        }
        enabled.Checked += (_, _) => fields.IsEnabled = true;
        enabled.Unchecked += (_, _) => fields.IsEnabled = false;
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
        panel.Children.Add(error);
        var ok = new Button { Content = T("Continue", "Weiter", "متابعة"), Padding = new Thickness(12), Margin = new Thickness(0, 15, 0, 0) };
        panel.Children.Add(ok);
        var window = new Window { Owner = owner, Title = T("Cash reconciliation", "Kassensturz", "الجرد النقدي"), Content = panel, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        Localize(window);
        StyleButton(ok, "\uE73E", "#2F7A4A");
        CashCountInput? count = null;
        ok.Click += (_, _) =>
        {
            if (enabled.IsChecked == true)
            {
                var parsed = new List<decimal>();
                foreach (var input in inputs)
                {
                    // A comma becomes a dot, so "12,50" reads as 12.50. AllowDecimalPoint rejects
                    // signs, thousands separators and empty text. The rounding check rejects more
                    // than two decimals, so 1.005 fails while 1.50 passes.
                    if (!decimal.TryParse(input.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) || value < 0 || decimal.Round(value, 2) != value)
                    {
                        error.Text = T("Enter all four amounts with at most 2 decimal places.", "Alle vier Beträge mit höchstens 2 Nachkommastellen eingeben.", "أدخل المبالغ الأربعة، بمنزلتين عشريتين كحد أقصى.");
                        // The first bad field stops the loop and keeps the dialog open, leaving
                        // count unset.
                        return;
                    }
                    parsed.Add(value);
                }
                // The locked book values are parsed like the others, so the count holds the cash
                // book totals as they were displayed.
                count = new CashCountInput(parsed[0], parsed[1], parsed[2], parsed[3], "");
            }
            window.DialogResult = true;
        };
        return (window.ShowDialog() == true, count);
    }

    /// <summary>Asks the user to choose a closing; a single closing is returned directly.</summary>
    public static CashClosing? PickClosing(Window owner, List<CashClosing> closings)
    {
        // With exactly one closing no dialog appears and that closing is returned directly.
        if (closings.Count == 1)
        {
            return closings[0];
        }
        // Items are display strings built in the same order as closings, so the selected index
        // maps straight back to the matching closing.
        var list = new ListBox
        {
            Margin = new Thickness(16),
            MinWidth = 430,
            ItemsSource = closings.Select(c =>
                $"#{c.ClosingNumber}   {Gregorian(DateTime.SpecifyKind(c.PeriodStartUtc, DateTimeKind.Utc).ToLocalTime(), "dd.MM.yyyy HH:mm")} – {Gregorian(DateTime.SpecifyKind(c.PeriodEndUtc, DateTimeKind.Utc).ToLocalTime(), "dd.MM.yyyy HH:mm")}").ToList(),
            SelectedIndex = 0
        };
        var panel = new StackPanel();
        panel.Children.Add(list);
        var ok = new Button { Content = "OK", Margin = new Thickness(16), Padding = new Thickness(10) };
        panel.Children.Add(ok);
        var window = new Window
        {
            Owner = owner,
            Title = T("Select closing", "Abschluss auswählen", "اختر الإغلاق"),
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        Localize(window);
        StyleButton(ok, "\uE73E", "#2F7A4A");
        list.FontSize = 17;
        ok.Click += (_, _) => window.DialogResult = true;
        // Closing the window without OK, or having nothing selected, gives null.
        return window.ShowDialog() == true && list.SelectedIndex >= 0 ? closings[list.SelectedIndex] : null;
    }
}

/// <summary>WYSIWYG cash report window with print and PDF save actions.</summary>
internal sealed class CashReportWindow : Window
{
    /// <summary>
    /// The snapshot is fixed for the life of the window, and every document is rebuilt from it.
    /// </summary>
    private readonly CashReportSnapshot _report;
    /// <summary>
    /// The viewer's own toolbar is hidden, so print and save go only through the buttons above.
    /// </summary>
    private readonly FlowDocumentScrollViewer _viewer = new() { IsToolBarVisible = false };
    /// <summary>
    /// The checkbox state decides whether product details appear, and it is read again for the
    /// preview, the print, the PDF and the file name.
    /// </summary>
    private readonly CheckBox _products = new() { Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };

    public CashReportWindow(CashReportSnapshot report)
    {
        _report = report;
        Title = ReportUi.T("Cash report", "Kassenbericht", "تقرير الكاشير");
        Width = 980; Height = 820; MinWidth = 740; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ReportUi.Localize(this);
        var panel = new DockPanel();
        Content = panel;
        var actions = new WrapPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(actions, Dock.Top);
        panel.Children.Add(actions);
        _products.Content = ReportUi.T("Detailed product report (optional)", "Artikelauswertung (optional)", "تقرير المنتجات التفصيلي (اختياري)");
        actions.Children.Add(_products);
        var print = new Button { Content = ReportUi.T("Print, then save PDF", "Drucken, danach PDF speichern", "طباعة ثم حفظ PDF"), Padding = new Thickness(12), Margin = new Thickness(4) };
        var save = new Button { Content = ReportUi.T("Save PDF only", "Nur PDF speichern", "حفظ PDF فقط"), Padding = new Thickness(12), Margin = new Thickness(4) };
        ReportUi.StyleButton(print, "\uE749", "#1F6B5E");
        ReportUi.StyleButton(save, "\uE74E", "#2F7A4A");
        actions.Children.Add(print);
        actions.Children.Add(save);
        // Status is docked to the bottom before the viewer is added, so the viewer, as the last
        // child, fills the remaining space.
        DockPanel.SetDock(_status, Dock.Bottom);
        panel.Children.Add(_status);
        panel.Children.Add(_viewer);
        // Toggling product details rebuilds the preview straight away, so the window shows what
        // will be printed or saved.
        _products.Checked += (_, _) => Refresh();
        _products.Unchecked += (_, _) => Refresh();
        Refresh();
        print.Click += (_, _) =>
        {
            try
            {
                var dialog = new PrintDialog();
                // Cancelling the print dialog ends the action without printing or asking to save a
                // PDF.
                if (dialog.ShowDialog() != true)
                {
                    return;
                }
                // A separate document is created for printing, so the page size set here does not
                // change the on-screen preview.
                var paginated = CashReportDocument.Create(_report, _products.IsChecked == true);
                paginated.PageWidth = dialog.PrintableAreaWidth;
                paginated.PageHeight = dialog.PrintableAreaHeight;
                // Setting the column width close to the page width keeps the flow document in one
                // column. A printable width of 793 gives 705, and very narrow pages are held at
                // 100.
                paginated.ColumnWidth = Math.Max(100, paginated.PageWidth - 88);
                dialog.PrintDocument(((IDocumentPaginatorSource)paginated).DocumentPaginator, Title);
                _status.Text = ReportUi.T("Sent to printer. Choose where to save the PDF.", "An Drucker gesendet. Wählen Sie den PDF-Speicherort.", "تم إرسال التقرير للطابعة. اختر مكان حفظ PDF.");
                // The PDF is offered only after the print job has been handed over; cancelling the
                // save still leaves the print done.
                SavePdf();
            }
            catch (Exception ex) { MessageBox.Show(this, ReportUi.Error(ex), Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        };
        // Errors here show the mapped message with no error icon, unlike the print path.
        save.Click += (_, _) => { try { SavePdf(); } catch (Exception ex) { MessageBox.Show(this, ReportUi.Error(ex), Title); } };
    }

    /// <summary>
    /// Replaces the viewer's document with a newly built one each time it is called.
    /// </summary>
    private void Refresh() => _viewer.Document = CashReportDocument.Create(_report, _products.IsChecked == true);

    private void SavePdf()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = ReportUi.T("Save report as PDF", "Bericht als PDF speichern", "حفظ التقرير بصيغة PDF"),
            Filter = "PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = $"{(_products.IsChecked == true ? "Articles" : "Kassenabschluss")}_{ReportUi.Gregorian(_report.ToUtc.ToLocalTime(), "yyyyMMdd")}_{_report.ClosingNumber?.ToString() ?? "preview"}.pdf"
        };
        // Cancelling the save dialog returns without writing anything and leaves the status text
        // unchanged.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // A fresh document is built from the current checkbox state, so the PDF matches what the
        // preview shows.
        ReportPdfWriter.Save(CashReportDocument.Create(_report, _products.IsChecked == true), dialog.FileName);
        _status.Text = ReportUi.T("Saved: ", "Gespeichert: ", "تم الحفظ: ") + dialog.FileName;
    }
}
