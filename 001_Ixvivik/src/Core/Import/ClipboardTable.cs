using System.Text;

namespace Ixvivik.Core.Import;

/// <summary>
/// The table format spreadsheets put on the clipboard: cells split by tabs, records by
/// newlines, and a cell holding a tab, a newline or a <c>"</c> wrapped in <c>"</c> with inner
/// <c>"</c> doubled.
/// </summary>
public static class ClipboardTable
{
    /// <summary>Splits text read as this, padded to the widest row so the cells still line up.</summary>
    public static List<string[]> Parse(string text)
    {
        List<List<string>> rows = [];
        if (string.IsNullOrEmpty(text))
            return [];

        List<string> row = [];
        var cell = new StringBuilder();
        var quoted = false;
        var cellStart = true;

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                // Inside quotes tabs and newlines are cell content; a doubled quote stands for one
                // quote, and a single quote closes the quoting.
                if (ch != '"')
                    cell.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                    cell.Append(text[++i]);
                else
                    quoted = false;
                continue;
            }

            switch (ch)
            {
                // A quote opens a quoted cell only as its first character; one in the middle of a
                // cell is kept as text.
                case '"' when cellStart:
                    quoted = true;
                    cellStart = false;
                    break;
                case '\t':
                    NextCell();
                    break;
                case '\r':
                    // A CR LF pair ends a single row, not two.
                    if (i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    NextRow();
                    break;
                case '\n':
                    NextRow();
                    break;
                default:
                    cell.Append(ch);
                    cellStart = false;
                    break;
            }
        }

        // A last row without its line feed still counts, but a trailing one is not a row of its own.
        if (row.Count > 0 || cell.Length > 0 || !cellStart || !text.EndsWith('\n') && !text.EndsWith('\r'))
            NextRow();

        // Every path that reaches here has added at least one row, so Max never sees an empty
        // list; short rows are padded with empty strings.
        var width = rows.Max(r => r.Count);
        return [.. rows.Select(r => r.Concat(Enumerable.Repeat("", width - r.Count)).ToArray())];

        void NextCell()
        {
            row.Add(cell.ToString());
            cell.Clear();
            cellStart = true;
        }

        void NextRow()
        {
            NextCell();
            rows.Add(row);
            row = [];
        }
    }

    /// <summary>Escapes the same way back, for anything the app puts on the clipboard itself.</summary>
    public static string Write(IEnumerable<IEnumerable<string>> rows)
    {
        var text = new StringBuilder();
        foreach (var row in rows)
        {
            // Every row ends in CR LF, so Parse reads the output back as the same rows with no
            // extra empty row.
            text.AppendJoin('\t', row.Select(Quote));
            text.Append("\r\n");
        }

        return text.ToString();
    }

    private static string Quote(string cell) =>
        cell.IndexOfAny(['\t', '\n', '\r', '"']) >= 0 ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;
}
