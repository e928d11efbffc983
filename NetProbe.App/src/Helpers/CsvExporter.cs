/*
 * Writes rows to a CSV file the user picks. Export asks for a path, then writes a header line and
 * one line per item from caller-supplied header and selector pairs, quoting fields where needed.
 * ExportWithDialog adapts dictionary rows by taking the column list from the first row's keys.
 */
using Microsoft.Win32;

namespace NetProbe.App.Helpers;

public static class CsvExporter
{
    public static void Export<T>(IEnumerable<T> data, string defaultFileName, params (string Header, Func<T, string> Selector)[] columns)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV 文件|*.csv",
            FileName = defaultFileName,
            DefaultExt = ".csv",
        };
        if (dialog.ShowDialog() != true) return;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join(",", columns.Select(c => EscapeCsv(c.Header))));

        foreach (var item in data)
            sb.AppendLine(string.Join(",", columns.Select(c => EscapeCsv(c.Selector(item)))));

        // Passing true to UTF8Encoding writes a byte order mark, so readers that check for one
        // detect UTF-8 for the non-ASCII text.
        File.WriteAllText(dialog.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
    }

    private static string EscapeCsv(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // A field containing a comma, quote or newline is wrapped in quotes with each inner quote
        // doubled, so a"b is written as "a""b".
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    public static void ExportWithDialog(IEnumerable<Dictionary<string, string>> data, string defaultFileName)
    {
        var list = data.ToList();
        // Empty input returns before any dialog opens.
        if (list.Count == 0) return;
        // A key missing from a later row becomes an empty cell, and a key that appears only in
        // later rows is not exported.
        var keys = list[0].Keys.ToArray();
        Export(list, defaultFileName,
            keys.Select(h => (h, (Func<Dictionary<string, string>, string>)(row => row.GetValueOrDefault(h, "")))).ToArray());
    }
}
