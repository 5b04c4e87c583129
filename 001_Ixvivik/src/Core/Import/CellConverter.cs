using System.Globalization;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Import;

/// <summary>
/// The workbook's own types, into the text the engine's converters read. Excel stores dates as
/// serial numbers and has its own error values.
/// </summary>
public static class CellConverter
{
    /// <summary>January 1 1950 and January 1 2100 as day serials — the whole numbers
    /// taken for dates.</summary>
    private const double FirstSerialDate = 18264;   // =DATE(1950,1,1)
    /// <summary>
    /// Whole numbers from 18264 to 73051 are read as dates; anything outside stays a number.
    /// </summary>
    private const double LastSerialDate = 73051;     // =DATE(2100,1,1)

    /// <summary>
    /// An Excel error counts as empty, so it clears the value instead of failing the import.
    /// </summary>
    public static bool IsEmpty(object? cell) => cell is null or DBNull or ExcelError
        || cell is string s && string.IsNullOrWhiteSpace(s);

    /// <summary>Reads a cell as the text the engine's converters take.</summary>
    public static string ToText(object? cell) => cell switch
    {
        null or DBNull or ExcelError => "",
        string s => s.Trim(),
        bool b => b ? Loc.T("Sí") : Loc.T("No"),
        TimeSpan time => TimeType.ToText(time),
        DateTime date => date.TimeOfDay == TimeSpan.Zero
            ? date.ToString("d", CultureInfo.CurrentCulture)
            : date.ToString("g", CultureInfo.CurrentCulture),
        // Fifteen significant digits: all a double holds exactly.
        double d => d.ToString("G15", CultureInfo.CurrentCulture),
        float f => f.ToString("G7", CultureInfo.CurrentCulture),
        _ => cell is IFormattable f2 ? f2.ToString(null, CultureInfo.CurrentCulture) ?? "" : cell.ToString() ?? "",
    };

    /// <summary>Any Excel number, as the double it is — whatever its precise type.</summary>
    public static bool TryNumber(object? cell, out double value)
    {
        // Readers hand back numbers in several CLR types; all become double, and anything else is
        // not a number.
        switch (cell)
        {
            case double d: value = d; return true;
            case float f: value = f; return true;
            case decimal m: value = (double)m; return true;
            case int i: value = i; return true;
            case long l: value = l; return true;
            case short s: value = s; return true;
            default: value = 0; return false;
        }
    }

    /// <summary>A whole number that could be Excel's day serial.</summary>
    public static bool IsSerialDate(double number)
        => number == Math.Floor(number) && number is >= FirstSerialDate and <= LastSerialDate;

    /// <summary>A cell bound for <paramref name="type"/>, already in its stored form when Excel knows it.</summary>
    public static ParseResult ToStored(object? cell, DataType type)
    {
        if (IsEmpty(cell))
        {
            return ParseResult.Success(null);
        }

        // Excel holds the exact number; the types that ask for one take it, not its rendering.
        switch (type)
        {
            // A whole number from 9e15 up is refused, because a double can no longer hold every
            // integer that large: 9007199254740993 would come back one off.
            case IntegerType when TryNumber(cell, out var whole):
                // Beyond 9e15 a double no longer holds every whole number; decimals are refused.
                return whole != Math.Floor(whole) || Math.Abs(whole) >= 9e15
                    ? ParseResult.Fail(Loc.T("no es un número entero"))
                    : ParseResult.Success((long)whole);

            // NaN and infinities are refused, since they cannot be stored as a decimal value.
            case DecimalType when TryNumber(cell, out var fractional):
                return double.IsFinite(fractional)
                    ? ParseResult.Success(fractional)
                    : ParseResult.Fail(Loc.T("no es un número válido"));

            // Amounts are stored as whole cents: 12.345 becomes 1235, with the midpoint rounded
            // away from zero.
            case CurrencyType when TryNumber(cell, out var amounts):
                // Through decimal, so a formula's floating-point error doesn't reach the cents.
                return Math.Abs(amounts) > 1e13
                    ? ParseResult.Fail(Loc.T("la cantidad es demasiado grande"))
                    : ParseResult.Success((long)Math.Round(Convert.ToDecimal(amounts) * 100M, 0, MidpointRounding.AwayFromZero));

            // A money string has its currency marks stripped before the type parses it.
            case CurrencyType when cell is string money:
                return type.Parse(ImportAnalyzer.StripMoney(money));

            case DateType:
                // A date has no time to carry away, so Excel's date-times serve.
                if (cell is DateTime moment)
                {
                    // A DateTime before 1900 is taken as a time with no date, since Excel gives a
                    // bare time that way.
                    return moment.Year >= 1900
                        ? ParseResult.Success(moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        : ParseResult.Fail(Loc.T("es una hora, no una fecha"));
                }

                // A number counts as a date only if it is a whole serial inside the range above;
                // 45000.5 is refused.
                if (TryNumber(cell, out var serial))
                {
                    return IsSerialDate(serial)
                        ? ParseResult.Success(DateTime.FromOADate(serial).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        : ParseResult.Fail(Loc.T("no es una fecha"));
                }

                // A bare time cannot stand in for a date.
                if (cell is TimeSpan)
                {
                    return ParseResult.Fail(Loc.T("es una hora, no una fecha"));
                }

                break;

            case TimeType:
                if (cell is TimeSpan time)
                {
                    return ParseResult.Success(TimeType.ToText(time));
                }

                if (cell is DateTime dateTime)
                {
                    return ParseResult.Success(TimeType.ToText(dateTime.TimeOfDay));
                }

                // A fraction of a day: Excel stores a time of day as that, not a serial number.
                if (TryNumber(cell, out var fraction))
                {
                    // 0.5 is 12:00; 1 or more would be a whole day, not a time.
                    return fraction is >= 0 and < 1
                        ? ParseResult.Success(TimeType.ToText(TimeSpan.FromDays(fraction)))
                        : ParseResult.Fail(Loc.T("no es una hora"));
                }

                break;

            case BooleanType:
                if (cell is bool flag)
                {
                    return ParseResult.Success(flag ? 1L : 0L);
                }

                if (TryNumber(cell, out var bit))
                {
                    // Only exactly 0 and 1 are taken; 2 or 0.5 is refused rather than guessed.
                    return bit is 0 or 1
                        ? ParseResult.Success(bit == 1 ? 1L : 0L)
                        : ParseResult.Fail(Loc.T("no es Sí ni No"));
                }

                break;
        }

        // Anything not handled above goes through the type's own parser as text.
        return type.Parse(ToText(cell));
    }
}
