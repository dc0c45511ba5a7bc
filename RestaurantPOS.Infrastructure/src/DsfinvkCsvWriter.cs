using System.Text;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Writes one DSFinV-K table: a header line with the column names, then one line per row, fields
/// separated by semicolons, UTF-8. A null field stays empty; a field holding a semicolon, a quote or
/// a line break is put in double quotes, with inner quotes doubled.
/// </summary>
internal static class DsfinvkCsvWriter
{
    public static async Task WriteAsync(
        string path,
        IReadOnlyList<string> columns,
        IEnumerable<IReadOnlyList<string>> rows,
        CancellationToken cancellationToken)
    {
        var text = new StringBuilder();
        AppendLine(text, columns);
        foreach (var row in rows)
        {
            if (row.Count != columns.Count)
                throw new InvalidOperationException($"{Path.GetFileName(path)}: a row has {row.Count} fields for {columns.Count} columns.");
            AppendLine(text, row);
        }

        await File.WriteAllTextAsync(path, text.ToString(), new UTF8Encoding(false), cancellationToken);
    }

    private static void AppendLine(StringBuilder text, IReadOnlyList<string> fields)
    {
        text.AppendJoin(';', fields.Select(Field)).Append("\r\n");
    }

    private static string Field(string? value) =>
        value is null ? "" :
        value.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
