using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixvivik.Core.Import;

/// <summary>
/// CSV is untyped: every cell arrives as text. Here the shapes in common use — plain numbers,
/// European amounts, day-first and US dates — are told apart by looking at more than one cell:
/// the decimal mark across all of them, the order of a date's parts across its column.
/// </summary>
public static class CsvTyping
{
    private static readonly Regex MoneyMark = new(@"^\s*(?<neg>-)?\s*(US\$|U\$S|\$|€|ARS|USD|EUR)\s*|\s*(\$|€|ARS|USD|EUR)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Plain = new(@"^[-+]?\d[\d.,]*$", RegexOptions.Compiled);
    private static readonly Regex Comma = new(@"^[-+]?(\d{1,3}(\.\d{3})+|\d+)(,\d+)?$", RegexOptions.Compiled);
    private static readonly Regex Dot = new(@"^[-+]?(\d{1,3}(,\d{3})+|\d+)(\.\d+)?$", RegexOptions.Compiled);
    private static readonly Regex LeadingZero = new(@"^[-+]?0\d", RegexOptions.Compiled);
    private static readonly Regex DateParts = new(@"^(?<a>\d{1,2})[/.\-](?<b>\d{1,2})[/.\-](?<y>\d{2}|\d{4})(\s+(?<h>\d{1,2}):(?<mi>\d{2})(:(?<s>\d{2}))?)?$", RegexOptions.Compiled);
    private static readonly Regex IsoDate = new(@"^\d{4}-\d{2}-\d{2}([ T]\d{2}:\d{2}(:\d{2})?)?$", RegexOptions.Compiled);

    private enum DateOrder { Unknown, DayFirst, MonthFirst, Mixed }

    /// <summary>
    /// Retypes the text cells of loaded rows in place — a <c>"1,234.56"</c> becomes a number and
    /// a date a date — and reports, per column, whether a currency or a percent marked the
    /// majority of its numbers: knowledge CSV does not carry. Cells that were not text are left
    /// as they are.
    /// </summary>
    public static IReadOnlyList<NumberFormatHint> Apply(IReadOnlyList<SheetRow> rows, int width, CultureInfo culture)
    {
        var decimalComma = DecimalCommaFor(rows, culture);
        var orders = new DateOrder[width];
        for (var column = 0; column < width; column++)
            orders[column] = DateOrderOf(rows, column, culture);

        var numbers = new int[width];
        var currency = new int[width];
        var percent = new int[width];
        foreach (var row in rows)
            for (var column = 0; column < Math.Min(width, row.Cells.Length); column++)
            {
                // Cells already typed, and blank ones, are left as they are and are not counted.
                if (row.Cells[column] is not string text || string.IsNullOrWhiteSpace(text))
                    continue;
                var trimmed = text.Trim();
                // Numbers are tried first, so a cell that reads as both a number and a date
                // becomes a number.
                if (TryAmount(trimmed, decimalComma, out var number, out var hint))
                {
                    row.Cells[column] = number;
                    numbers[column]++;
                    if (hint == NumberFormatHint.Currency) currency[column]++;
                    if (hint == NumberFormatHint.Percent) percent[column]++;
                }
                else if (TryDate(trimmed, orders[column], culture, out var date))
                {
                    row.Cells[column] = date;
                }
            }

        var hints = new NumberFormatHint[width];
        for (var column = 0; column < width; column++)
            if (numbers[column] > 0)
                hints[column] = currency[column] * 2 > numbers[column]
                    ? NumberFormatHint.Currency
                    : percent[column] * 2 > numbers[column] ? NumberFormatHint.Percent : NumberFormatHint.None;
        return hints;
    }

    /// <summary>
    /// Whether the data's decimal mark is a comma, counted across every cell alike rather than
    /// per value, which would let one <c>1.500</c> turn the others into thousands. Where the
    /// data leaves it even, the culture decides.
    /// </summary>
    public static bool DecimalCommaFor(IReadOnlyList<SheetRow> rows, CultureInfo culture)
    {
        var comma = 0;
        var dot = 0;
        foreach (var row in rows)
            foreach (var cell in row.Cells)
            {
                if (cell is not string text)
                    continue;
                var bare = Bare(text, out _);
                if (!Plain.IsMatch(bare))
                    continue;
                var lastComma = bare.LastIndexOf(',');
                var lastDot = bare.LastIndexOf('.');
                // With both marks present, the one that comes last is the decimal mark: in 1.234,5
                // the comma is the decimal mark.
                if (lastComma >= 0 && lastDot >= 0) { if (lastComma > lastDot) comma++; else dot++; }
                else if (lastComma >= 0 && Role(bare, ',') is { } c) { if (c) comma++; else dot++; }
                else if (lastDot >= 0 && Role(bare, '.') is { } d) { if (d) dot++; else comma++; }
            }
        // With equal counts, including no separators at all, the culture's decimal separator
        // decides.
        return comma == dot ? culture.NumberFormat.NumberDecimalSeparator == "," : comma > dot;
    }

    /// <summary>
    /// Whether the only kind of separator in a number is its decimal mark: twice over it can
    /// only group thousands; followed by other than three digits, or after a zero, nothing or
    /// more than three digits, it is a decimal; otherwise it could be either.
    /// </summary>
    private static bool? Role(string value, char separator)
    {
        if (value.Count(ch => ch == separator) > 1)
            return false;
        var at = value.IndexOf(separator);
        var digits = value.Length - at - 1;
        var head = value[..at].TrimStart('-', '+');
        // For example "1,5" and "0,500" give true, "1,500" gives null and "1,500,000" gives false.
        return digits != 3 || head is "0" or "" || head.Length > 3 ? true : null;
    }

    private static bool TryAmount(string text, bool decimalComma, out double number, out NumberFormatHint hint)
    {
        number = 0;
        var bare = Bare(text, out hint);
        // A leading zero such as 007 marks a code, so the text stays text.
        if (!Plain.IsMatch(bare) || LeadingZero.IsMatch(bare))
            return false;
        if (bare.Count(char.IsDigit) > 15)
            return false; // Keys, barcodes and account numbers are not amounts.
        // This rejects grouping that does not fit the chosen mark, such as 1,234.5 when the
        // decimal mark is a comma.
        if (!(decimalComma ? Comma : Dot).IsMatch(bare))
            return false;

        var normalized = decimalComma ? bare.Replace(".", "").Replace(',', '.') : bare.Replace(",", "");
        if (!double.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out number) || !double.IsFinite(number))
            return false;
        // This puts back a minus that sat before a currency mark when the parsed value came out
        // positive.
        if (text.TrimStart().StartsWith('-') && number > 0)
            number = -number;
        return true;
    }

