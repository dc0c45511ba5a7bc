using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;
using RestaurantPOS.POS.Printing;

using System.Globalization;
using System.Text.RegularExpressions;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Computes the receipt tax code from the VAT rate. The TaxCode is derived, not
/// persisted: Germany uses A = 19 % and B = 7 %, guided by the rate recorded on the
/// receipt line.
/// <para>
/// The rate is used rather than the product's label so the code stays correct later
/// on — should a manager relabel the tax rate, or add another, an item recorded at
/// 19 % must still print as A.
/// </para>
/// </summary>
internal static class ReceiptFormatting
{
    /// <summary>
    /// The tax code printed beside of an item name. Only line items carry a rate;
    /// charges, which have none, print without a code.
    /// </summary>
    public static string TaxCode(OrderItem item)
    {
        // The match is exact, so a rate of 7.5 or 0 prints no code.
        return item.TaxRate switch
        {
            7m => "B",
            19m => "A",
            _ => "",
        };
    }

    /// <summary>
    /// The name as it appears on the receipt, with its tax code appended. When the
    /// code is empty, the plain name comes back unchanged.
    /// </summary>
    public static string ItemName(OrderItem item, string name)
    {
        var code = TaxCode(item);
        // The two spaces and the brackets set the code off from the name, e.g. "Water" at 19 %
        // becomes "Water  [A]".
        return string.IsNullOrEmpty(code) ? name : name + "  [" + code + "]";
    }

    /// <summary>
    /// A date and time as they appear in the receipt header, e.g. 18.05.2026    |
    /// 03:07 PM.
    /// </summary>
    public static string DateTimeText(DateTime value)
    {
        // A UTC value is converted to local time first, while Local and Unspecified values are
        // printed as they stand.
        var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        var date = local.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        var time = LocalizationManager.CurrentLanguage switch
        {
            "de" => local.ToString("HH:mm", CultureInfo.InvariantCulture) + " Uhr",
            "ar" => local.ToString("hh:mm", CultureInfo.InvariantCulture) + (local.Hour < 12 ? " ص" : " م"),
            _ => local.ToString("hh:mm tt", CultureInfo.InvariantCulture),
        };
        // Example: 18.05.2026    |    15:07 Uhr for German.
        return $"{date}    |    {time}";
    }

    public static string TaxNumber(Restaurant restaurant)
    {
        // The tax number is printed as entered, only trimmed.
        var label = LocalizationManager.CurrentLanguage switch
        {
            "de" => "Steuernummer",
            "ar" => "الرقم الضريبي",
            _ => "Tax number",
        };
        var value = LocalizationManager.CurrentLanguage switch
        {
            "de" => "Nicht hinterlegt",
            "ar" => "غير مسجل",
            _ => "Not configured",
        };
        // A blank or whitespace-only tax number prints the localized placeholder instead.
        return label + ": " + (string.IsNullOrWhiteSpace(restaurant.TaxNumber) ? value : restaurant.TaxNumber.Trim());
    }
}

/// <summary>
/// Keeps mixed Arabic and Latin text on an Arabic receipt in reading order. Each
/// Latin part (letters, digits and the punctuation between them) is split into its
/// own left-to-right run, bracketed by non-breaking spaces, while the Arabic parts
/// stay as they are in right-to-left runs. The original run's font and color carry
/// over to the replacement.
/// </summary>
internal static class ReceiptTextLayout
{
    public static void Apply(FlowDocument document)
    {
        // Only Arabic receipts are rewritten, and every other language leaves the document
        // untouched.
        if (LocalizationManager.CurrentLanguage != "ar")
        {
            return;
        }
        Visit(document.Blocks);
    }

    private static void Visit(BlockCollection blocks)
    {
        // The block collections are copied with ToList first, because Fix edits the document while
        // it is being walked.
        foreach (var block in blocks.ToList())
        {
            switch (block)
            {
                case Paragraph paragraph:
                    Fix(paragraph.Inlines);
                    break;
                case Section section:
                    Visit(section.Blocks);
                    break;
                // Table content is reached through row groups, rows and cells, since only
                // Paragraph, Section and Table blocks are visited.
                case Table table:
                    foreach (var group in table.RowGroups.ToList())
                    {
                        foreach (var row in group.Rows.ToList())
                        {
                            foreach (var cell in row.Cells.ToList())
                            {
                                Visit(cell.Blocks);
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Splits Latin out of every run: each Latin part stands as its own run,
    /// bracketed by non-breaking spaces, while the Arabic parts stay as they
    /// are. The split is done per run rather than on the whole text, because
    /// runs that differ in size, weight or color have to stay that way.
    /// </summary>
    private static void Fix(InlineCollection inlines)
    {
        // The inline collection is copied because runs are swapped out during the loop, and
        // changing a collection while enumerating it directly throws.
        foreach (var inline in inlines.ToList())
        {
            switch (inline)
            {
                case Span span:
                    Fix(span.Inlines);
                    break;
                case Run run:
                    var wrappedRun = new Span
                    {
                        FontWeight = run.FontWeight,
                        FontSize = run.FontSize,
                        FontFamily = run.FontFamily,
                        FontStyle = run.FontStyle,
                        Foreground = run.Foreground,
                    };
                    // The capturing group keeps the matched Latin parts in the Split output, so
                    // the Latin and Arabic parts come back in their original order.
                    foreach (var part in Regex.Split(run.Text, "([A-Za-z0-9\u00C0-\u024F][A-Za-z0-9\u00C0-\u024F .,/:;%+_€=-]*)"))
                    {
                        // Split yields empty strings at the edges and between adjacent matches,
                        // and these are dropped.
                        if (part.Length == 0)
                        {
                            continue;
                        }
                        // digits count as Latin.
                        var latin = char.IsAsciiLetterOrDigit(part[0])
                            || (part[0] >= '\u00C0' && part[0] <= '\u024F');
                        // Trimming drops the spaces the pattern picked up at the end of a match,
                        // and the non-breaking spaces keep a gap that does not wrap.
                        wrappedRun.Inlines.Add(new Run(latin ? "\u00A0" + part.Trim() + "\u00A0" : part)
                        {
                            // Latin parts are pinned left to right so they read as
                            // typed; the Arabic parts run right to left.
                            FlowDirection = latin ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                        });
                    }
                    // The wrapper is inserted before the old run is removed, so it takes the run's
                    // exact place.
                    inlines.InsertBefore(run, wrappedRun);
                    inlines.Remove(run);
                    break;
            }
        }
    }
}
