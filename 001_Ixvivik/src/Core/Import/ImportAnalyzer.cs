using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Import;

// Decisions made from the contents of a spreadsheet. Everything here is pure: it takes what the
// reader found and returns the answer, so the whole of it can be tested against rows instead of
// files.
public static class ImportAnalyzer
{
    // What a cell's text reads as once the language's thousands and decimal separators are read.
    private const NumberStyles NumberText = NumberStyles.AllowLeadingSign
        | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;

    public static string CleanHeader(object? cell)
        => Spaces.Replace(CellConverter.ToText(cell), " ").Trim();

    // Whether a row is a header: every filled cell is short text rather than a value, and no two
    // of them say the same thing.
    public static bool LooksLikeHeader(IReadOnlyList<object?> row)
    {
        var cells = row.Where(c => !CellConverter.IsEmpty(c)).ToList();
        if (cells.Count == 0 || !cells.All(c => c is string))
        {
            return false;
        }
        var texts = cells.Select(c => CellConverter.ToText(c)).ToList();
        if (texts.Any(t => IsNumberText(t) || IsDateText(t) || IsMoneyText(t) || t.Contains('@') || t.Length > 60))
        {
            return false;
        }
        return texts.Distinct(StringComparer.OrdinalIgnoreCase).Count() == texts.Count;
    }

    // The header a sheet was made for is not always the first row: a calendar has a month title
    // above it.
    public static int DetectHeaderRow(SheetData sheet)
    {
        var rows = sheet.Rows;
        // The last row is never tried, so every candidate has at least one row below it for the
        // Max that follows. A sheet with no rows gives a negative bound, the loop does not run,
        // and the result is -1.
        int scan = Math.Min(15, rows.Count - 1);
        for (int i = 0; i < scan; i++)
        {
            var cells = rows[i].Cells;
            if (!LooksLikeHeader(cells))
            {
                continue;
            }

            int filled = Filled(cells);
            int below = rows.Skip(i + 1).Take(5).Select(r => Filled(r.Cells)).Max();
            // A header must be about as wide as the data under it. If the fullest of the next five
            // rows has 5 filled cells, the header needs at least ceil(3.0) = 3.
            if (filled < Math.Ceiling(below * 0.6))
            {
                continue;
            }

            // A row whose words keep turning up in the same columns below it is data, not a header.
            var sample = rows.Skip(i + 1).Take(50)
                .Where(r => !IsRepeatedHeader(r.Cells, cells)).ToList();
            int shared = 0;
            for (int c = 0; c < cells.Length; c++)
            {
                if (CellConverter.IsEmpty(cells[c]))
                {
                    continue;
                }
                string word = CellConverter.ToText(cells[c]);
                if (sample.Any(r => c < r.Cells.Length
                    && string.Equals(CellConverter.ToText(r.Cells[c]), word, StringComparison.OrdinalIgnoreCase)))
                {
                    shared++;
                }
            }
            // Up to half of the header's words may reappear in their columns below. With 4 filled
            // cells, 2 shared still pass and 3 do not.
            if (shared * 2 <= filled)
            {
                return i;
            }
        }
        // -1 means no header was found. Callers treat it as a headerless block.
        return -1;
    }

    // A total row is one or two labels, one of them a total word, beside numbers or formulas.
    public static bool IsTotalRow(IReadOnlyList<object?> cells, bool hasFormula = false)
    {
        var texts = cells.OfType<string>().Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        int count = texts.Count;
        if (count == 0 || count > 2 || !texts.Any(t => TotalWord.IsMatch(t)))
        {
            return false;
        }
        return hasFormula || cells.Any(c => CellConverter.TryNumber(c, out _)
            || c is string s && (IsNumberText(s.Trim()) || IsMoneyText(s)));
    }

    public static bool IsRepeatedHeader(IReadOnlyList<object?> cells, IReadOnlyList<object?>? header)
    {
        if (header is null)
        {
            return false;
        }
        int matching = 0, considered = 0;
        for (int i = 0; i < header.Count; i++)
        {
            if (CellConverter.IsEmpty(header[i]))
            {
                continue;
            }
            considered++;
            if (i < cells.Count && string.Equals(CellConverter.ToText(cells[i]), CellConverter.ToText(header[i]), StringComparison.OrdinalIgnoreCase))
            {
                matching++;
            }
        }
        // At least two header cells, and most of them repeated.
        return considered >= 2 && matching * 10 >= considered * 8;
    }

    private static int Filled(IReadOnlyList<object?> cells) => cells.Count(c => !CellConverter.IsEmpty(c));

    // A row in data that is not data: a total, a section label, a note, or a blank template row.
    private enum RowRole { Data, Total, Section, Note, Blank }

