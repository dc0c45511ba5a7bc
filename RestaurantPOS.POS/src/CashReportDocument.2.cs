/*
 * Builds a printable WPF FlowDocument from a CashReportSnapshot, either as a sold-products list or
 * as a cash closing with VAT tables and a cash reconciliation. Every label goes through My, which
 * picks the English, German or Arabic string via ReportUi.T. Amounts, dates and counts are wrapped
 * by Ltr so they keep left-to-right order. The local helpers inside Create append blocks straight
 * to the document, so the order of the Text, Table and Tax calls is the printed order. For
 * right-to-left layouts, P splits each string into Latin and non-Latin runs so mixed text keeps
 * its direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RestaurantPOS.Application;
namespace RestaurantPOS.POS.Views;
internal static class CashReportDocument
{
 public static FlowDocument Create(CashReportSnapshot r,bool products){
  // For the Arabic choice this still picks en-US, so dates and numbers are formatted with Western
  // conventions while the document language below becomes ar-EG.
  var c=CultureInfo.GetCultureInfo(ReportUi.T("en-US","de-DE","en-US"));
  // 793.7 by 1122.5 units of 1/96 inch is A4. With 44 padding on each side, 793.7 − 88 = 705.7
  // remains, so a column width of 705 gives one column.
  var doc=new FlowDocument{PageWidth=793.7,PageHeight=1122.5,PagePadding=new Thickness(44),ColumnWidth=705,FontFamily=new FontFamily("Segoe UI"),FontSize=11,
   Language=System.Windows.Markup.XmlLanguage.GetLanguage(ReportUi.T("en-US","de-DE","ar-EG")),FlowDirection=RestaurantPOS.POS.Localization.LocalizationManager.CurrentFlowDirection};
  // Forcing en-US European substitution keeps digits Latin even when the document is Arabic and
  // right-to-left.
  NumberSubstitution.SetCultureSource(doc,NumberCultureSource.Override);
  NumberSubstitution.SetCultureOverride(doc,System.Globalization.CultureInfo.GetCultureInfo("en-US"));
  NumberSubstitution.SetSubstitution(doc,NumberSubstitutionMethod.European);
  Text(products?My("Sold products","Verkaufte Artikel","المنتجات المباعة"):My("Cash closing","Kassenabschluss","إغلاق الكاشير"),true,23);
  if(r.ClosingNumber is null)
  {
   Text(My("PREVIEW / DAILY REPORT - no recorded cash closing","VORSCHAU / TAGESAUSWERTUNG – kein gebuchter Kassenabschluss","معاينة / تقرير يومي - لا يوجد إغلاق مسجل"),true,11);
  }
  if(r.Reconstructed){
   Text(My("RECONSTRUCTED - no saved report exists for this older closing.","REKONSTRUIERT – für diesen älteren Abschluss liegt kein gespeicherter Bericht vor.","تقرير معاد تكوينه - لا توجد نسخة محفوظة لهذا الإغلاق القديم."),true,11);
  }
  Text(My("Cash closing cycle: ","Kassenabschluss-Zyklus: ","دورة إغلاق الكاشير: ")+Ltr($"{r.FromUtc.ToLocalTime().ToString("dd-MM-yyyy",c)} / {r.ToUtc.ToLocalTime().ToString("dd-MM-yyyy",c)}"),true,14);
  Text(My("Closing period: ","Abschlusszeitraum: ","فترة الإغلاق: ")+Dt(r.FromUtc)+" – "+Dt(r.ToUtc),false);
  Text(My("Closing number: ","Laufende Nr.: ","رقم الإغلاق: ")+(r.ClosingNumber?.ToString(c)??"—")+My("    Register: ","    Kasse: ","    الكاشير: ")+r.RegisterSerial,false);
  Text(My("Restaurant: ","Filiale: ","المطعم: ")+r.RestaurantName,true);Text(r.Address,false);
  Text(My("Tax number: ","Steuer-Nr.: ","الرقم الضريبي: ")+(string.IsNullOrWhiteSpace(r.TaxNumber)?My("Not recorded","Nicht hinterlegt","غير مسجل"):r.TaxNumber)+My("    VAT ID: ","    USt-IdNr.: ","    رقم ضريبة القيمة المضافة: ")+r.VatId,false);
  if(products){
   Text(My("Optional product report; does not replace the cash closing.","Optionale Artikelauswertung; kein Ersatz für den Kassenabschluss.","تقرير منتجات اختياري؛ لا يحل محل تقرير إغلاق الكاشير."),false);
   var t=Table(new[]{My("Product / size","Artikel / Größe","المنتج / الحجم"),My("Quantity*","Menge*","الكمية*"),My("Gross sales","Bruttoumsatz","المبيعات شاملة الضريبة")});
   // Quantities can be fractional because of proportional allocation. "0.###" prints 1.5 as "1.5"
   // and 2 as "2".
   foreach(var p in r.Products)Row(t,false,new[]{p.Name+(string.IsNullOrWhiteSpace(p.Variant)?"":" / "+p.Variant),p.Quantity.ToString("0.###",c),Money(p.Gross)});
   Row(t,true,new[]{My("Total","Summe","الإجمالي"),"",Money(r.Products.Sum(p=>p.Gross))});
   Text(My("* Allocated proportionally for split payments across periods. Delivery fees are not sold products.","* Bei Teilzahlungen über mehrere Zeiträume anteilig. Liefergebühren sind keine verkauften Artikel.","* توزع الكميات نسبياً عند تقسيم الدفع بين فترات. رسوم التوصيل لا تدخل ضمن المنتجات المباعة."),false);
  }else{
   Tax(My("Card / non-cash payments","EC-Karte / Unbare Zahlungen","البطاقة / المدفوعات غير النقدية"),r.TaxRows.Where(x=>x.Method=="Card"));
   Tax(My("Cash payments","Barzahlung","المدفوعات النقدية"),r.TaxRows.Where(x=>x.Method=="Cash"));
   Tax(My("Total sales for the period","Tagesumsatz (gesamt)","إجمالي مبيعات الفترة"),r.TaxRows);
   // Tips are excluded because only Cash and Card are summed here; tips are printed separately
   // below.
   Text(My("Payments received (excluding tips): ","Zahlungseingänge (ohne Trinkgeld): ","المدفوعات المستلمة دون البخشيش: ")+Money(r.Cash+r.Card),true);
   // The unallocated line is printed only for a non-zero amount, including a negative one.
   if(r.UnallocatedGross!=0)Text(My("No tax allocation (e.g. delivery fees / missing historical tax data): ","Nicht steuerlich zugeordnet (z. B. Liefergebühren / fehlende historische Steuerdaten): ","مبالغ غير موزعة ضريبياً (مثل رسوم التوصيل أو بيانات ضريبية قديمة مفقودة): ")+Money(r.UnallocatedGross)+My(". Resolve before accounting use.",". Vor buchhalterischer Verwendung klären.",". يجب مراجعتها قبل الاستخدام المحاسبي."),true);
   Text(My("Tips (separate): ","Trinkgeld (separat): ","البخشيش (منفصل): ")+Money(r.Tips),false);
   Text(My("Cash reconciliation","Kassenübersicht","الجرد النقدي"),true,14);
   Text(My("+ Cash sales: ","+ Umsatz Barzahlung: ","+ المبيعات النقدية: ")+Money(r.Cash),false);Text(My("+ Cash tips: ","+ Bar-Trinkgeld: ","+ البخشيش النقدي: ")+Money(r.CashTips),false);
   // Expected cash is opening float + cash sales + cash tips + deposits − withdrawals. For
   // example, 100 + 250 + 10 + 20 − 30 = 350; a count of 345 then prints a difference of −5.
   if(r.CashCount is {} cc){var expected=cc.OpeningCash+r.Cash+r.CashTips+cc.CashIn-cc.CashOut;
    Text(My("Opening balance / float: ","Anfangsbestand / Wechselgeld: ","رصيد البداية / الفكة: ")+Money(cc.OpeningCash),false);
    Text(My("+ Cash deposits: ","+ Bareinlagen: ","+ الإيداعات النقدية: ")+Money(cc.CashIn),false);
    Text(My("- Cash withdrawals: ","− Barentnahmen: ","- السحوبات النقدية: ")+Money(cc.CashOut),false);
    Text(My("Expected cash balance: ","Kassenbestand (Soll): ","الرصيد النقدي المتوقع: ")+Money(expected),true);
    Text(My("Counted cash balance: ","Gezählter Kassenbestand (Ist): ","الرصيد النقدي المعدود: ")+Money(cc.CountedCash),true);
    Text(My("Difference (counted - expected): ","Differenz (Ist − Soll): ","الفرق (المعدود - المتوقع): ")+Money(cc.CountedCash-expected),true);
    Text(My("Cash count details were entered manually at closing.","Kassensturzangaben wurden beim Abschluss manuell erfasst.","أدخلت بيانات الجرد النقدي يدوياً عند الإغلاق."),false);
   }else Text(My("Counted cash, float, deposits and withdrawals were not recorded. Cash reconciliation is incomplete.","Gezählter Kassenbestand, Wechselgeld, Einlagen und Entnahmen wurden nicht erfasst. Kein vollständiger Kassensturz.","لم يسجل الرصيد المعدود أو الفكة أو الإيداعات أو السحوبات. الجرد النقدي غير مكتمل."),false);
   Text(My("Paid orders: ","Bezahlte Aufträge: ","الطلبات المدفوعة: ")+$"{r.OrderCount}"+My("    Payments: ","    Zahlungen: ","    المدفوعات: ")+$"{r.PaymentCount}",false);
   // TSE signature lines appear only when VAT is enabled; otherwise the cash closing ends with the
   // order and payment counts.
   if(CurrencyInfo.VatEnabled){Text(My("Orders with stored TSE signature data: ","Aufträge mit gespeicherten TSE-Signaturdaten: ","الطلبات ذات بيانات توقيع TSE محفوظة: ")+Ltr($"{r.SignedOrderCount} / {r.OrderCount}"),false);
    Text(My("No closing-specific TSE signature is stored. No TSE QR code is generated.","Für diesen Kassenabschluss ist keine eigene TSE-Signatur gespeichert. Es wird kein TSE-QR-Code erzeugt.","لا يوجد توقيع TSE محفوظ خاص بهذا الإغلاق. لا يتم إنشاء رمز QR خاص بـ TSE."),false);}
  }
  Text(My("Closing performed by: ","Tagesabschluss durchgeführt von: ","أجرى الإغلاق: ")+(string.IsNullOrWhiteSpace(r.Operator)?My("Not recorded","Nicht gespeichert","غير مسجل"):r.Operator),false);
  return doc;
  // Currencies with zero decimals use "#,##0", so 1234 becomes "1,234". Other currencies use "N2",
  // giving "1,234.00". The currency code is appended and the whole string is wrapped by Ltr.
  string Money(decimal value)=>Ltr(value.ToString(CurrencyInfo.Decimals(r.Currency)==0?"#,##0":"N2",c)+" "+r.Currency);
  // SpecifyKind forces the value to be read as UTC whatever its stored Kind, so ToLocalTime always
  // shifts it from UTC.
  string Dt(DateTime value)=>Ltr(DateTime.SpecifyKind(value,DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss",c));
  Paragraph P(string text){var p=new Paragraph{Margin=new Thickness(0)};
   // The embedding marks added by Ltr are stripped first, because direction here is set per Run
   // instead. The capturing group makes Regex.Split keep each Latin segment as its own part
   // between the surrounding text.
   if(doc.FlowDirection==FlowDirection.RightToLeft)
     foreach(var part in Regex.Split(text.Replace("\u202A","").Replace("\u202C",""),
       @"([A-Za-z0-9\u00C0-\u024F][A-Za-z0-9\u00C0-\u024F .,/:;%+_-]*)"))
     {
       // Split yields empty strings where a match touches the start, the end or another match.
       if(part.Length==0)continue;
       // Example: "الكاشير: ABC-12" splits into an Arabic part, set right-to-left, and "ABC-12",
       // which starts with a Latin letter. That part is trimmed, padded with non-breaking spaces
       // and set left-to-right.
       bool latin=char.IsAsciiLetterOrDigit(part[0])||(part[0]>=0x00C0&&part[0]<=0x024F);
       p.Inlines.Add(new Run(latin?"\u00A0"+part.Trim()+"\u00A0":part){FlowDirection=latin?FlowDirection.LeftToRight:FlowDirection.RightToLeft});
     }
   else p.Inlines.Add(new Run(text));
   return p;}
  void Text(string text,bool bold=false,double size=11){var p=P(text);p.FontSize=size;p.FontWeight=bold?FontWeights.Bold:FontWeights.Normal;p.Margin=new Thickness(0,0,0,7);doc.Blocks.Add(p);}
  // One column is created per heading and a single row group holds every row. The bold header row
  // is written at once, so callers append data rows after it through Row.
  Table Table(string[] headings){var t=new Table{CellSpacing=0,Margin=new Thickness(0,4,0,16)};foreach(var _ in headings)t.Columns.Add(new TableColumn());
   t.RowGroups.Add(new TableRowGroup());doc.Blocks.Add(t);Row(t,true,headings);return t;}
  void Row(Table t,bool bold,string[] values){var row=new TableRow();foreach(var v in values)
   {var cell=new TableCell(P(v)){Padding=new Thickness(4),FontWeight=bold?FontWeights.Bold:FontWeights.Normal,BorderBrush=Brushes.LightGray,BorderThickness=new Thickness(0,0,0,.5)};row.Cells.Add(cell);}
   t.RowGroups[0].Rows.Add(row);}
  // Each call adds a 14-point heading followed by its own four-column table.
  void Tax(string title,IEnumerable<CashReportTaxRow> rows){Text(title,true,14);var t=Table(new[]{My("VAT rate","USt.-Satz","نسبة الضريبة"),My("Net","Netto","الصافي"),My("VAT","USt.","الضريبة"),My("Gross","Brutto","شامل الضريبة")});
   // Rows are grouped by VAT rate, highest rate first. Empty input yields just the header row and
   // a total row of zeros.
   var groups=rows.GroupBy(x=>x.Rate).OrderByDescending(g=>g.Key).ToList();
   foreach(var g in groups)Row(t,false,new[]{g.Key.ToString("0.##",c)+" %",Money(g.Sum(x=>x.Net)),Money(g.Sum(x=>x.Tax)),Money(g.Sum(x=>x.Gross))});
   // Totals are summed from the same groups as the printed rows, so each column total matches the
   // rows above it.
   Row(t,true,new[]{My("Total","Summe","الإجمالي"),Money(groups.Sum(g=>g.Sum(x=>x.Net))),Money(groups.Sum(g=>g.Sum(x=>x.Tax))),Money(groups.Sum(g=>g.Sum(x=>x.Gross)))});}
 }
 /// <summary>
 /// Argument order is English, German, Arabic, matching every call in this class.
 /// </summary>
 internal static string My(string en,string de,string ar)=>ReportUi.T(en,de,ar);
 /// <summary>
 /// U+202A (left-to-right embedding) and U+202C (pop directional formatting) keep numbers and dates
 /// in left-to-right order inside right-to-left text.
 /// </summary>
 internal static string Ltr(string text)=>"\u202A"+text+"\u202C";
}
