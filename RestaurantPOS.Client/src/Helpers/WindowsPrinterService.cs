/*
 * Prints order tickets to a Windows print queue. PrintAsync first copies the order and items into
 * detached objects. Inside a callback passed to KdsPrintExecutionService.RunOnSta, it finds the
 * queue by full or short name, builds a Consolas FlowDocument laid out by
 * PrinterPageLayoutResolver, writes it through an XPS writer, waits for the queue to drain and
 * then sends a cut through RawPrinter. The wait compares the queue's job count with a count taken
 * before writing, or sleeps for a time estimated from the ticket's line count when the count can't
 * be read. Product names are wrapped by measuring bold text, and a word too long for a line is
 * split character by character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Media;
using RestaurantPOS.Client.Features.Kds;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Helpers
{
    public class WindowsPrinterService : IPrinterService
    {
        /// <summary>
        /// Returns the full names of local print queues with duplicates removed; a failure while
        /// enumerating is swallowed, so the caller gets the names gathered up to that point,
        /// possibly none.
        /// </summary>
        public List<string> GetInstalledPrinters()
        {
            var list = new List<string>();
            try
            {
                var server = new LocalPrintServer();
                var queues = server.GetPrintQueues();
                foreach (var q in queues)
                {
                    list.Add(q.FullName);
                }
            }
            catch { }
            return list.Distinct().ToList();
        }

        public Task PrintAsync(Order order, IEnumerable<OrderItem> items, string printerName, string title, bool isCancellation, int paperWidth = 58, PrintCutMode cutMode = PrintCutMode.SinCorte)
        {
            // Snapshot the order on the calling thread before the print thread starts; the print work then
            // touches only plain copies, never the caller's order, table, product or extra
            // objects.
            var printOrder = CreatePrintSnapshot(order, items);

            return Task.Run(() => KdsPrintExecutionService.RunOnSta(() =>
            {
                var server = new LocalPrintServer();
                // A queue matches on either FullName or Name, compared case-insensitively, and the
                // first match wins; no match throws.
                var queue = server.GetPrintQueues().FirstOrDefault(q => string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase) || string.Equals(q.Name, printerName, StringComparison.OrdinalIgnoreCase));
                if (queue == null) throw new InvalidOperationException("Printer not found: " + printerName);

                // Taken before the write so that WaitForPrinterToFinish can treat the job as
                // finished once the count falls back to this value; -1 means the count couldn't be
                // read.
                var baselineJobs = GetJobCount(queue);

            // Determine ticket size based on user setting
            double width = paperWidth > 0 ? paperWidth : 58;

            // Use printer's default ticket as a base
            PrintTicket ticket;
            try
            {
                // Reading the default ticket can return null or throw; either way a blank ticket
                // is used.
                ticket = queue.DefaultPrintTicket ?? new PrintTicket();
            }
            catch
            {
                ticket = new PrintTicket();
            }

            // The width is rounded to an integer, e.g. 79.6 becomes 80, and is passed on as
            // pageMicrons.
            int pageMicrons = (int)Math.Round(width);

            // The media is set on the ticket before Resolve, so the layout is computed from the
            // same ticket that is later handed to the writer.
            PrinterPageLayoutResolver.ConfigurePageMedia(ticket, pageMicrons);
            var pageLayout = PrinterPageLayoutResolver.Resolve(queue, ticket, pageMicrons);

            var doc = BuildDocument(printOrder.Order, printOrder.Items, title, isCancellation, pageLayout);

            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            writer.Write(((IDocumentPaginatorSource)doc).DocumentPaginator, ticket);
                // Blocking here means the cut is sent only after the queue has drained or the wait
                // has timed out.
                WaitForPrinterToFinish(queue, baselineJobs, printOrder.Items, isCancellation);

                // The cut goes to printerName exactly as the caller passed it, not to the name of
                // the matched queue.
                RawPrinter.SendCut(printerName, cutMode);
            }));
        }

        /// <summary>
        /// Copies only the fields the ticket prints. Every navigation read goes through SafeRead,
        /// so a getter that throws yields an empty name or an empty extras list instead of failing
        /// the print. A null order gives Id 0 and empty table and salon names.
        /// </summary>
        private static (Order Order, List<OrderItem> Items) CreatePrintSnapshot(Order order, IEnumerable<OrderItem> items)
        {
            var tableName = SafeRead(() => order?.Table?.Name) ?? "";
            var salonName = SafeRead(() => order?.Table?.SalonName) ?? "";

            var snapshotOrder = new Order
            {
                Id = order?.Id ?? 0,
                Table = new RestaurantPOS.Core.Models.Table
                {
                    Name = tableName,
                    SalonName = salonName
                }
            };

            var snapshotItems = items
                .Select(item =>
                {
                    var productName = SafeRead(() => item.Product?.Name) ?? "";
                    var extras = SafeRead(() => item.Extras?.ToList()) ?? new List<OrderItemExtra>();

                    return new OrderItem
                    {
                        Id = item.Id,
                        OrderId = item.OrderId,
                        Quantity = item.Quantity,
                        Notes = item.Notes,
                        Product = new Product
                        {
                            Name = productName
                        },
                        Extras = extras.Select(ex => new OrderItemExtra
                        {
                            Quantity = ex.Quantity,
                            Extra = new Extra
                            {
                                Name = SafeRead(() => ex.Extra?.Name) ?? ""
                            }
                        }).ToList()
                    };
                })
                .ToList();

            return (snapshotOrder, snapshotItems);
        }

        /// <summary>
        /// Runs the read and returns default(T) if it throws any exception.
        /// </summary>
        private static T? SafeRead<T>(Func<T?> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Refreshes the queue before reading NumberOfJobs so the count is current; any exception
        /// returns -1.
        /// </summary>
        private static int GetJobCount(PrintQueue queue)
        {
            try
            {
                queue.Refresh();
                return queue.NumberOfJobs;
            }
            catch
            {
                return -1;
            }
        }

        private static void WaitForPrinterToFinish(PrintQueue queue, IEnumerable<OrderItem> items, bool isCancellation)
        {
            // The baseline is taken at the time of this call rather than before the write.
            WaitForPrinterToFinish(queue, GetJobCount(queue), items, isCancellation);
        }

        /// <summary>
        /// Counts one line per item, plus one per extra, plus one for non-blank notes. For example,
        /// two items, one with two extras and a note, give 5 lines: 1200 + 5×220 = 2300 ms, or 2700
        /// ms for a cancellation. Without a readable baseline, the method sleeps for that estimate.
        /// Otherwise it polls every 250 ms for at least 7000 ms. It never throws on timeout.
        /// </summary>
        private static void WaitForPrinterToFinish(PrintQueue queue, int baselineJobs, IEnumerable<OrderItem> items, bool isCancellation)
        {
            var lineCount = items.Sum(i => 1 + (i.Extras?.Count ?? 0) + (!string.IsNullOrWhiteSpace(i.Notes) ? 1 : 0));
            var estimatedMs = 1200 + lineCount * 220 + (isCancellation ? 400 : 0);

            if (baselineJobs < 0)
            {
                System.Threading.Thread.Sleep(estimatedMs);
                return;
            }

            var maxWaitMs = Math.Max(estimatedMs, 7000);
            var waited = 0;

            while (waited < maxWaitMs)
            {
                System.Threading.Thread.Sleep(250);
                waited += 250;

                var currentJobs = GetJobCount(queue);
                // A failed read (-1) during polling doesn't end the wait. A count at or below the
                // baseline does, followed by a 350 ms grace sleep.
                if (currentJobs >= 0 && currentJobs <= baselineJobs)
                {
                    System.Threading.Thread.Sleep(350);
                    return;
                }
            }

            System.Threading.Thread.Sleep(350);
        }

        private static FlowDocument BuildDocument(Order order, IEnumerable<OrderItem> items, string title, bool isCancellation, PrinterPageLayout pageLayout)
        {
            // Content width, page width and padding all come from the resolved layout. The base
            // size is 13, and LineHeight NaN leaves line spacing automatic.
            var doc = new FlowDocument
            {
                PagePadding = pageLayout.PagePadding,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 13,
                LineHeight = double.NaN,
                ColumnWidth = pageLayout.ContentWidth,
                // Use full printable width (based on paper width setting)
                PageWidth = pageLayout.PageWidth,
                TextAlignment = System.Windows.TextAlignment.Left
            };

            var header = new Paragraph();
            // Cancellation tickets get " (CANCELACION)" appended to the centred bold title.
            var displayTitle = isCancellation ? title + " (CANCELACION)" : title;
            header.Inlines.Add(new Bold(new Run(displayTitle)));
            header.TextAlignment = System.Windows.TextAlignment.Center;
            header.Margin = new System.Windows.Thickness(0, 0, 0, 4);
            doc.Blocks.Add(header);

            var tableLine = new Paragraph();
            var locationDisplay = OrderLocationDisplay.Get(order, null);
            tableLine.Inlines.Add(new Run($"Mesa: {locationDisplay}"));
            tableLine.Inlines.Add(new LineBreak());
            var displayOrderLabel = GetDisplayOrderLabel(order);
            // Prints the salon label when one applies; otherwise it prints the id zero-padded to
            // six digits, e.g. 42 becomes "000042".
            tableLine.Inlines.Add(new Run($"Orden: {(string.IsNullOrWhiteSpace(displayOrderLabel) ? order?.Id.ToString("000000") : displayOrderLabel)}"));
            tableLine.Inlines.Add(new LineBreak());
            // The timestamp is the local time of printing, not of the order.
            tableLine.Inlines.Add(new Run(DateTime.Now.ToString("dd/MM/yyyy HH:mm")));
            tableLine.Margin = new System.Windows.Thickness(0, 0, 0, 4);
            doc.Blocks.Add(tableLine);

            var sep = new Paragraph(new Run(new string('-', 24)));
            sep.Margin = new System.Windows.Thickness(0);
            doc.Blocks.Add(sep);

            foreach (var it in items)
            {
                var para = new Paragraph();
                // Quantity and name print bold at 1.5× the base size (19.5). MeasureTextWidth
                // measures that same bold face, so wrapping matches what is rendered.
                var qtyFontSize = doc.FontSize * 1.5;
                // The prefix is the quantity followed by two spaces, e.g. "3  ".
                var wrappedLines = WrapProductLines($"{it.Quantity}  ", it.Product?.Name ?? string.Empty, doc.FontFamily, qtyFontSize, pageLayout.ContentWidth);

                for (var i = 0; i < wrappedLines.Count; i++)
                {
                    if (i > 0)
                    {
                        para.Inlines.Add(new LineBreak());
                    }

                    para.Inlines.Add(new Run(wrappedLines[i]) { FontSize = qtyFontSize, FontWeight = System.Windows.FontWeights.Bold });
                }

                if (it.Extras != null)
                {
                    foreach (var ex in it.Extras)
                    {
                        para.Inlines.Add(new LineBreak());
                        // Extras and notes print at the base size on their own lines under the
                        // product.
                        para.Inlines.Add(new Run($" + {ex.Extra?.Name} x{ex.Quantity}") { FontSize = doc.FontSize });
                    }
                }

                if (!string.IsNullOrWhiteSpace(it.Notes))
                {
                    para.Inlines.Add(new LineBreak());
                    para.Inlines.Add(new Run(it.Notes) { FontSize = doc.FontSize });
                }

                para.Margin = new System.Windows.Thickness(0, 0, 0, 2);
                doc.Blocks.Add(para);
            }

            doc.Blocks.Add(new Paragraph(new Run(new string('-', 24))) { Margin = new System.Windows.Thickness(0) });
            return doc;
        }

        /// <summary>
        /// Returns the salon name only when the table is "Mostrador" or "Pedidos" (any case) and
        /// the salon is non-blank and not "Principal"; otherwise it returns an empty string.
        /// </summary>
        private static string GetDisplayOrderLabel(Order order)
        {
            var tableName = order?.Table?.Name ?? string.Empty;
            var salonName = order?.Table?.SalonName ?? string.Empty;

            if ((string.Equals(tableName, "Mostrador", StringComparison.OrdinalIgnoreCase) || string.Equals(tableName, "Pedidos", StringComparison.OrdinalIgnoreCase)) &&
                !string.IsNullOrWhiteSpace(salonName) && !string.Equals(salonName, "Principal", StringComparison.OrdinalIgnoreCase))
            {
                return salonName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Greedy word wrap on spaces, measuring each candidate line against maxWidth. An empty or
        /// all-space name yields just the trimmed prefix, e.g. "2".
        /// </summary>
        private static List<string> WrapProductLines(string prefix, string productName, FontFamily fontFamily, double fontSize, double maxWidth)
        {
            var lines = new List<string>();
            var indent = new string(' ', prefix.Length);
            var words = (productName ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            if (words.Count == 0)
            {
                lines.Add(prefix.TrimEnd());
                return lines;
            }

            var currentLine = prefix;

            while (words.Count > 0)
            {
                var nextWord = words[0];
                // When the current line is blank or only spaces, the word is taken alone, without
                // the leading spaces.
                var candidate = string.IsNullOrWhiteSpace(currentLine.Trim())
                    ? nextWord
                    : currentLine + nextWord;

                if (MeasureTextWidth(candidate, fontFamily, fontSize) <= maxWidth)
                {
                    // The word fits, so it stays on the line with a trailing space ready for the
                    // next word.
                    currentLine = candidate + " ";
                    words.RemoveAt(0);
                    continue;
                }

                // The word doesn't fit, but the line already holds text beyond the prefix. The
                // line is emitted and the same word is retried on a fresh line.
                if (currentLine.Trim().Length > prefix.Trim().Length)
                {
                    lines.Add(currentLine.TrimEnd());
                    currentLine = indent;
                    continue;
                }

                // The line holds nothing beyond the prefix, so the word alone is too wide. As much
                // of it as fits is placed here, and the rest is put back as the next word.
                var chunk = BreakWordToFit(currentLine, nextWord, fontFamily, fontSize, maxWidth);
                lines.Add((currentLine + chunk.chunk).TrimEnd());
                words[0] = chunk.remainder;
                currentLine = indent;

                // Drops the remainder when the whole word was consumed.
                if (string.IsNullOrWhiteSpace(words[0]))
                {
                    words.RemoveAt(0);
                }
            }

            // Emits the last partly filled line.
            if (!string.IsNullOrWhiteSpace(currentLine))
            {
                lines.Add(currentLine.TrimEnd());
            }

            return lines;
        }

        /// <summary>
        /// Adds characters while the measured line still fits. For example, "ABCDEFG" with room for
        /// four characters gives ("ABCD", "EFG"). If not even one character fits, the first is
        /// forced anyway, so each call shortens the word and the wrap loop always ends.
        /// </summary>
        private static (string chunk, string remainder) BreakWordToFit(string currentLine, string word, FontFamily fontFamily, double fontSize, double maxWidth)
        {
            var chunk = string.Empty;

            foreach (var character in word)
            {
                var candidate = currentLine + chunk + character;
                if (MeasureTextWidth(candidate, fontFamily, fontSize) > maxWidth)
                {
                    break;
                }

                chunk += character;
            }

            if (string.IsNullOrEmpty(chunk))
            {
                chunk = word.Substring(0, 1);
            }

            var remainder = word.Substring(chunk.Length);
            return (chunk, remainder);
        }

        private static double MeasureTextWidth(string text, FontFamily fontFamily, double fontSize)
        {
            // Measured with the current culture, left-to-right, bold, and 1.0 pixels per dip.
            var measured = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(fontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal),
                fontSize,
                System.Windows.Media.Brushes.Black,
                1.0);

            // Trailing spaces count toward the width.
            return measured.WidthIncludingTrailingWhitespace;
        }
    }
}
