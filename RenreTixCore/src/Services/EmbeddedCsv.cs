/*
 * Reads a CSV file embedded in the assembly and turns each data line into a dictionary keyed by
 * the header line. The text is found by resource-name suffix, decoded as UTF-8 with any leading
 * BOM removed, and then split into raw rows and fields by a small quote-aware parser. ReadRows
 * then maps those raw rows onto the header.
 */
using System.Reflection;
using System.Text;

namespace RenreTix.Core.Services;

/// <summary>埋め込みCSVリソースの読み込み（先頭行をヘッダとして各行を辞書化）。外部通信なし・読取専用。</summary>
internal static class EmbeddedCsv
{
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> ReadRows(string fileName)
        => ReadRows(typeof(EmbeddedCsv).Assembly, fileName);

    public static IReadOnlyList<IReadOnlyDictionary<string, string>> ReadRows(Assembly assembly, string fileName)
    {
        var text = ReadText(assembly, fileName);
        var table = Parse(text);
        // Empty text parses to no rows, so there is no header and the result is empty.
        if (table.Count == 0) return [];
        var header = table[0];
        var rows = new List<IReadOnlyDictionary<string, string>>(table.Count - 1);
        for (int i = 1; i < table.Count; i++)
        {
            var row = table[i];
            // A blank line parses as a row holding a single empty field, and it is skipped.
            if (row.Count == 1 && row[0].Length == 0) continue; // 空行
            var dict = new Dictionary<string, string>(header.Count, StringComparer.Ordinal);
            for (int c = 0; c < header.Count; c++)
                dict[header[c]] = c < row.Count ? row[c] : "";
            rows.Add(dict);
        }
        return rows;
    }

    private static string ReadText(Assembly assembly, string fileName)
    {
        // Names are matched by "." + fileName, ignoring case. SingleOrDefault throws if two
        // resources match.
        var resource = assembly.GetManifestResourceNames()
            .SingleOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"埋め込みリソースが見つかりません: {fileName}。利用可能: {string.Join(", ", assembly.GetManifestResourceNames())}");
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"埋め込みリソースを開けません: {resource}");
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string text = reader.ReadToEnd();
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        return text;
    }

    /// <summary>RFC4180 風の最小パーサ（ダブルクォート対応、改行は \n/\r\n/\r）。</summary>
    private static List<List<string>> Parse(string text)
    {
        var rows = new List<List<string>>();
        var current = new List<string>();
        var field = new StringBuilder();
        // Both local functions share current and field; EndRow closes the last field before
        // storing the row.
        void EndField() { current.Add(field.ToString()); field.Clear(); }
        void EndRow() { EndField(); rows.Add(current); current = new List<string>(); }

        bool quoted = false;
        int i = 0;
        while (i < text.Length)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote adds one literal quote and any other quote
                    // closes the quoted section.
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i += 2; }
                    else { quoted = false; i++; }
                }
                else { field.Append(ch); i++; }
                continue;
            }
            switch (ch)
            {
                // A quote opens quoting even in the middle of a field, so the input ab"c,d"e
                // yields the single field abc,de.
                case '"': quoted = true; i++; break;
                case ',': EndField(); i++; break;
                // A \r\n pair is consumed as one line break.
                case '\r': EndRow(); i += (i + 1 < text.Length && text[i + 1] == '\n') ? 2 : 1; break;
                case '\n': EndRow(); i++; break;
                default: field.Append(ch); i++; break;
            }
        }
        // A final line without a trailing newline is still stored, while a trailing newline adds
        // no extra empty row.
        if (field.Length > 0 || current.Count > 0) EndRow();
        return rows;
    }
}