    /// <summary>
    /// The number without its percent sign or currency marks, with which of them it carried; a
    /// minus in front of a currency mark stays with the number.
    /// </summary>
    private static string Bare(string text, out NumberFormatHint hint)
    {
        var bare = text.Trim();
        hint = NumberFormatHint.None;
        if (bare.EndsWith('%'))
        {
            hint = NumberFormatHint.Percent;
            // A percent sign is taken off before any currency mark is looked for, so a cell gets
            // only one hint.
            return bare[..^1].TrimEnd();
        }

        if (MoneyMark.IsMatch(bare))
        {
            hint = NumberFormatHint.Currency;
            var negative = bare.StartsWith('-');
            bare = MoneyMark.Replace(bare, "").Trim();
            if (negative && !bare.StartsWith('-'))
                bare = "-" + bare;
        }

        return bare;
    }

    private static DateOrder DateOrderOf(IReadOnlyList<SheetRow> rows, int column, CultureInfo culture)
    {
        var dayFirst = false;
        var monthFirst = false;
        foreach (var row in rows)
        {
            if (column >= row.Cells.Length || row.Cells[column] is not string text)
                continue;
            var match = DateParts.Match(text.Trim());
            if (!match.Success)
                continue;
            var a = int.Parse(match.Groups["a"].Value, CultureInfo.InvariantCulture);
            var b = int.Parse(match.Groups["b"].Value, CultureInfo.InvariantCulture);
            // A first part above 12 can only be a day, and a second part above 12 can only be a
            // day too; seeing both in one column makes its order Mixed.
            if (a > 12) dayFirst = true;
            if (b > 12) monthFirst = true;
        }

        return dayFirst && monthFirst
            ? DateOrder.Mixed
            : dayFirst ? DateOrder.DayFirst : monthFirst ? DateOrder.MonthFirst
                : culture.DateTimeFormat.ShortDatePattern.TrimStart().StartsWith('M') ? DateOrder.MonthFirst : DateOrder.DayFirst; // Where the column leaves it open, the culture's own says.
    }

    private static bool TryDate(string text, DateOrder order, CultureInfo culture, out DateTime date)
    {
        date = default;
        if (IsoDate.IsMatch(text)) // Unambiguous whatever the column says: ISO wins there.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

        var match = DateParts.Match(text);
        // In a Mixed column no date in the a/b/y form is converted, since its order cannot be
        // trusted.
        if (!match.Success || order is DateOrder.Unknown or DateOrder.Mixed)
            return false;
        var a = int.Parse(match.Groups["a"].Value, CultureInfo.InvariantCulture);
        var b = int.Parse(match.Groups["b"].Value, CultureInfo.InvariantCulture);
        var year = int.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture);
        // A two-digit year is widened by the culture's calendar, following its two-digit-year
        // rule.
        if (year < 100)
            year = culture.Calendar.ToFourDigitYear(year);
        var (month, day) = order == DateOrder.DayFirst ? (b, a) : (a, b);
        // The year is clamped only for the month-length check; an invalid day such as 31/02 makes
        // the cell stay text.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(Math.Clamp(year, 1, 9999), month))
            return false;

        var hour = match.Groups["h"].Success ? int.Parse(match.Groups["h"].Value, CultureInfo.InvariantCulture) : 0;
        var minute = match.Groups["mi"].Success ? int.Parse(match.Groups["mi"].Value, CultureInfo.InvariantCulture) : 0;
        var second = match.Groups["s"].Success ? int.Parse(match.Groups["s"].Value, CultureInfo.InvariantCulture) : 0;
        // The pattern allows values such as 25:00, so the time is range-checked here.
        if (hour > 23 || minute > 59 || second > 59)
            return false;

        date = new DateTime(year, month, day, hour, minute, second);
        return true;
    }
}
