/*
 * In Arabic only, rewrites every Run found in paragraphs, sections and table cells of a
 * FlowDocument so that Latin text and digits read left-to-right inside right-to-left text. Each
 * Run is replaced by a Span with the same font settings, whose child runs alternate between
 * right-to-left pieces and left-to-right Latin or digit pieces.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

internal static class ReceiptTextLayout
{
    public static void Apply(FlowDocument document)
    {
        if (LocalizationManager.CurrentLanguage != "ar") return;
        Visit(document.Blocks);
    }

    private static void Visit(BlockCollection blocks)
    {
        foreach (var block in blocks.ToList())
        {
            if (block is Paragraph p) Fix(p.Inlines);
            else if (block is Section s) Visit(s.Blocks);
            else if (block is Table t) foreach (var group in t.RowGroups.ToList())
                foreach (var row in group.Rows.ToList()) foreach (var cell in row.Cells.ToList()) Visit(cell.Blocks);
        }
    }

    private static void Fix(InlineCollection inlines)
    {
        // The snapshot is needed because the loop inserts and removes items in this same
        // collection.
        foreach (var inline in inlines.ToList())
        {
            if (inline is Span span) { Fix(span.Inlines); continue; }
            if (inline is not Run run) continue;
            var replacement = new Span
            {
                FontWeight = run.FontWeight,
                FontSize = run.FontSize,
                FontFamily = run.FontFamily,
                FontStyle = run.FontStyle,
                Foreground = run.Foreground,
            };
            // The capturing group makes Split keep the matched pieces. A piece starts with a Latin
            // letter or digit and may go on through spaces and marks such as ".,/:;%+€". For
            // example, "المجموع 12,50 €" splits into "المجموع ", "12,50 €" and "".
            foreach (var token in System.Text.RegularExpressions.Regex.Split(run.Text, @"([A-Za-z0-9\u00C0-\u024F][A-Za-z0-9\u00C0-\u024F .,/:;%+_€=-]*)"))
            {
                if (token.Length == 0) continue;
                var ltr = char.IsAsciiLetterOrDigit(token[0]) || token[0] is >= '\u00C0' and <= '\u024F';
                // Left-to-right pieces lose their edge spaces and get a no-break space on each
                // side, so spacing next to the Arabic text is kept.
                replacement.Inlines.Add(new Run(ltr ? "\u00A0" + token.Trim() + "\u00A0" : token) { FlowDirection = ltr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft });
            }
            // Inserting before removing keeps the new Span at the old Run's position.
            inlines.InsertBefore(run, replacement);
            inlines.Remove(run);
        }
    }
}