    // Sorts the rows under the header into records and the rest. Totals, notes and trailing
    // template rows are counted and, when skipExtras is set, left out; section labels become the
    // key of the records that follow them when useSections is set.
    public static RowLayout ClassifyRows(IReadOnlyList<SheetRow> rows, int headerIndex, bool skipExtras = true, bool useSections = true)
    {
        // With no header, nothing is removed as a repeated header.
        object?[]? header = headerIndex >= 0 && headerIndex < rows.Count ? rows[headerIndex].Cells : null;
        var body = new List<SheetRow>();
        for (int i = headerIndex + 1; i < rows.Count; i++)
        {
            if (!IsRepeatedHeader(rows[i].Cells, header))
            {
                body.Add(rows[i]);
            }
        }

        var content = body.Select(Content).ToList();
        // A row that carries any formula counts as a total even when its other cells are not
        // numbers.
        var roles = content.Select((cells, i) => IsTotalRow(cells, body[i].Formulas is { Count: > 0 })
            ? RowRole.Total : RowRole.Data).ToArray();

        // Rows beneath the last record that hold only placeholders are template space: kept
        // apart, never combined into a record.
        for (int i = body.Count - 1; i >= 0; i--)
        {
            if (roles[i] == RowRole.Total)
            {
                continue;
            }
            if (!IsTemplateRow(content[i]))
            {
                break;
            }
            roles[i] = RowRole.Blank;
        }

        var filled = content.Select(Filled).ToArray();
        var regular = Enumerable.Range(0, body.Count)
            .Where(i => roles[i] == RowRole.Data && filled[i] >= 2).ToList();
        var singles = new Dictionary<int, (string Text, int At)>();
        // One-cell rows only stand out as labels or notes when records usually fill three or more
        // cells. For filled counts [2, 3, 5], the median is 3.
        if (regular.Count > 0 && Median(regular.Select(i => filled[i])) >= 3)
        {
            for (int i = 0; i < body.Count; i++)
            {
                if (roles[i] == RowRole.Data && filled[i] == 1 && SingleText(content[i]) is var single && single.HasValue)
                {
                    singles[i] = single.Value;
                }
            }
            int lastRegular = regular[^1];
            // Only single texts after the last full record can be notes, and only when they are
            // long or start like a note.
            foreach (var (i, (text, _)) in singles.Where(l => l.Key > lastRegular))
            {
                if (text.Length >= 20 || NoteStart.IsMatch(text))
                {
                    roles[i] = RowRole.Note;
                }
            }
            var sections = singles.Where(l => l.Key < lastRegular && IsSectionLabel(l.Value, regular, content))
                .Select(l => l.Key).ToList();
            // Labels become sections only when there are at most half as many of them as records.
            // Otherwise they are more likely data.
            if (sections.Count > 0 && sections.Count * 2 <= regular.Count)
            {
                foreach (int i in sections)
                {
                    roles[i] = RowRole.Section;
                }
            }
        }

        var kept = new List<SheetRow>(body.Count);
        var template = new List<SheetRow>();
        var keys = new List<string?>(body.Count);
        var labels = new List<string>();
        int totals = 0, notes = 0, blanks = 0;
        string? section = null;
        string? inBlock = null;
        for (int i = 0; i < body.Count; i++)
        {
            var row = body[i];
            // A change of origin starts a new block from a combined sheet, so a section label
            // never carries over from another sheet.
            if (row.Origin != inBlock)
            {
                inBlock = row.Origin;
                section = null;
            }
            switch (roles[i])
            {
                case RowRole.Total:
                    totals++;
                    if (skipExtras) continue;
                    break;
                case RowRole.Note:
                    notes++;
                    if (skipExtras) continue;
                    break;
                case RowRole.Blank:
                    blanks++;
                    template.Add(row);
                    if (skipExtras) continue;
                    break;
                case RowRole.Section:
                    // Labels are collected in their calmed form, once each, ignoring case.
                    string name = ImportNaming.Calm(singles[i].Text);
                    if (!labels.Contains(name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        labels.Add(name);
                    }
                    if (useSections)
                    {
                        // Every record keys to the first spelling seen, so "NORTE" and "Norte"
                        // share one key.
                        section = labels.First(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase));
                        continue;
                    }
                    break;
            }
            kept.Add(row);
            // keys stays parallel to kept: one entry per kept row, null outside any section.
            keys.Add(useSections ? section : null);
        }
        return new RowLayout(kept, keys, labels, totals, notes, blanks) { Template = template };
    }

    // The part of a row that holds data: a first cell that only repeats the row's origin name is
    // taken away.
    private static object?[] Content(SheetRow row)
    {
        // The row is cloned rather than edited, so the row's own cells stay as they were.
        if (row.Origin is null || row.Cells.Length == 0 || row.Cells[0] is not string first || first != row.Origin)
        {
            return row.Cells;
        }
        var cells = (object?[])row.Cells.Clone();
        cells[0] = null;
        return cells;
    }

    // Every filled cell reads as a placeholder: zero or a dash.
    private static bool IsTemplateRow(object?[] cells)
    {
        bool any = false;
        foreach (var cell in cells)
        {
            if (CellConverter.IsEmpty(cell))
            {
                continue;
            }
            any = true;
            // Both a numeric 0 and the typed texts "0" and "-" count as placeholders. Any other
            // value makes the row real.
            if (!(CellConverter.TryNumber(cell, out double number) && number == 0)
                && !(cell is string text && (text.Trim() == "-" || text.Trim() == "0")))
            {
                return false;
            }
        }
        // A row with nothing in it is not a template row.
        return any;
    }

