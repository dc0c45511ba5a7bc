/*
 * Pads, truncates and word-wraps text to a fixed character width for plain-text receipts. Center
 * pads on both sides. Wrap splits on single spaces into lines no longer than the width.
 * AppendWrappedLabel uses Wrap to write a label followed by its value, with continuation lines
 * indented under the label.
 */
using System.Text;

namespace RestaurantPOS.Client.Features.Sales;

public static class ReceiptTextLayout
{
    public static string Center(string text, int width)
    {
        text ??= string.Empty;
        if (text.Length >= width)
        {
            return text[..width];
        }

        // Any odd leftover goes to the right: text of length 3 in width 10 gets 3 spaces on the
        // left and 4 on the right.
        var left = (width - text.Length) / 2;
        return new string(' ', left) + text + new string(' ', width - text.Length - left);
    }

    public static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        var words = (text ?? string.Empty).Split(' ');
        var line = new StringBuilder();

        foreach (var rawWord in words)
        {
            var word = rawWord;
            // A word fits if the current length, plus one separating space (none before the first
            // word), plus the word stays within width.
            if (line.Length + (line.Length == 0 ? 0 : 1) + word.Length <= width)
            {
                if (line.Length > 0)
                {
                    line.Append(' ');
                }

                line.Append(word);
                continue;
            }

            if (line.Length > 0)
            {
                lines.Add(line.ToString());
                line.Clear();
            }

            // A word longer than the width is cut into width-sized pieces, and its remainder
            // starts the next line.
            while (word.Length > width)
            {
                lines.Add(word[..width]);
                word = word[width..];
            }

            line.Append(word);
        }

        if (line.Length > 0)
        {
            lines.Add(line.ToString());
        }

        // Null or empty input still yields a single empty line.
        if (lines.Count == 0)
        {
            lines.Add(string.Empty);
        }

        return lines;
    }

    public static void AppendWrappedLabel(StringBuilder builder, string label, string text, int width)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The value column stays at least 8 wide even when the label nearly fills the width.
        var valueWidth = Math.Max(8, width - label.Length);
        var lines = Wrap(text.Trim(), valueWidth);
        for (var i = 0; i < lines.Count; i++)
        {
            builder.AppendLine(i == 0 ? label + lines[i] : new string(' ', Math.Min(label.Length, width - 1)) + lines[i]);
        }
    }
}
