/*
 * Shared dialog helpers and a cash report window for the point-of-sale reports. ReportUi supplies
 * localized text, styling and number rendering, plus modal pickers for a day, an optional cash
 * count and a closing. CashReportWindow takes a finished CashReportSnapshot and rebuilds its
 * FlowDocument through CashReportDocument.Create whenever the product-detail option changes. The
 * same build step runs again for printing and for PDF export, so the screen, the paper and the
 * file reflect the same checkbox state at the moment of each action. Every visible string goes
 * through ReportUi.T, so the language is chosen when each element is built.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;
using Microsoft.Win32;

namespace RestaurantPOS.POS.Views;

internal static class ReportUi
{
    /// <summary>
    /// Loads the shared ReportActionButton style from a freshly created ResourceDictionary on each
    /// call, then sets the icon glyph and parses the color string (such as "#16A34A") into a brush.
    /// The 44-unit minimum height applies whatever the style sets.
    /// </summary>
    public static void StyleButton(Button button,string glyph,string color)
    {
        button.Style=(Style)new ResourceDictionary{Source=new Uri("/Meldevik.18.21;component/Views/ReportButtonStyles.xaml",UriKind.Relative)}["ReportActionButton"];
        MenuButtonIcon.SetGlyph(button,glyph);
        button.Background=(Brush)new BrushConverter().ConvertFromString(color)!;
        button.MinHeight=44;
    }
    /// <summary>
    /// Mirrors layout for right-to-left languages and tags the element with the current language.
    /// The overrides that follow keep numbers in European digits, so amounts and dates do not
    /// switch digit shapes when the UI is in Arabic.
    /// </summary>
    public static void Localize(FrameworkElement element)
    {
        element.FlowDirection=LocalizationManager.CurrentFlowDirection;
        element.Language=XmlLanguage.GetLanguage(T("en-US","de-DE","ar-EG"));
        System.Windows.Media.NumberSubstitution.SetCultureSource(element,NumberCultureSource.Override);
        System.Windows.Media.NumberSubstitution.SetCultureOverride(element,CultureInfo.GetCultureInfo("en-US"));
        System.Windows.Media.NumberSubstitution.SetSubstitution(element,NumberSubstitutionMethod.European);
    }
    /// <summary>
    /// The invariant culture fixes the Gregorian calendar and Latin digits whatever the UI language
    /// is. The default pattern gives day.month.year hour:minute in 24-hour form.
    /// </summary>
    public static string Gregorian(DateTime value,string format="dd.MM.yyyy HH:mm")=>value.ToString(format,CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes the full exception to the trace log, then turns it into user text. Only exact matches
    /// on these four message strings get a specific translation, so any change in a message's
    /// wording falls through to the generic text.
    /// </summary>
    public static string Error(Exception ex)
    {
        Trace.TraceError(ex.ToString());
        return ex.Message switch
        {
            "There is no new period to close."=>T("There is no new period to close.","Es gibt keinen neuen Zeitraum zum Abschließen.","لا توجد فترة جديدة لإغلاقها."),
            "The cash closing period overlaps an existing closing."=>T("This period overlaps an existing closing. Open Old reports.","Dieser Zeitraum überschneidet sich mit einem vorhandenen Abschluss. Öffnen Sie frühere Berichte.","تتداخل هذه الفترة مع إغلاق مسجل. افتح التقارير السابقة."),
            "Active cash register identity was not found."=>T("Configure an active cash register in Settings first.","Richten Sie zuerst eine aktive Kasse in den Einstellungen ein.","أعد إعداد كاشير نشط من الإعدادات أولاً."),
            "Cash closing was not found."=>T("The closing was not found.","Der Kassenabschluss wurde nicht gefunden.","لم يتم العثور على الإغلاق."),
            _=>T("The operation could not be completed. Check the selected period, printer or save location and try again.","Der Vorgang konnte nicht abgeschlossen werden. Prüfen Sie Zeitraum, Drucker oder Speicherort und versuchen Sie es erneut.","تعذر إتمام العملية. تحقق من الفترة المحددة أو الطابعة أو مكان الحفظ ثم حاول مجدداً.")
        };
    }
    /// <summary>
    /// Picks one of three literals from the current language code. Any code other than "de" or "ar"
    /// gets English.
    /// </summary>
    public static string T(string en,string de,string ar)=>LocalizationManager.CurrentLanguage switch
    {
        "de"=>de,
        "ar"=>ar,
        _=>en
    };
    /// <summary>
    /// Returns the chosen day with its time stripped, or null if the dialog is cancelled or closed.
    /// </summary>
    public static DateTime? PickDay(Window owner,string title)
    {
        // DisplayDateEnd stops the calendar from showing days after today. The Language set here
        // is then replaced by the Localize call below.
        var calendar=new System.Windows.Controls.Calendar{SelectedDate=DateTime.Today,DisplayDateEnd=DateTime.Today,Language=XmlLanguage.GetLanguage("en-US"),Margin=new Thickness(12)};
        System.Windows.Media.NumberSubstitution.SetCultureSource(calendar,NumberCultureSource.Override);
        System.Windows.Media.NumberSubstitution.SetCultureOverride(calendar,CultureInfo.GetCultureInfo("en-US"));
        System.Windows.Media.NumberSubstitution.SetSubstitution(calendar,NumberSubstitutionMethod.European);
        Localize(calendar);
        var panel=new StackPanel{Margin=new Thickness(20)};
        panel.Children.Add(new TextBlock{Text=title,FontSize=24,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,12)});
        panel.Children.Add(new Viewbox{Child=calendar,Height=420,Stretch=Stretch.Uniform});
        var ok=new Button{Content=T("OK","OK","موافق"),Padding=new Thickness(12),Margin=new Thickness(12),IsDefault=true};
        panel.Children.Add(ok);
        StyleButton(ok,"\uE73E","#16A34A");
        var cancel=new Button{Content=T("Cancel","Abbrechen","إلغاء"),Padding=new Thickness(12),Margin=new Thickness(12,0,12,0),IsCancel=true};
        StyleButton(cancel,"\uE711","#475569");
        panel.Children.Add(cancel);
        var window=new Window{Title=title,Owner=owner,WindowStartupLocation=WindowStartupLocation.CenterOwner,Width=620,Height=650,MinWidth=480,MinHeight=480,MaxHeight=SystemParameters.WorkArea.Height,Background=Brushes.WhiteSmoke,Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};
        Localize(window);
        // OK closes the dialog only while a date is selected. Cancel closes it with a false result
        // because IsCancel is set.
        ok.Click+=(_,_)=>{if(calendar.SelectedDate!=null)window.DialogResult=true;};
        return window.ShowDialog()==true ? calendar.SelectedDate?.Date : null;
    }
    /// <summary>
    /// Ok is false when the window is closed without Continue. Ok is true with a null Count when
    /// the checkbox is unticked, and true with all four amounts when every field parses.
    /// </summary>
    public static (bool Ok,CashCountInput? Count) CashCount(Window owner)
    {
        var panel=new StackPanel{Margin=new Thickness(20)};
        var enabled=new CheckBox{Content=T("Record cash count (optional)","Kassensturz erfassen (optional)","تسجيل الجرد النقدي (اختياري)"),Margin=new Thickness(0,0,0,12)};
        panel.Children.Add(enabled);
        var fields=new StackPanel{IsEnabled=false};
        panel.Children.Add(fields);
        // The order of these labels fixes the order of the CashCountInput arguments built below:
        // opening, deposits, withdrawals, counted.
        var labels=new[]
        {
            T("Opening cash / float","Anfangsbestand / Wechselgeld","رصيد البداية / الفكة"),
            T("Cash deposits","Bareinlagen","الإيداعات النقدية"),
            T("Cash withdrawals (including tips taken out)","Barentnahmen (einschließlich entnommener Trinkgelder)","السحوبات النقدية بما فيها البخشيش المسحوب"),
            T("Counted cash balance","Gezählter Kassenbestand","الرصيد النقدي المعدود")
        };
        var inputs=new List<TextBox>();
        foreach(var label in labels)
        {
            fields.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,8,0,4)});
            var textBox=new TextBox{MinWidth=380,Padding=new Thickness(8),FlowDirection=FlowDirection.LeftToRight};
            fields.Children.Add(textBox);inputs.Add(textBox);
        }
        // The fields are disabled until the checkbox is ticked. Their text is read only when it is
        // ticked, so anything typed stays unused when the box is cleared again.
        enabled.Checked+=(_,_)=>fields.IsEnabled=true;enabled.Unchecked+=(_,_)=>fields.IsEnabled=false;
        var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Firebrick};panel.Children.Add(error);
        var ok=new Button{Content=T("Continue","Weiter","متابعة"),Padding=new Thickness(12),Margin=new Thickness(0,15,0,0)};panel.Children.Add(ok);
        var window=new Window{Owner=owner,Title=T("Cash reconciliation","Kassensturz","الجرد النقدي"),Content=panel,SizeToContent=SizeToContent.WidthAndHeight,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize};
        Localize(window);
        StyleButton(ok,"\uE73E","#16A34A");
        CashCountInput? count=null;
        // Parsing stops at the first bad field and shows the error, leaving the dialog open and
        // count unset.
        ok.Click+=(_,_)=>
        {
            if(enabled.IsChecked==true)
            {
                var values=new List<decimal>();
                foreach(var textBox in inputs)
                {
                    // A comma becomes a dot, so "12,5" parses as 12.5. AllowDecimalPoint allows no
                    // sign or group separator, so "1,234.50" turns into "1.234.50" and is
                    // rejected. The rounding test rejects more than two decimals, such as 12.345.
                    if(!decimal.TryParse(textBox.Text.Trim().Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var value)||value<0||decimal.Round(value,2)!=value){error.Text=T("Enter all four amounts with at most 2 decimal places.","Alle vier Beträge mit höchstens 2 Nachkommastellen eingeben.","أدخل المبالغ الأربعة، بمنزلتين عشريتين كحد أقصى.");return;}
                    values.Add(value);
                }
                count=new CashCountInput(values[0],values[1],values[2],values[3],"");
            }
            window.DialogResult=true;
        };
        return (window.ShowDialog()==true,count);
    }
    /// <summary>
    /// When there is exactly one closing it is returned at once, with no dialog.
    /// </summary>
    public static CashClosing? PickClosing(Window owner,List<CashClosing> closings)
    {
        if(closings.Count==1)return closings[0];
        // Rows are built in the same order as closings, so the selected index maps straight back
        // to a closing. The stored start and end times are marked as UTC before they are converted
        // to local time for display.
        var list=new ListBox{Margin=new Thickness(16),MinWidth=430,ItemsSource=closings.Select(c=>$"#{c.ClosingNumber}   {Gregorian(DateTime.SpecifyKind(c.PeriodStartUtc,DateTimeKind.Utc).ToLocalTime(),"dd.MM.yyyy HH:mm")} – {Gregorian(DateTime.SpecifyKind(c.PeriodEndUtc,DateTimeKind.Utc).ToLocalTime(),"dd.MM.yyyy HH:mm")}").ToList(),SelectedIndex=0};
        var panel=new StackPanel();panel.Children.Add(list);
        var ok=new Button{Content="OK",Padding=new Thickness(10),Margin=new Thickness(16)};panel.Children.Add(ok);
        var window=new Window{Owner=owner,Title=T("Select closing","Abschluss auswählen","اختر الإغلاق"),Content=panel,SizeToContent=SizeToContent.WidthAndHeight,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        Localize(window);
        StyleButton(ok,"\uE73E","#16A34A");list.FontSize=17;
        ok.Click+=(_,_)=>window.DialogResult=true;
        // The index check gives null when no row is selected, as with an empty list.
        return window.ShowDialog()==true && list.SelectedIndex>=0 ? closings[list.SelectedIndex] : null;
    }
}

/// <summary>
/// Shows one report snapshot with a toolbar for the product-detail option, printing and saving as a
/// PDF, and a status line at the bottom.
/// </summary>
internal sealed class CashReportWindow : Window
{
    private readonly CashReportSnapshot _report;
    private readonly FlowDocumentScrollViewer _viewer=new(){IsToolBarVisible=false};
    private readonly CheckBox _products=new(){Margin=new Thickness(10),VerticalAlignment=VerticalAlignment.Center};
    private readonly TextBlock _status=new(){Margin=new Thickness(12),TextWrapping=TextWrapping.Wrap};
    public CashReportWindow(CashReportSnapshot report)
    {
        _report=report;Title=ReportUi.T("Cash report","Kassenbericht","تقرير الكاشير");Width=980;Height=820;MinWidth=740;MinHeight=560;WindowStartupLocation=WindowStartupLocation.CenterOwner;ReportUi.Localize(this);
        var root=new DockPanel();Content=root;
        var toolbar=new WrapPanel{Margin=new Thickness(10)};DockPanel.SetDock(toolbar,Dock.Top);root.Children.Add(toolbar);
        _products.Content=ReportUi.T("Detailed product report (optional)","Artikelauswertung (optional)","تقرير المنتجات التفصيلي (اختياري)");
        toolbar.Children.Add(_products);
        var print=new Button{Content=ReportUi.T("Print, then save PDF","Drucken, danach PDF speichern","طباعة ثم حفظ PDF"),Padding=new Thickness(12),Margin=new Thickness(4)};
        var save=new Button{Content=ReportUi.T("Save PDF only","Nur PDF speichern","حفظ PDF فقط"),Padding=new Thickness(12),Margin=new Thickness(4)};
        ReportUi.StyleButton(print,"\uE749","#2563EB");ReportUi.StyleButton(save,"\uE74E","#16A34A");toolbar.Children.Add(print);toolbar.Children.Add(save);
        // The viewer is added last, so it fills the space the toolbar and status line leave.
        DockPanel.SetDock(_status,Dock.Bottom);root.Children.Add(_status);root.Children.Add(_viewer);
        // Both toggle directions rebuild the preview. The direct call fills the viewer once at
        // construction.
        _products.Checked+=(_,_)=>Refresh();_products.Unchecked+=(_,_)=>Refresh();Refresh();
        print.Click+=(_,_)=>
        {
            try
            {
                // Cancelling the printer dialog ends the handler before any document is built or
                // saved.
                var dialog=new PrintDialog();if(dialog.ShowDialog()!=true)return;
                var document=CashReportDocument.Create(_report,_products.IsChecked==true);
                // The document is sized to the chosen printer's printable area. The column width
                // is that width minus 88, never below 100, so a printable width of 816 gives one
                // 728-wide column.
                document.PageWidth=dialog.PrintableAreaWidth;document.PageHeight=dialog.PrintableAreaHeight;
                document.ColumnWidth=Math.Max(100,document.PageWidth-88);
                dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator,Title);
                // After a successful print the save dialog opens at once. An exception from
                // printing or saving is shown through ReportUi.Error.
                _status.Text=ReportUi.T("Sent to printer. Choose where to save the PDF.","An Drucker gesendet. Wählen Sie den PDF-Speicherort.","تم إرسال التقرير للطابعة. اختر مكان حفظ PDF.");SavePdf();
            }
            catch(Exception ex){MessageBox.Show(this, ReportUi.Error(ex), Title, MessageBoxButton.OK, MessageBoxImage.Error);}
        };
        save.Click+=(_,_)=>{try{SavePdf();}catch(Exception ex){MessageBox.Show(this, ReportUi.Error(ex), Title);}};
    }
    /// <summary>
    /// Rebuilds the preview from the snapshot, with or without product detail, depending on the
    /// checkbox.
    /// </summary>
    private void Refresh()=>_viewer.Document=CashReportDocument.Create(_report,_products.IsChecked==true);
    private void SavePdf()
    {
        // The file name prefix follows the checkbox. The date is the report's end time in local
        // yyyyMMdd form, and the suffix is the closing number, or "preview" when the snapshot has
        // none.
        var dialog=new SaveFileDialog{Title=ReportUi.T("Save report as PDF","Bericht als PDF speichern","حفظ التقرير بصيغة PDF"),Filter="PDF (*.pdf)|*.pdf",DefaultExt=".pdf",AddExtension=true,FileName=$"{(_products.IsChecked==true?"Articles":"Kassenabschluss")}_{ReportUi.Gregorian(_report.ToUtc.ToLocalTime(),"yyyyMMdd")}_{_report.ClosingNumber?.ToString()??"preview"}.pdf"};
        if(dialog.ShowDialog(this)!=true)return;
        // A new document is built for the PDF rather than reusing the one in the viewer.
        // Cancelling the save dialog leaves the status text unchanged.
        ReportPdfWriter.Save(CashReportDocument.Create(_report,_products.IsChecked==true),dialog.FileName);
        _status.Text=ReportUi.T("Saved: ","Gespeichert: ","تم الحفظ: ")+dialog.FileName;
    }
}