    // The one non-empty cell of a row, so long as it reads as text — a label, rather than
    // another number that would make the row part of the column it sits inside.
    private static (string Text, int At)? SingleText(object?[] cells)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            if (CellConverter.IsEmpty(cells[i]))
            {
                continue;
            }
            // The first filled cell decides: if it is not short text, the row has no label.
            if (cells[i] is not string text || text.Trim().Length is < 1 or > 120)
            {
                return null;
            }
            return (text.Trim(), i);
        }
        return null;
    }

    // A short label is a section when it reads as a heading, or when it sits in a column that
    // no record uses.
    private static bool IsSectionLabel((string Text, int At) label, List<int> regular, List<object?[]> content)
    {
        if (label.Text.Length > 60)
        {
            return false;
        }
        // If calming changes the text (apart from a trailing colon and spaces), the label is
        // written like a heading, and that alone makes it a section.
        if (ImportNaming.Calm(label.Text) != label.Text.TrimEnd(':').Trim())
        {
            return true;
        }
        // Otherwise the label must sit in a column that every record leaves empty or does not
        // reach.
        return regular.All(i => label.At >= content[i].Length || CellConverter.IsEmpty(content[i][label.At]));
    }

    private static double Median(IEnumerable<int> values)
    {
        var ordered = values.OrderBy(v => v).ToList();
        if (ordered.Count == 0)
        {
            return 0;
        }
        int mid = ordered.Count / 2;
        // With an even count, the two middle values are averaged: [2, 3, 4, 6] gives 3.5.
        return ordered.Count % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2.0;
    }

    // Whether a block of rows is filled densely enough to be a table. Without a header it has
    // to have both enough rows and a well-filled grid.
    public static bool LooksLikeTable(int headerIndex, IReadOnlyList<SheetRow> data, IReadOnlyList<int> columns)
    {
        if (data.Count == 0)
        {
            // A header with no rows under it still counts as a table.
            return headerIndex >= 0;
        }
        if (columns.Count == 0)
        {
            return false;
        }
        long filled = 0;
        foreach (var row in data)
        {
            foreach (int column in columns)
            {
                if (column < row.Cells.Length && !CellConverter.IsEmpty(row.Cells[column]))
                {
                    filled++;
                }
            }
        }
        // This is filled cells over the whole grid. 10 rows by 4 columns with 26 filled gives
        // 0.65.
        double density = (double)filled / ((long)data.Count * columns.Count);
        if (headerIndex < 0)
        {
            // Headerless blocks need at least 5 rows and 60% filled. Blocks with a header need
            // only 30%.
            return data.Count >= 5 && density >= 0.6;
        }
        return density >= 0.3;
    }

    // A calendar: at least four header cells name weekdays, and the cells under them are
    // mostly day numbers or dates.
    public static bool IsCalendar(SheetData sheet, int headerIndex)
    {
        if (headerIndex < 0)
        {
            return false;
        }
        var header = sheet.Rows[headerIndex].Cells;
        var days = Enumerable.Range(0, header.Length)
            .Where(c => Tokens(CellConverter.ToText(header[c])) is [var one] && Weekdays.Contains(one)).ToList();
        if (days.Count < 4)
        {
            return false;
        }
        int values = 0, dayNumbers = 0;
        foreach (var row in sheet.Rows.Skip(headerIndex + 1))
        {
            foreach (int c in days)
            {
                if (c < row.Cells.Length && !CellConverter.IsEmpty(row.Cells[c]))
                {
                    values++;
                    // Dates before 1900 are not counted here, and neither are numbers outside 1–31
                    // or with a fraction.
                    if (row.Cells[c] is DateTime || CellConverter.TryNumber(row.Cells[c], out double n) && n == Math.Floor(n) && n is >= 1 and <= 31)
                    {
                        dayNumbers++;
                    }
                }
            }
        }
        // At least 30% of the filled cells under weekday columns must be day-like: 3 of 10 passes.
        return values > 0 && dayNumbers * 10 >= values * 3;
    }

    // Records sitting side by side with an empty column between them come out as separate
    // sheets, unless the blocks turn out to be one table cut at the gap.
    public static IReadOnlyList<SheetData> SplitSideBySide(SheetData sheet)
    {
        // A column counts as filled if any row has something in it. Runs of filled columns are the
        // candidate blocks.
        var filled = new bool[sheet.Width];
        foreach (var row in sheet.Rows)
        {
            for (int c = 0; c < Math.Min(sheet.Width, row.Cells.Length); c++)
            {
                if (!CellConverter.IsEmpty(row.Cells[c]))
                {
                    filled[c] = true;
                }
            }
        }
        var runs = new List<(int From, int To)>();
        for (int c = 0; c < sheet.Width; c++)
        {
            if (!filled[c])
            {
                continue;
            }
            int from = c;
            while (c + 1 < sheet.Width && filled[c + 1])
            {
                c++;
            }
            runs.Add((from, c));
        }
        // A calendar's weekday columns are kept together even where a gap splits them.
        if (runs.Count < 2 || IsCalendar(sheet, DetectHeaderRow(sheet)))
        {
            return [sheet];
        }

        var bands = new List<(int From, int To)> { runs[0] };
        for (int i = 1; i < runs.Count; i++)
        {
            var last = bands[^1];
            if (IsSeparateTable(sheet, last, runs[i]))
            {
                bands.Add(runs[i]);
            }
            else
            {
                // Runs that do not prove separate are joined into the previous band, empty gap
                // included.
                bands[^1] = (last.From, runs[i].To);
            }
        }
        if (bands.Count == 1)
        {
            return [sheet];
        }

        var parts = new List<SheetData>();
        for (int i = 0; i < bands.Count; i++)
        {
            // The first band keeps the sheet's own name. Later bands are renamed below.
            var part = Slice(sheet, bands[i].From, bands[i].To, sheet.Name);
            if (i > 0)
            {
                // A block that has a header is named after its first header cell; one that has
                // none keeps the sheet's name with its position.
                int header = DetectHeaderRow(part);
                string word = header < 0 ? "" : CleanHeader(part.Rows[header].Cells
                    .FirstOrDefault(c => !CellConverter.IsEmpty(c)));
                part = part with { Name = word.Length > 0 ? ImportNaming.Plural(word) : $"{sheet.Name} ({i + 1})" };
            }
            parts.Add(part);
        }
        return parts;
    }

    // Two blocks are separate tables when each has its own header and data, and they do not
    // start and end on the same rows.
    private static bool IsSeparateTable(SheetData sheet, (int From, int To) left, (int From, int To) right)
    {
        // A block one column wide is never treated as a table of its own.
        if (left.To == left.From || right.To == right.From)
        {
            return false;
        }
        var first = Slice(sheet, left.From, left.To, sheet.Name);
        var second = Slice(sheet, right.From, right.To, sheet.Name);
        int headerFirst = DetectHeaderRow(first);
        int headerSecond = DetectHeaderRow(second);
        if (headerFirst < 0 || headerSecond < 0)
        {
            return false;
        }
        int dataFirst = first.Rows.Count - headerFirst - 1;
        int dataSecond = second.Rows.Count - headerSecond - 1;
        if (dataFirst < 1 || dataSecond < 1)
        {
            return false;
        }

        bool sameStart = first.Rows[headerFirst].Number == second.Rows[headerSecond].Number;
        // The bottom rows may differ by up to a fifth of the longer block's records, and never by
        // less than 2. With 30 and 12 rows the allowance is 6. With 5 and 4 rows it is 2.
        int allowance = Math.Max(2, Math.Max(dataFirst, dataSecond) / 5);
        return sameStart
            ? Math.Abs(first.Rows[^1].Number - second.Rows[^1].Number) > allowance
            : true;
    }

    private static SheetData Slice(SheetData sheet, int from, int to, string name)
    {
        int width = to - from + 1;
        var rows = new List<SheetRow>();
        foreach (var row in sheet.Rows)
        {
            // Rows too short to reach the slice are left out.
            if (from >= row.Cells.Length)
            {
                continue;
            }
            var cells = new object?[width];
            Array.Copy(row.Cells, from, cells, 0, Math.Min(width, row.Cells.Length - from));
            var formulas = ExcelFormulas.Remap(row.Formulas,
                c => c >= from && c < from + width ? c - from : null);
            // A row with no values inside the slice is dropped, unless a formula still falls in
            // it.
            if (cells.All(CellConverter.IsEmpty) && formulas is null)
            {
                continue;
            }
            // The origin travels with the row.
            rows.Add(new SheetRow(row.Number, cells)
            {
                Origin = row.Origin,
                Formulas = formulas,
            });
        }
        // Formats are read per source column so they stay aligned with the slice's columns.
        // FirstColumn keeps the offset into the original sheet.
        var formats = Enumerable.Range(from, width).Select(sheet.FormatOf).ToList();
        return new SheetData(name, rows, width)
        {
            Hidden = sheet.Hidden,
            Formats = formats,
            Source = sheet.SourceName,
            FirstColumn = sheet.FirstColumn + from,
        };
    }

    // Groups of sheets whose headers name mostly the same columns, so they can be combined.
    public static IReadOnlyList<IReadOnlyList<int>> FindSameColumnGroups(IReadOnlyList<SheetData> sheets)
    {
        var keys = sheets.Select(HeaderKeys).ToList();
        var taken = new bool[sheets.Count];
        var groups = new List<IReadOnlyList<int>>();
        for (int i = 0; i < sheets.Count; i++)
        {
            // Grouping is greedy. Each later sheet is compared with the first sheet of the group
            // only, and a sheet joins at most one group.
            if (taken[i] || keys[i] is not { } mine)
            {
                continue;
            }
            var group = new List<int> { i };
            for (int j = i + 1; j < sheets.Count; j++)
            {
                // A sheet that fits no earlier sheet is left free to start its own group.
                if (!taken[j] && keys[j] is { } other && Similar(mine, other))
                {
                    group.Add(j);
                }
            }
            // A sheet with nothing alike is not reported as a group.
            if (group.Count >= 2)
            {
                foreach (int member in group)
                {
                    taken[member] = true;
                }
                groups.Add(group);
            }
        }
        return groups;
    }

    private static HashSet<string>? HeaderKeys(SheetData sheet)
    {
        if (sheet.Hidden)
        {
            return null;
        }
        int header = DetectHeaderRow(sheet);
        // Hidden sheets, sheets without a header or data row, and calendars never join a group.
        if (header < 0 || sheet.Rows.Count - header - 1 < 1 || IsCalendar(sheet, header))
        {
            return null;
        }
        var keys = sheet.Rows[header].Cells.Select(c => MatchKey(CleanHeader(c)))
            .Where(k => k.Length > 0).ToHashSet();
        // A header with fewer than two usable words is too thin to compare.
        return keys.Count < 2 ? null : keys;
    }

    // Three quarters of all the header words shared.
    private static bool Similar(HashSet<string> first, HashSet<string> second)
        => first.Intersect(second).Count() * 4 >= first.Union(second).Count() * 3;

    // The name of the column that says which sheet a combined row came from.
    public static string OriginColumnName(IEnumerable<string> sheetNames)
    {
        var names = sheetNames.ToList();
        if (names.All(n => Tokens(n).Any(Months.Contains)))
        {
            return Loc.T("Mes");
        }
        // Every name must be a whole number from 1990 to 2100.
        if (names.All(n => int.TryParse(n.Trim(), out int year) && year >= 1990 && year <= 2100))
        {
            return Loc.T("Año");
        }
        return Loc.T("Hoja");
    }

    public static bool IsMonthName(string text)
    {
        string[] words = Tokens(text);
        return words.Length == 1 && Months.Contains(words[0]);
    }

    // One sheet made of several: the first column names the sheet each row came from, and
    // columns with the same header are lined up under one another.
    public static SheetData Combine(IReadOnlyList<SheetData> sheets, string name, string originColumn)
    {
        var headers = new List<string>();
        var formats = new List<NumberFormatHint> { NumberFormatHint.None };
        var positions = new Dictionary<string, int>();
        var sources = new List<(SheetData Sheet, int Header, int[] Map)>();
        foreach (var sheet in sheets)
        {
            // A sheet without a detected header uses its first row as header. Each sheet is
            // expected to hold at least one row.
            int headerIndex = Math.Max(0, DetectHeaderRow(sheet));
            var header = sheet.Rows[headerIndex].Cells;
            var map = new int[sheet.Width];
            for (int c = 0; c < sheet.Width; c++)
            {
                string title = c < header.Length ? CleanHeader(header[c]) : "";
                // Untitled columns are keyed by position, so they line up with the same position
                // in other sheets.
                string key = title.Length > 0 ? MatchKey(title) : "#" + c;
                if (!positions.TryGetValue(key, out int position))
                {
                    // Combined positions start at 1, because column 0 holds the origin name. The
                    // format of the first sheet to bring a column wins.
                    position = headers.Count + 1;
                    headers.Add(title);
                    formats.Add(sheet.FormatOf(c));
                    positions[key] = position;
                }
                map[c] = position;
            }
            sources.Add((sheet, headerIndex, map));
        }

        int width = headers.Count + 1;
        var top = new object?[width];
        top[0] = originColumn;
        for (int c = 0; c < headers.Count; c++)
        {
            top[c + 1] = headers[c].Length > 0 ? headers[c] : null;
        }
        // The header row takes its row number from the first sheet, so sheets must not be empty.
        var rows = new List<SheetRow> { new SheetRow(sources[0].Sheet.Rows[sources[0].Header].Number, top) };
        foreach (var (sheet, headerIndex, map) in sources)
        {
            foreach (var row in sheet.Rows.Skip(headerIndex + 1))
            {
                var cells = new object?[width];
                cells[0] = sheet.Name;
                // Cells beyond the width of their own sheet are not carried over.
                for (int c = 0; c < Math.Min(map.Length, row.Cells.Length); c++)
                {
                    cells[map[c]] = row.Cells[c];
                }
                rows.Add(new SheetRow(row.Number, cells)
                {
                    Origin = sheet.Name,
                    Formulas = ExcelFormulas.Remap(row.Formulas, c => c < map.Length ? map[c] : null),
                });
            }
        }
        return new SheetData(name, rows, width) { Formats = formats };
    }

    // A cell's text with case and accents set aside, so that two cells that say the same thing
    // match.
    public static string MatchKey(object? cell)
    {
        string text = CellConverter.ToText(cell);
        // keepSymbols splits only on spaces, so "n°" and "n" stay different keys.
        return text.Length == 0 ? "" : string.Join(' ', Tokens(text, keepSymbols: true));
    }

    public static IReadOnlySet<string> KeySet(IEnumerable<object?> cells)
        => cells.Select(MatchKey).Where(k => k.Length > 0).ToHashSet();

    public static LinkMatch Match(IReadOnlyList<object?> cells, IReadOnlySet<string> targetKeys)
    {
        var mine = cells.Select(MatchKey).Where(k => k.Length > 0).ToHashSet();
        return new LinkMatch(mine.Count, mine.Count(targetKeys.Contains));
    }

    // A column whose values are nearly all different from one another looks like what a key is
    // made of. The threshold has to be high.
    public static bool IsMostlyUnique(IReadOnlyList<object?> cells)
    {
        var keys = cells.Select(MatchKey).Where(k => k.Length > 0).ToList();
        // At least 90% distinct: 20 keys need 18 different values.
        return keys.Count > 0 && keys.Distinct().Count() * 10 >= keys.Count * 9;
    }

    // Whether a text column has many different values that still repeat often enough to be
    // things referred to more than once.
    public static bool LooksLikeRepeatedEntity(IReadOnlyList<object?> cells)
    {
        var values = cells.Where(c => c is string s && !string.IsNullOrWhiteSpace(s))
            .Select(MatchKey).ToList();
        // Fewer than 12 text values is too few to judge.
        if (values.Count < 12)
        {
            return false;
        }
        int distinct = values.Distinct().Count();
        // More than 10 distinct values, each repeating on average at least once in three. For
        // example, 30 values with 20 distinct gives 60 <= 60.
        return distinct > 10 && distinct * 3 <= values.Count * 2;
    }

    // Header words that mean a number is being referred to rather than added up.
    public static bool IsIdHeader(string header)
        => Tokens(header).Any(IdWords.Contains);

    public static InferredColumn Infer(string header, IReadOnlyList<object?> cells,
        NumberFormatHint format = NumberFormatHint.None, bool moneyContext = false)
    {
        var values = cells.Where(c => !CellConverter.IsEmpty(c)).Select(c => c!).ToList();
        // A column with no filled cells is text.
        string key = values.Count == 0 ? "text" : DetectKey(header, values, format, moneyContext);
        return new InferredColumn(key, ConfigFor(key, cells));
    }

    // Examines every column of a table. Once some column turns out to be money, the columns
    // whose header holds a weak money word are read again with that in mind.
    public static IReadOnlyList<InferredColumn> InferAll(
        IReadOnlyList<(string Header, IReadOnlyList<object?> Cells, NumberFormatHint Format)> columns)
    {
        var first = columns.Select(c => Infer(c.Header, c.Cells, c.Format)).ToList();
        if (!first.Any(c => c.TypeKey == "currency"))
        {
            return first;
        }
        // Only columns with a weak money word are inferred again. The rest keep their first
        // answer.
        return columns.Select((c, i) => Tokens(c.Header).Any(WeakMoneyWords.Contains)
            ? Infer(c.Header, c.Cells, c.Format, moneyContext: true)
            : first[i]).ToList();
    }

    private static string DetectKey(string header, List<object> values, NumberFormatHint format, bool moneyContext)
    {
        // Majority rather than all, so one stray cell cannot decide a column. Smaller columns
        // ask for all of it.
        bool Mostly(int matching) => matching == values.Count
            || (values.Count >= 5 && matching > 0 && matching * 10 >= values.Count * 9);

        string[] words = Tokens(header);

        // Checked ahead of the date test: a value formatted as a time would otherwise read as a
        // date.
        bool timeWord = words.Any(TimeWords.Contains);
        // A time word in the header triggers the time check even when no cell is a TimeSpan.
        if (values.Any(v => v is TimeSpan) || timeWord)
        {
            int times = values.Count(v => v is TimeSpan
                || v is string s && IsTimeText(s.Trim()));
            if (Mostly(times))
            {
                return "time";
            }
        }

        // Unlike the other tests, this needs every value, so a single stray cell makes the column
        // something else.
        if (values.All(v => IsBoolLike(v) || IsMark(v)))
        {
            return "boolean";
        }

        if (Mostly(values.Count(IsDateLike)))
        {
            return "date";
        }

        // Under a date word, serial numbers are dates that were never formatted as such.
        bool dateWord = words.Any(DateWords.Contains);
        if (dateWord && Mostly(values.Count(v => CellConverter.TryNumber(v, out double d) && CellConverter.IsSerialDate(d))))
        {
            return "date";
        }

        // Whether every value is a number, with a currency symbol counting.
        var numbers = values.Where(v => IsNumberLike(v) || (v is string s && IsMoneyText(s))).ToList();
        if (Mostly(numbers.Count))
        {
            if (format == NumberFormatHint.Currency)
            {
                return "currency";
            }
            // A percent format never reads as money.
            if (format != NumberFormatHint.Percent)
            {
                // "total", "subtotal", "valor", "neto", "bruto" name money only when another
                // column is already known to be money, and never beside a unit word.
                bool weakMoney = WeakMoneyWords.Any(words.Contains) && !words.Any(UnitWords.Contains);

                if (words.Any(MoneyWords.Contains)
                    || numbers.Any(v => v is string s && IsMoneyText(s))
                    || (weakMoney && moneyContext))
                {
                    return "currency";
                }
            }
            // A number is an amount unless the header says it is an id.
            if (format == NumberFormatHint.Percent || !words.Any(IdWords.Contains))
            {
                // Below 9e15, integral doubles are exact, since 2^53 is about 9.007e15. Larger or
                // fractional values make the column decimal.
                return numbers.All(v => TryAsDouble(v, out double n) && n == Math.Floor(n) && Math.Abs(n) < 9e15)
                    ? "integer" : "decimal";
            }
        }

        var texts = values.Select(v => CellConverter.ToText(v)).ToList();

        if (Mostly(texts.Count(typed => EmailPattern.IsMatch(typed))))
        {
            return "email";
        }

        int distinct = texts.Distinct(StringComparer.OrdinalIgnoreCase).Count();

        // At most ten short answers: a choice when they repeat enough, or when the header is a
        // status or category word and something repeats.
        if (distinct <= 10 && texts.All(typed => typed.Length <= 40))
        {
            // At least 4 values, each appearing twice on average: 8 cells with 4 distinct values
            // is a choice.
            if (texts.Count >= 4 && distinct * 2 <= texts.Count)
            {
                return "choice";
            }
            // With a status or category word, one repeat among two or more values is enough.
            if (texts.Count >= 2 && distinct < texts.Count && words.Any(ChoiceWords.Contains))
            {
                return "choice";
            }
        }
        return "text";
    }

    // The saved configuration of a column as read from its own cells. Text columns keep their
    // longest cell rounded up to tens, within bounds; choices keep their distinct values.
    public static string? ConfigFor(string typeKey, IReadOnlyList<object?> cells)
    {
        switch (typeKey)
        {
            case "text":
                int longest = cells
                    .Where(c => !CellConverter.IsEmpty(c))
                    .Select(c => CellConverter.ToText(c).Length)
                    .DefaultIfEmpty(0).Max();
                // The cap is rounded up to tens and kept between 120 and 10000. A longest of 135
                // gives 140. A longest of 50 gives 120, the default, which is saved as no config.
                int cap = Math.Clamp(((longest + 9) / 10) * 10, 120, 10000);
                return cap == 120 ? null : JsonSerializer.Serialize(new { max = cap });

            case "choice":
                var options = cells.Where(c => !CellConverter.IsEmpty(c))
                    .Select(c => CellConverter.ToText(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(200)
                    .ToList();
                return JsonSerializer.Serialize(new { options });

            case "currency":
                // Currency always gets "$", whatever mark the cells used.
                return JsonSerializer.Serialize(new { symbol = "$" });

            default:
                return null;
        }
    }

    // How many filled cells a column's type refuses.
    public static int CountMismatches(string typeKey, string configJson, IReadOnlyList<object?> cells)
    {
        var type = DataTypeRegistry.Create(typeKey, configJson);
        int mismatches = 0;
        foreach (var cell in cells)
        {
            if (!CellConverter.IsEmpty(cell) && !CellConverter.ToStored(cell, type).Ok)
            {
                mismatches++;
            }
        }
        return mismatches;
    }

    // How many cells in a column carry a formula error instead of a value, and the code of the
    // first of them.
    public static (int Count, string? FirstCode) CountErrors(IReadOnlyList<object?> cells)
    {
        int count = 0;
        string? first = null;
        foreach (var cell in cells)
        {
            if (cell is ExcelError error)
            {
                count++;
                // The first error in cell order gives the code. Later ones are only counted.
                first ??= error.Code;
            }
        }
        return (count, first);
    }

    // Whether any date in the column carries a time of day.
    public static bool HasTimeOfDay(IReadOnlyList<object?> cells)
        => cells.Any(c => c is DateTime d && d.Year >= 1900 && d.TimeOfDay != TimeSpan.Zero);

    // First distinct values of a column, joined for the review screen.
    public static string Examples(IReadOnlyList<object?> cells)
    {
        var values = cells.Where(c => !CellConverter.IsEmpty(c))
            .Select(c => CellConverter.ToText(c))
            .Distinct().Take(3).ToList();
        if (values.Count == 0)
        {
            return Loc.T("Sin datos");
        }

        string joined = Loc.F("Ej.: {0}", string.Join(", ", values));
        // 67 characters plus the ellipsis keep the text within the 70 limit.
        return joined.Length <= 70 ? joined : joined[..67] + "…";
    }

    private static bool IsBoolLike(object v)
        => v is bool || v is string s && BoolWords.Contains(s.Trim());

    private static bool IsMark(object v)
        => v is string s && MarkWords.Contains(s.Trim());

    private static bool IsDateLike(object v)
        => v is DateTime d && d.Year >= 1900 || v is string s && IsDateText(s.Trim());

    private static bool IsNumberLike(object v)
        => CellConverter.TryNumber(v, out _) || v is string s && IsNumberText(s.Trim());

    private static bool IsDateText(string text)
        => DateShape.IsMatch(text) && DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out _);

    private static bool IsTimeText(string text)
    {
        var match = TimeText.Match(text);
        if (!match.Success)
        {
            return false;
        }
        // The pattern allows only digits here, so the parse cannot fail. The range check below
        // rejects times like 25:00 or 10:75.
        int hours = int.Parse(match.Groups["h"].Value, CultureInfo.InvariantCulture);
        int minutes = match.Groups["m"].Success ? int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture) : 0;
        // Hours run 0–23 and minutes 0–59. "8 hs" reads as 8:00.
        return hours <= 23 && minutes <= 59;
    }

    // A number typed with zeros in front of it is a code, not a number.
    private static bool IsNumberText(string text)
        => !LeadingZero.IsMatch(text)
            && double.TryParse(text, NumberText, CultureInfo.CurrentCulture, out double value)
            && double.IsFinite(value);

    private static bool IsMoneyText(string text)
    {
        if (!MoneyMark.IsMatch(text))
        {
            return false;
        }
        string bare = MoneyMark.Replace(text.Trim(), "").Trim();
        // In "-$ 5" the mark pattern also eats the leading minus, so it is put back before
        // parsing.
        if (text.TrimStart().StartsWith('-') && !bare.StartsWith('-'))
        {
            bare = "-" + bare;
        }
        return bare.Length > 0
            && double.TryParse(bare, NumberText, CultureInfo.CurrentCulture, out double value)
            && double.IsFinite(value);
    }

    // The text of an amount without its currency mark, keeping a leading minus.
    public static string StripMoney(string text)
    {
        bool negative = text.TrimStart().StartsWith('-');
        string bare = MoneyMark.Replace(text.Trim(), "").Trim();
        return !negative || bare.StartsWith('-') ? bare : "-" + bare;
    }

    private static bool TryAsDouble(object v, out double value)
    {
        if (CellConverter.TryNumber(v, out value))
        {
            return true;
        }
        if (v is string s)
        {
            return double.TryParse(s.Trim(), NumberText, CultureInfo.CurrentCulture, out value);
        }
        value = 0;
        return false;
    }

    // Lower-case words with accents removed. Split on anything but letters and digits, or only
    // on spaces when symbols are kept.
    private static string[] Tokens(string text, bool keepSymbols = false)
    {
        var folded = new StringBuilder();
        // Decomposing and dropping combining marks turns "Año" into "ano" and "Miércoles" into
        // "miercoles", which matches the word lists.
        foreach (char c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                folded.Append(char.ToLowerInvariant(c));
            }
        }
        // Without symbols, "Fecha/Vto." splits into "fecha" and "vto".
        string separator = keepSymbols ? @"\s+" : "[^a-z0-9]+";
        return Regex.Split(folded.ToString(), separator).Where(t => t.Length > 0).ToArray();
    }

    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    private static readonly Regex DateShape = new(
        @"^\d{1,4}[/\-.]\d{1,2}[/\-.]\d{1,4}$", RegexOptions.Compiled);
    /// <summary>
    /// "0123" and "-05" are caught, while "0", "0.5" and "0,5" are not, because a digit must follow
    /// the zero.
    /// </summary>
    private static readonly Regex LeadingZero = new(@"^[+-]?0\d", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    private static readonly Regex TimeText = new(
        @"^(?<h>\d{1,2})[:.](?<m>\d{2})(:\d{2})?\s*(hs?|hrs)?\.?$|^(?<h>\d{1,2})\s*(hs|hrs)\.?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex NoteStart = new(
        @"^\s*(\(?\*|nota|obs|fuente|aclaraci|importante|actualizad|ref)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly HashSet<string> BoolWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "si", "sí", "no", "true", "false", "verdadero", "falso", "yes",
    };

    private static readonly HashSet<string> MarkWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "x", "✓", "✔", "√", "ok",
    };

    // Words that mean a number is being referred to rather than added up.
    private static readonly HashSet<string> IdWords = new()
    {
        "tel", "telefono", "celular", "cel", "whatsapp", "wsp",
        "dni", "cuit", "cuil", "documento", "doc",
        "codigo", "cod", "sku", "cp", "zip", "postal",
        "id", "nro", "n", "numero", "num", "legajo", "factura",
        "comprobante", "remito", "ticket", "pedido", "expediente",
        "lote", "serie", "patente", "cbu", "cuenta", "ano", "anio", "year", "afiliado",
        "order",
    };

    private static readonly HashSet<string> MoneyWords = new()
    {
        "precio", "precios", "monto", "importe", "costo", "coste", "saldo",
        "sueldo", "salario", "ingreso", "ingresos", "gasto", "gastos", "pago", "pagos",
        "deuda", "tarifa", "honorario", "honorarios", "sena", "anticipo",
        "adelanto", "cuota", "cuotas", "abono", "haber", "debe", "iva", "alquiler",
        "expensas", "comision", "propina", "facturado",
        "price", "amount", "cost", "salary", "revenue", "balance", "fee",
    };

    // Words that name money once something else in the table is already known to be money.
    private static readonly HashSet<string> WeakMoneyWords = new()
    {
        "total", "subtotal", "valor", "neto", "bruto",
    };

    // Words that say a column is counted in something other than money.
    private static readonly HashSet<string> UnitWords = new()
    {
        "km", "kms", "kg", "kgs", "kilo", "kilos", "gr", "grs", "gramos",
        "lt", "lts", "litro", "litros", "ml", "cc", "m", "mts", "metro", "metros",
        "m2", "m3", "cm", "mm", "hs", "hora", "horas", "min", "minutos",
        "dias", "dia", "semanas", "meses", "unidades", "unidad", "u", "un",
        "unid", "cant", "cantidad", "piezas", "bultos", "cajas",
        "porcentaje", "porc", "pct",
        "nota", "notas", "puntos", "puntaje", "edad", "peso", "altura", "consumo",
    };

    // Header words that name a column of times of day.
    private static readonly HashSet<string> TimeWords = new()
    {
        "hora", "horas", "horario", "hs", "entrada", "salida", "inicio", "fin",
        "desde", "hasta", "llegada", "partida",
    };

    private static readonly HashSet<string> DateWords = new()
    {
        "fecha", "fec", "vencimiento", "vto", "nacimiento", "emision",
    };

    private static readonly HashSet<string> Months = new()
    {
        "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio",
        "agosto", "septiembre", "setiembre", "octubre", "noviembre", "diciembre",
        "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "sept", "set",
        "oct", "nov", "dic", "january", "february", "march", "april", "june", "july",
        "august", "september", "october", "november", "december",
        "jan", "apr", "aug", "dec",
    };

    /// <summary>
    /// The match is anchored at the start, so "Subtotal" and "Totales" count, while "Pago total"
    /// does not.
    /// </summary>
    private static readonly Regex TotalWord = new(
        @"^\s*(sub\s*-?\s*)?totale?s?\b|^\s*suma\b|^\s*total\s*general\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The mark may sit in front, after an optional minus, or at the end.
    /// </summary>
    private static readonly Regex MoneyMark = new(
        @"^\s*-?\s*(US\$|U\$S|\$|€|ARS|USD|EUR)\s*|\s*(\$|€|ARS|USD|EUR)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Header words that say a column holds one of a few named answers.
    private static readonly HashSet<string> ChoiceWords = new()
    {
        "estado", "estados", "status", "situacion", "etapa", "fase", "tipo",
        "categoria", "rubro", "prioridad", "nivel", "clase", "segmento", "zona", "region",
        "canal", "medio", "forma", "metodo", "turno", "area",
    };

    private static readonly HashSet<string> Weekdays = new()
    {
        "lunes", "martes", "miercoles", "jueves", "viernes", "sabado", "domingo",
        "lun", "mar", "mie", "jue", "vie", "sab", "dom",
        "monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday",
        "mon", "tue", "wed", "thu", "fri", "sat", "sun",
    };
}
