/*
 * Builds a printable WPF FlowDocument for a cash closing, a daily preview or a sold-products
 * listing from one CashReportSnapshot. Create adds blocks to the document in the order its helpers
 * run, so the order of calls is the printed order. The page starts with a title band and a facts
 * table, then either the product table or the sales, VAT, payment, cancellation, staff, cash-count
 * and TSE sections, and ends with signature lines and a footer. Create's local helpers share the
 * snapshot, the formatting culture, the RTL flag and the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Cur = RestaurantPOS.Application.CurrencyInfo;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// A4 printable cash closing report (Z report), daily report or sold-products
/// report, built as one FlowDocument. In right-to-left layouts Latin text and
/// numbers are split into their own left-to-right runs.
/// </summary>
internal static class CashReportDocument
{
    /// <summary>
    /// Parses a hex colour and freezes the brush, making it read-only so the static fields below
    /// can be shared by every document built.
    /// </summary>
    private static System.Windows.Media.Brush Brush(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    private static readonly System.Windows.Media.Brush Ink = Brush("#1E1A16");
    private static readonly System.Windows.Media.Brush Muted = Brush("#6E645A");
    private static readonly System.Windows.Media.Brush Accent = Brush("#1F6B5E");
    private static readonly System.Windows.Media.Brush HeadFill = Brush("#EFE8DD");
    private static readonly System.Windows.Media.Brush Line = Brush("#D8CFC2");
    private static readonly System.Windows.Media.Brush Soft = Brush("#F7F3EC");

    public static FlowDocument Create(RestaurantPOS.Application.CashReportSnapshot r, bool products)
    {
        // Number and date formats use en-US for the Arabic UI too, not an Arabic culture, so
        // amounts read as 1,234.50 in both English and Arabic, but as 1.234,50 in German.
        var culture = System.Globalization.CultureInfo.GetCultureInfo(ReportUi.T("en-US", "de-DE", "en-US"));
        // Read once per document; every Para call checks it to decide whether to split text into
        // direction-specific runs.
        var rtl = Localization.LocalizationManager.CurrentFlowDirection == FlowDirection.RightToLeft;
        // Page size is in WPF device-independent units of 1/96 inch, so 793.7 × 1122.5 is A4.
        // ColumnWidth matches the printable width (793.7 − 2×46 ≈ 702), which keeps the content in
        // one column.
        var doc = new FlowDocument
        {
            PageWidth = 793.7, PageHeight = 1122.5,
            PagePadding = new Thickness(46, 40, 46, 40),
            ColumnWidth = 705,
            FontFamily = new FontFamily("Segoe UI"), FontSize = 10.5,
            Foreground = Ink,
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(
                ReportUi.T("en-US", "de-DE", "ar-EG")),
            FlowDirection = Localization.LocalizationManager.CurrentFlowDirection,
        };
        // Digits stay Latin whatever the document language.
        System.Windows.Media.NumberSubstitution.SetCultureSource(doc,
            System.Windows.Media.NumberCultureSource.Override);
        // Culture source Override only takes effect together with an explicit override culture and
        // a substitution method, so all three properties are set on the document and inherited by
        // every block.
        System.Windows.Media.NumberSubstitution.SetCultureOverride(doc,
            System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        System.Windows.Media.NumberSubstitution.SetSubstitution(doc,
            System.Windows.Media.NumberSubstitutionMethod.European);

        // Title band: restaurant / legal details left, report identity right.
        var band = NewTable(new[] { 3.0, 2.0 });
        // NewTable has already appended the band to the document, so it prints first even though
        // its row is filled in below.
        band.Margin = new Thickness(0, 0, 0, 10);
        var left = new TableRow();
        var ltd = new TableCell { Padding = new Thickness(0, 0, 10, 0) };
        ltd.Blocks.Add(Para(r.RestaurantName, 17, bold: true));
        if (!string.IsNullOrWhiteSpace(r.Address))
            ltd.Blocks.Add(Para(r.Address, 10, color: Muted));
        // A missing tax number prints as a dash so the label is never left dangling. The VAT ID is
        // appended only when present.
        var ids = Tr("Tax no.: ", "St.-Nr.: ", "الرقم الضريبي: ") +
            (string.IsNullOrWhiteSpace(r.TaxNumber) ? "—" : r.TaxNumber);
        if (!string.IsNullOrWhiteSpace(r.VatId))
            ids += Tr("   VAT ID: ", "   USt-IdNr.: ", "   رقم ضريبة القيمة المضافة: ") + r.VatId;
        ltd.Blocks.Add(Para(ids, 10, color: Muted));
        left.Cells.Add(ltd);

        var on = new TableCell { Background = Accent, Padding = new Thickness(14, 10, 14, 10) };
        // Products mode takes priority for the title. Otherwise a snapshot without a closing
        // number is a daily report and one with a number is a cash closing.
        on.Blocks.Add(Para(
            products ? Tr("Sold products", "Artikelauswertung", "المنتجات المباعة")
            : r.ClosingNumber is null ? Tr("Daily report", "Tagesbericht", "تقرير يومي")
            : Tr("Cash closing", "Kassenabschluss", "إغلاق الكاشير"),
            16, bold: true, color: System.Windows.Media.Brushes.White, align: TextAlignment.Right));
        // The pattern match both tests for a closing number and unwraps it. The number sits in an
        // LTR-marked span so its digits keep their order in Arabic text.
        on.Blocks.Add(Para(r.ClosingNumber is long rn
            ? Tr("Z report no. ", "Z-Bon Nr. ", "تقرير Z رقم ") + Ltr(rn.ToString(culture))
            : Tr("Preview – not a closing", "Vorschau – kein Abschluss", "معاينة – ليس إغلاقاً"),
            11, bold: true, color: Brush("#D9EFE9"), align: TextAlignment.Right));
        left.Cells.Add(on);
        band.RowGroups[0].Rows.Add(left);

        // Appended right after the band, so this warning prints above the facts table.
        if (r.Reconstructed)
            Note(Tr(
                "Reconstructed – no saved report exists for this older closing.",
                "Rekonstruiert – für diesen älteren Abschluss liegt kein gespeicherter Bericht vor.",
                "تقرير معاد تكوينه – لا توجد نسخة محفوظة لهذا الإغلاق القديم."),
               Brush("#9A3412"), bold: true);

        // Fact writes its rows into this table through the captured variable, so the table has to
        // exist before the first Fact call.
        var facts = NewTable(new[] { 1.25, 2.2, 1.1, 1.6 });
        facts.Margin = new Thickness(0, 0, 0, 4);
        // A preview has no closing time, so the current UTC time stands in and the label changes
        // to "Created on".
        Fact(r.ClosingNumber is null ? Tr("Created on:", "Erstellt am:", "أُنشئ في:") : Tr("Closed on:", "Abschluss am:", "تاريخ ووقت الإغلاق:"),
            FullDateTime(r.ClosedAtUtc ?? DateTime.UtcNow),
            Tr("Register:", "Kasse:", "الكاشير:"),
            string.IsNullOrWhiteSpace(r.RegisterSerial) ? "—" : Ltr(r.RegisterSerial));
        Fact(Tr("Period from:", "Zeitraum von:", "الفترة من:"),
            ShortDateTime(r.FromUtc),
            Tr("Closed by:", "Durchgeführt von:", "أجرى الإغلاق:"),
            string.IsNullOrWhiteSpace(r.Operator) ? "—" : r.Operator);
        Fact(Tr("Period to:", "Zeitraum bis:", "الفترة حتى:"),
            ShortDateTime(r.ToUtc),
            Tr("Orders / payments:", "Aufträge / Zahlungen:", "الطلبات / الدفعات:"),
            Ltr($"{r.OrderCount} / {r.PaymentCount}"));

        if (products)
        {
            Heading(Tr("Sold products", "Verkaufte Artikel", "المنتجات المباعة"));
            Note(
                Tr("Optional product report; it does not replace the cash closing.",
                   "Optionale Artikelauswertung; kein Ersatz für den Kassenabschluss.",
                   "تقرير منتجات اختياري؛ لا يحل محل تقرير إغلاق الكاشير."));
            // Three columns: the name (with its variant after a slash when one exists), the
            // quantity with up to three decimals, and gross sales.
            var pt = NewTable(new[] { 4.0, 1.2, 1.6 });
            Row(pt, 1, new[] { Tr("Product / size", "Artikel / Größe", "المنتج / الحجم"), Tr("Quantity*", "Menge*", "الكمية*"), Tr("Gross sales", "Bruttoumsatz", "المبيعات شاملة الضريبة") });
            foreach (var p in r.Products)
                Row(pt, 0, new[] { p.Name + (string.IsNullOrWhiteSpace(p.Variant) ? "" : " / " + p.Variant),
                                  Ltr(p.Quantity.ToString("0.###", culture)), Money(p.Gross) });
            // Totals are summed from the same list as the rows above. With no products the table
            // has only its header and a zero total row.
            Row(pt, 2, new[] { Tr("Total", "Summe", "الإجمالي"), Ltr(r.Products.Sum(p => p.Quantity).ToString("0.###", culture)), Money(r.Products.Sum(p => p.Gross)) });
            Note(
                Tr("* Allocated proportionally for split payments across periods. Delivery fees are not sold products.",
                   "* Bei Teilzahlungen über mehrere Zeiträume anteilig. Liefergebühren sind keine verkauften Artikel.",
                   "* توزع الكميات نسبياً عند تقسيم الدفع بين فترات. رسوم التوصيل لا تدخل ضمن المنتجات المباعة."));
        }
        else
        {
            // Sales tiles (total, cash, card, tips), then VAT per rate.
            var tiles = NewTable(new[] { 1.0, 1.0, 1.0, 1.0 });
            tiles.Margin = new Thickness(0, 12, 0, 4);
            tiles.CellSpacing = 6;
            var tileRow = new TableRow();
            // The total tile is cash plus card only. Tips are shown separately and are not counted
            // as sales.
            Tile(Tr("Total sales", "Gesamtumsatz", "إجمالي المبيعات"), r.Cash + r.Card, true);
            Tile(Tr("Cash", "Bar", "نقداً"), r.Cash, false);
            Tile(Tr("Card", "Karte", "بطاقة"), r.Card, false);
            Tile(Tr("Tips", "Trinkgeld", "الإكرامية"), r.Tips, false);
            // The row is added only after Tile has filled in all four cells through the captured
            // tileRow.
            tiles.RowGroups[0].Rows.Add(tileRow);

            // The overall table covers every tax row. The two tables below filter by the Method
            // strings "Cash" and "Card", so rows with any other method appear only in the overall
            // table.
            TaxTable(Tr("Total sales by VAT rate", "Umsatz nach Steuersätzen (gesamt)", "إجمالي المبيعات حسب نسبة الضريبة"), r.TaxRows);
            TaxTable(Tr("Cash payments", "Barzahlungen", "المدفوعات النقدية"), r.TaxRows.Where(x => x.Method == "Cash"));
            TaxTable(Tr("Card / non-cash payments", "EC-Karte / unbare Zahlungen", "البطاقة / المدفوعات غير النقدية"), r.TaxRows.Where(x => x.Method == "Card"));
            // Shown for any non-zero amount, negative ones included.
            if (r.UnallocatedGross != 0)
                Note(Tr("No tax allocation (e.g. delivery fees / missing historical tax data): ",
                      "Nicht steuerlich zugeordnet (z. B. Liefergebühren / fehlende historische Steuerdaten): ",
                      "مبالغ غير موزعة ضريبياً (مثل رسوم التوصيل أو بيانات ضريبية قديمة مفقودة): ") + Money(r.UnallocatedGross), Brush("#9A3412"), bold: true);

            Heading(Tr("Payment methods", "Zahlungsarten", "طرق الدفع"));
            var pm = NewTable(new[] { 3.0, 1.6 });
            Row(pm, 1, new[] { Tr("Method", "Zahlungsart", "الطريقة"), Tr("Amount", "Betrag", "المبلغ") });
            Row(pm, 0, new[] { Tr("Cash", "Bar", "نقداً"), Money(r.Cash) });
            Row(pm, 0, new[] { Tr("Card", "EC-Karte", "بطاقة"), Money(r.Card) });
            // Strong subtotal row: cash plus card, matching the total sales tile.
            Row(pm, 2, new[] { Tr("Payments received (excluding tips)", "Zahlungseingänge (ohne Trinkgeld)", "المدفوعات المستلمة (دون الإكرامية)"), Money(r.Cash + r.Card) });
            Row(pm, 0, new[] { Tr("Tips (separate)", "Trinkgeld (separat)", "الإكرامية (منفصلة)"), Money(r.Tips) });
            Row(pm, 0, new[] { Tr("of which cash tips", "davon Bar-Trinkgeld", "منها إكرامية نقدية"), Money(r.CashTips) });

            Heading(Tr("Cancellations", "Stornierungen", "الإلغاءات"));
            // With no cancellations a muted message is shown. Otherwise the count and amount
            // appear in bold warning colour.
            Note(r.VoidedCount == 0
                ? Tr("No payments were cancelled in this period.", "In diesem Zeitraum wurden keine Zahlungen storniert.", "لم تُلغَ أي دفعة في هذه الفترة.")
                : Tr("Cancelled payments: ", "Stornierte Zahlungen: ", "الدفعات الملغاة: ") + Ltr(r.VoidedCount.ToString(culture)) + "  ·  " + Money(r.VoidedAmount)
                  + Tr("  (not included in the sales above)", "  (nicht im Umsatz oben enthalten)", "  (غير محسوبة في المبيعات أعلاه)"),
                r.VoidedCount == 0 ? Muted : Brush("#9A3412"), bold: r.VoidedCount > 0);

            // The whole section, heading included, is left out when the snapshot lists no staff.
            if (r.Staff.Count > 0)
            {
                Heading(Tr("Sales by employee", "Umsatz nach Bediener", "المبيعات حسب الموظف"));
                var staff = NewTable(new[] { 2.4, 1.0, 1.4, 1.4, 1.2, 1.4 });
                Row(staff, 1, new[] { Tr("Employee", "Bediener", "الموظف"), Tr("Payments", "Zahlungen", "الدفعات"), Tr("Cash", "Bar", "نقداً"), Tr("Card", "Karte", "بطاقة"), Tr("Tips", "Trinkgeld", "الإكرامية"), Tr("Total", "Summe", "المجموع") });
                foreach (var s in r.Staff)
                    Row(staff, 0, new[] { s.Name, Ltr(s.Payments.ToString(culture)), Money(s.Cash), Money(s.Card), Money(s.Tips), Money(s.Cash + s.Card) });
            }

            Heading(Tr("Cash count", "Kassensturz", "الجرد النقدي"));
            if (r.CashCount is { } c)
            {
                // Expected drawer content, e.g. opening 100 + cash sales 500 + cash tips 20 +
                // deposits 50 − withdrawals 30 = 640. Card sales and card tips are left out
                // because they never enter the drawer.
                var expected = c.OpeningCash + r.Cash + r.CashTips + c.CashIn - c.CashOut;
                // Counted minus expected: with 635 counted and 640 expected the difference is −5,
                // so the row below turns red. Only an exact 0 gets the green styling.
                var diff = c.CountedCash - expected;
                var cc = NewTable(new[] { 3.0, 1.6 });
                Row(cc, 0, new[] { Tr("Opening cash / float", "Anfangsbestand / Wechselgeld", "رصيد البداية / الفكة"), Money(c.OpeningCash) });
                Row(cc, 0, new[] { Tr("+ Cash sales", "+ Barumsatz", "+ المبيعات النقدية"), Money(r.Cash) });
                Row(cc, 0, new[] { Tr("+ Cash tips", "+ Bar-Trinkgeld", "+ الإكرامية النقدية"), Money(r.CashTips) });
                Row(cc, 0, new[] { Tr("+ Cash deposits", "+ Bareinlagen", "+ الإيداعات النقدية"), Money(c.CashIn) });
                Row(cc, 0, new[] { Tr("− Cash withdrawals", "− Barentnahmen", "− السحوبات النقدية"), Money(c.CashOut) });
                Row(cc, 2, new[] { Tr("Expected cash (target)", "Kassenbestand Soll", "النقد المتوقع"), Money(expected) });
                Row(cc, 2, new[] { Tr("Counted cash (actual)", "Kassenbestand Ist (gezählt)", "النقد المعدود فعلياً"), Money(c.CountedCash) });
                // Built by hand rather than with Row so that both the background and the amount
                // colour can depend on the sign of the difference.
                var dr = new TableRow { Background = diff == 0 ? Brush("#E3F1EA") : Brush("#FBE7E1") };
                dr.Cells.Add(new TableCell(Para(Tr("Difference (actual − target)", "Differenz (Ist − Soll)", "الفرق (المعدود − المتوقع)"), 11, bold: true)) { Padding = new Thickness(7, 5, 7, 5) });
                dr.Cells.Add(new TableCell(Para(Money(diff), 11, bold: true, color: diff == 0 ? Accent : Brush("#9A3412"), align: TextAlignment.Right)) { Padding = new Thickness(7, 5, 7, 5) });
                cc.RowGroups[0].Rows.Add(dr);
            }
            else
                Note(Tr("No cash count was recorded at this closing.", "Bei diesem Abschluss wurde kein Kassensturz erfasst.", "لم يُسجَّل جرد نقدي عند هذا الإغلاق."));

            // The report comment takes priority. The cash-count comment is used only when the
            // report comment is blank, and nothing prints when both are blank.
            var cmt = string.IsNullOrWhiteSpace(r.Comment) ? r.CashCount?.Comment : r.Comment;
            if (!string.IsNullOrWhiteSpace(cmt)) { Heading(Tr("Comment", "Bemerkung", "ملاحظة")); Note(cmt, Ink); }

            // The TSE signature count appears only when Cur.VatEnabled is set.
            if (Cur.VatEnabled)
            {
                Heading(Tr("TSE (technical security system)", "TSE (Technische Sicherheitseinrichtung)", "TSE (جهاز الأمان التقني)"));
                Note(Tr("Orders with stored TSE signature: ", "Aufträge mit gespeicherter TSE-Signatur: ", "الطلبات ذات توقيع TSE محفوظ: ") + Ltr($"{r.SignedOrderCount} / {r.OrderCount}"), Ink);
            }

            // Appends one tile to the shared tileRow. The strong tile is filled with the accent
            // colour and uses light text on it.
            void Tile(string label, decimal value, bool strong = false)
            {
                var cell = new TableCell
                {
                    Background = strong ? Accent : Soft,
                    Padding = new Thickness(10, 7, 10, 8),
                    BorderBrush = strong ? Accent : Line,
                    BorderThickness = new Thickness(0.8),
                };
                cell.Blocks.Add(Para(label, 9.5, false, strong ? Brush("#D9EFE9") : Muted));
                cell.Blocks.Add(Para(Money(value), 15, true, strong ? System.Windows.Media.Brushes.White : Ink));
                tileRow.Cells.Add(cell);
            }
        }

        // Signature block
        var sig = NewTable(new[] { 1.0, 0.25, 1.0 });
        // The narrow middle column in the 1 : 0.25 : 1 layout is an empty spacer between the two
        // signature lines.
        sig.Margin = new Thickness(0, 34, 0, 0);
        var sr = new TableRow();
        sr.Cells.Add(SignatureCell(Tr("Date / signature", "Datum / Unterschrift", "التاريخ / التوقيع")));
        sr.Cells.Add(new TableCell());
        sr.Cells.Add(SignatureCell(Tr("Checked by", "Geprüft von", "دققه")));
        sig.RowGroups[0].Rows.Add(sr);

        // The print time is taken when the document is built, separately from the closing time in
        // the facts table.
        var foot = Para(Tr("Printed: ", "Gedruckt: ", "طُبع في: ") + FullDateTime(DateTime.UtcNow) + "   ·   Bozo.18.21",
            8.5, color: Muted, align: TextAlignment.Center);
        foot.Margin = new Thickness(0, 18, 0, 0);
        doc.Blocks.Add(foot);
        return doc;

        // Passes the English, German and Arabic text on to ReportUi.T, which returns one of them.
        string Tr(string en, string de, string ar) => ReportUi.T(en, de, ar);

        // Wraps text in Unicode LEFT-TO-RIGHT EMBEDDING and POP DIRECTIONAL FORMATTING marks.
        // These marks stay only in LTR layouts; Para strips them in RTL and makes its own runs
        // instead.
        string Ltr(string text) => "\u202A" + text + "\u202C";

        string Money(decimal value)
        {
            // When Cur.Decimals returns 0 for the currency, amounts are rounded to whole units
            // with grouping (e.g. 1,235). Otherwise N2 gives two decimals (1,234.50), followed by
            // the currency code.
            var digits = Cur.Decimals(r.Currency) == 0 ? "#,##0" : "N2";
            return Ltr(value.ToString(digits, culture) + " " + r.Currency);
        }

        // The value is marked as UTC whatever its Kind, then converted to the machine's local time
        // zone.
        DateTime Local(DateTime value) =>
            DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();

        string FullDateTime(DateTime value)
            => Ltr(Local(value).ToString("dd.MM.yyyy  HH:mm:ss", culture));

        string ShortDateTime(DateTime value)
            => Ltr(Local(value).ToString("dd.MM.yyyy HH:mm", culture));

        Paragraph Para(
            string text, double size = 10.5, bool bold = false, System.Windows.Media.Brush? color = null,
            System.Windows.TextAlignment align = System.Windows.TextAlignment.Left)
        {
            // Margin is zeroed so stacked paragraphs inside table cells and tiles sit tight.
            // Callers that need spacing set Margin afterwards.
            var p = new Paragraph { Margin = new Thickness(0), FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment = align };
            if (color != null) p.Foreground = color;
            if (rtl)
            {
                // Drop the embedding marks and give each Latin/numeric span its
                // own left-to-right run, padded with no-break spaces.
                text = text.Replace("\u202A", "").Replace("\u202C", "");
                // Because the pattern has a capturing group, Split keeps the matched Latin pieces
                // in its result. For "تقرير Z رقم 12" the pieces are "تقرير ", "Z ", "رقم ", "12"
                // and empty strings. A Latin run can include spaces and punctuation but stops at
                // the first Arabic letter.
                foreach (var piece in Regex.Split(text, @"([A-Za-z0-9À-ɏ][A-Za-z0-9À-ɏ .,/:;%+_#–-]*)"))
                {
                    // Split returns empty strings at the edges and between adjacent matches.
                    // Adding them would create empty runs.
                    if (piece.Length == 0) continue;
                    // The first character alone decides the direction of a piece. Captured pieces
                    // always start with an ASCII letter or digit or a character in the À–ɏ range;
                    // any other piece is treated as RTL text.
                    bool latin = char.IsAsciiLetterOrDigit(piece[0]) ||
                        (piece[0] >= 'À' && piece[0] <= 'ɏ');
                    // Latin pieces are trimmed and padded with no-break spaces, so they keep a gap
                    // from the neighbouring Arabic text that cannot be broken or lost at the run
                    // boundary.
                    p.Inlines.Add(new Run(latin ? "\u00A0" + piece.Trim() + "\u00A0" : piece)
                    {
                        FlowDirection = latin ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                    });
                }
            }
            else
            {
                p.Inlines.Add(new Run(text));
            }
            return p;
        }

        void Heading(string title)
        {
            // Headings are appended to the document at once, so a heading must be created before
            // the table it introduces.
            var h = Para(title, 13, bold: true, color: Accent);
            h.Margin = new Thickness(0, 16, 0, 6);
            h.BorderBrush = Accent;
            h.BorderThickness = new Thickness(0, 0, 0, 1.2);
            h.Padding = new Thickness(0, 0, 0, 3);
            doc.Blocks.Add(h);
        }

        void Note(string text, System.Windows.Media.Brush? color = null, bool bold = false)
        {
            // Notes default to the muted colour. Callers pass Ink for user-entered text such as
            // the comment, and a warning brush for problems.
            var p = Para(text, 9.5, bold, color ?? Muted);
            p.Margin = new Thickness(0, 2, 0, 4);
            doc.Blocks.Add(p);
        }

        Table NewTable(double[] widths)
        {
            // The table is appended to the document and gets its single row group immediately, so
            // callers can add rows through RowGroups[0] without further setup.
            var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 6) };
            foreach (var w in widths)
                t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            t.RowGroups.Add(new TableRowGroup());
            doc.Blocks.Add(t);
            return t;
        }

        // kind: 0=body, 1=head, 2=strong. First column left-aligned, the rest right-aligned.
        void Row(Table t, int kind, string[] values)
        {
            // Header rows use the head fill with smaller muted text. Strong rows use the soft fill
            // and a top rule in Ink, and both kinds are bold, unlike body rows.
            var row = new TableRow();
            if (kind == 1) row.Background = HeadFill;
            if (kind == 2) row.Background = Soft;
            // Only the first column is left-aligned; every other column holds numbers and is
            // right-aligned.
            for (int i = 0; i < values.Length; i++)
            {
                var p = Para(values[i], kind == 1 ? 9.5 : 10.5, kind != 0, kind == 1 ? Muted : null,
                    i == 0 ? TextAlignment.Left : TextAlignment.Right);
                row.Cells.Add(new TableCell(p)
                {
                    Padding = new Thickness(7, 4, 7, 4),
                    BorderBrush = kind == 2 ? Ink : Line,
                    BorderThickness = kind == 2 ? new Thickness(0, 1, 0, 0) : new Thickness(0, 0, 0, 0.6),
                });
            }
            t.RowGroups[0].Rows.Add(row);
        }

        void Fact(string l1, string v1, string l2, string v2)
        {
            var row = new TableRow();
            // Labels are flagged true and drawn in regular Muted text; values are flagged false,
            // so !strong makes them bold in Ink.
            foreach (var (label, strong) in new[] { (l1, true), (v1, false), (l2, true), (v2, false) })
            {
                row.Cells.Add(new TableCell(Para(label, 10.5, !strong, strong ? Muted : Ink, TextAlignment.Left))
                { Padding = new Thickness(0, 3, 8, 3) });
            }
            facts.RowGroups[0].Rows.Add(row);
        }

        void TaxTable(string heading, IEnumerable<RestaurantPOS.Application.CashReportTaxRow> rows)
        {
            // Rows are grouped by rate and the highest rate comes first, e.g. 19 % before 7 %.
            // Several rows with the same rate, such as one per payment method, merge into one
            // line.
            var groups = rows.GroupBy(x => x.Rate).OrderByDescending(g => g.Key).ToList();
            // An empty selection adds neither a heading nor a table, so a report with no card
            // payments shows no card VAT section.
            if (groups.Count == 0) return;
            Heading(heading);
            // 4 columns: VAT rate | Net | VAT | Gross.
            var t = NewTable(new[] { 1.6, 1.4, 1.4, 1.4 });
            Row(t, 1, new[] { Tr("VAT rate", "USt.-Satz", "نسبة الضريبة"), Tr("Net", "Netto", "الصافي"), Tr("VAT", "USt.", "الضريبة"), Tr("Gross", "Brutto", "شامل الضريبة") });
            foreach (var g in groups)
                Row(t, 0, new[] { Ltr(g.Key.ToString("0.##", culture) + " %"),
                    Money(g.Sum(x => x.Net)), Money(g.Sum(x => x.Tax)), Money(g.Sum(x => x.Gross)) });
            // Totals are summed over the same groups as the rows above, so the total line always
            // matches the printed rows.
            Row(t, 2, new[] { Tr("Total", "Summe", "الإجمالي"), Money(groups.Sum(g => g.Sum(x => x.Net))),
                Money(groups.Sum(g => g.Sum(x => x.Tax))), Money(groups.Sum(g => g.Sum(x => x.Gross))) });
        }

        TableCell SignatureCell(string label)
        {
            // The cell's top border is the line to sign on, and the label sits just below it.
            var cell = new TableCell
            {
                BorderBrush = Ink, BorderThickness = new Thickness(0, 0.8, 0, 0),
                Padding = new Thickness(0, 3, 0, 0),
            };
            cell.Blocks.Add(Para(label, 9, false, Muted));
            return cell;
        }
    }
}
