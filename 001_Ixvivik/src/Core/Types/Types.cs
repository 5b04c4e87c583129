using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ixvivik.Core.Localization;

namespace Ixvivik.Core.Types;

// ---------------------------------------------------------------------------
// Tipos básicos. Cada uno sabe leer lo que escribe una persona —cualquier
// persona, también la que está aprendiendo a usar un ordenador por primera
// vez— y guardarlo como lo hace el equipo. Escribe lo que escribiría en un
// papel: "12,5", "12.5", "12,50 €"… y se entiende.
// ---------------------------------------------------------------------------

/// <summary>Texto corto: una línea, con un máximo de letras configurable.</summary>
public sealed class ShortTextType : DataType
{
    public ShortTextType(int maxLength = 120) => MaxLength = maxLength;

    /// <summary>Longitud máxima, contando espacios. Por defecto 120.</summary>
    public int MaxLength { get; }

    public override string Key => "text";
    public override string DisplayName => Loc.T("Texto corto");
    public override string SqlType => "TEXT";
    public override EditorKind Editor => EditorKind.Text;
    public override bool IsTextual => true;

    /// <summary>
    /// The column value is compared with MaxLength; Parse applies the same limit to the trimmed
    /// text.
    /// </summary>
    public override string? CheckSql(string column) => $"length({column}) <= {MaxLength}";

    public override ParseResult Parse(string input)
    {
        if (IsBlank(input)) return ParseResult.Success(null);
        var value = input.Trim();
        return value.Length <= MaxLength
            ? ParseResult.Success(value)
            : ParseResult.Fail(Loc.F("Máximo {0} caracteres.", MaxLength));
    }

    public override string Format(object? stored) => stored?.ToString() ?? "";
}

/// <summary>Dirección de correo electrónico.</summary>
public sealed class EmailType : DataType
{
    private static readonly Regex Pattern =
        new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    public override string Key => "email";
    public override string DisplayName => Loc.T("Correo electrónico");
    public override string SqlType => "TEXT";
    public override EditorKind Editor => EditorKind.Text;
    public override bool IsTextual => true;

    /// <summary>
    /// This only requires an "@" after at least one character, which is looser than the Pattern
    /// used in Parse.
    /// </summary>
    public override string? CheckSql(string column) => $"instr({column}, '@') > 1";

    public override ParseResult Parse(string input)
    {
        if (IsBlank(input)) return ParseResult.Success(null);
        var value = input.Trim();
        return Pattern.IsMatch(value)
            ? ParseResult.Success(value)
            : ParseResult.Fail(Loc.T("Escribe un correo válido, por ejemplo nombre@dominio.com."));
    }

    public override string Format(object? stored) => stored?.ToString() ?? "";
}

/// <summary>Número entero, con o sin signo.</summary>
public sealed class IntegerType : DataType
{
    public override string Key => "integer";
    public override string DisplayName => Loc.T("Número entero");
    public override string SqlType => "INTEGER";
    public override EditorKind Editor => EditorKind.Number;
    public override bool IsNumeric => true;
    public override bool IsOrderable => true;

    public override ParseResult Parse(string input)
    {
        if (IsBlank(input)) return ParseResult.Success(null);
        var styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands;
        // Currency-style and decimal inputs are rejected, so "12,5" fails here, and so does "12.5"
        // where "." groups thousands. TypeConversion retries such text as a decimal.
        return GroupedByThree(input.Trim(), CultureInfo.CurrentCulture)
            && long.TryParse(input.Trim(), styles, CultureInfo.CurrentCulture, out var whole)
            ? ParseResult.Success(whole)
            : ParseResult.Fail(Loc.T("Escribe un número entero."));
    }

    public override string Format(object? stored) =>
        stored is null ? "" : Convert.ToInt64(stored, CultureInfo.InvariantCulture).ToString("N0", CultureInfo.CurrentCulture);
}

/// <summary>Número con decimales.</summary>
public sealed class DecimalType : DataType
{
    public override string Key => "decimal";
    public override string DisplayName => Loc.T("Número decimal");
    public override string SqlType => "REAL";
    public override EditorKind Editor => EditorKind.Number;
    public override bool IsNumeric => true;
    public override bool IsOrderable => true;

    public override ParseResult Parse(string input)
    {
        if (IsBlank(input)) return ParseResult.Success(null);
        var text = input.Trim();
        var styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
        // The current culture is tried first, then the invariant one, each only where its group
        // separators group thousands. The result must be finite, because double parsing can yield
        // infinity for huge inputs such as "1e400"-sized digit strings.
        if (!(GroupedByThree(text, CultureInfo.CurrentCulture) && double.TryParse(text, styles, CultureInfo.CurrentCulture, out var value))
            && !(GroupedByThree(text, CultureInfo.InvariantCulture) && double.TryParse(text, styles, CultureInfo.InvariantCulture, out value)))
            return ParseResult.Fail(Loc.T("Escribe un número, por ejemplo 12,5."));
        return double.IsFinite(value)
            ? ParseResult.Success(value)
            : ParseResult.Fail(Loc.T("Ese número no es válido."));
    }

    public override string Format(object? stored) => stored is null
        ? ""
        : Convert.ToDouble(stored, CultureInfo.InvariantCulture).ToString("N2", CultureInfo.CurrentCulture);
}

/// <summary>
/// Moneda: se guarda en céntimos (un entero) para que las cuentas cuadren
/// siempre. El signo se antepone y no se puede cambiar entre idiomas: muestra
/// el nombre de la moneda tal y como lo ha escrito quien la creó.
/// </summary>
public sealed class CurrencyType : DataType
{
    public CurrencyType(string symbol = "$") => Symbol = symbol;

    /// <summary>Símbolo o nombre de la moneda: "€", "$", "£", "ARS"…</summary>
    public string Symbol { get; }

    public override string Key => "currency";
    public override string DisplayName => Loc.T("Moneda");
    public override string SqlType => "INTEGER";
    public override EditorKind Editor => EditorKind.Number;
    public override bool IsNumeric => true;
    public override bool IsOrderable => true;

    public override ParseResult Parse(string input)
    {
        if (IsBlank(input)) return ParseResult.Success(null);
        // The symbol is removed before parsing, so "12,50 €" with symbol "€" reads as "12,50".
        // NumberStyles.Number allows no currency sign, so a symbol other than this field's own
        // makes the parse fail.
        var text = input.Replace(Symbol, "").Trim();
        var styles = NumberStyles.Number;
        // The current culture is tried first and the invariant culture second, each only where its
        // group separators group thousands: in a comma-decimal culture "12.5" is not read as 125
        // and reaches the invariant attempt.
        if (!(GroupedByThree(text, CultureInfo.CurrentCulture) && decimal.TryParse(text, styles, CultureInfo.CurrentCulture, out var amount))
            && !(GroupedByThree(text, CultureInfo.InvariantCulture) && decimal.TryParse(text, styles, CultureInfo.InvariantCulture, out amount)))
            return ParseResult.Fail(Loc.T("Escribe un importe, por ejemplo 1250,50."));
        // Amounts above 10^15 units are refused so that amount * 100 (at most 10^17 cents) stays
        // inside the cast to long, which needs the value below about 9.2e18 cents.
        if (Math.Abs(amount) > 1_000_000_000_000_000m)
            return ParseResult.Fail(Loc.T("Esa cantidad es demasiado grande."));
        // Rounds half away from zero to whole cents: "12,345" becomes 1235 and "-12,345" becomes
        // -1235.
        return ParseResult.Success((long)Math.Round(amount * 100, 0, MidpointRounding.AwayFromZero));
    }

    public override string Format(object? stored) => stored is null
        ? ""
        : Symbol + (Convert.ToDecimal(stored, CultureInfo.InvariantCulture) / 100m).ToString("N2", CultureInfo.CurrentCulture);
}

/// <summary>
/// Fecha. Al escribir acepta lo que entiende el idioma del equipo y también
/// el formato ISO. Se guarda como texto yyyy-MM-dd, así que siempre se
/// ordena bien y se compara bien.
/// </summary>
public sealed class DateType : DataType
{
    private const string Iso = "yyyy-MM-dd";

    public override string Key => "date";
    public override string DisplayName => Loc.T("Fecha");
    public override string SqlType => "TEXT";
    public override EditorKind Editor => EditorKind.Date;
    public override bool IsOrderable => true;

    /// <summary>
    /// date() gives back the same text only for a well-formed yyyy-MM-dd value, so any other
    /// spelling fails the check.
    /// </summary>
    public override string? CheckSql(string column) => $"date({column}) = {column}";

    public override ParseResult Parse(string input)
    {
        if (IsBlank(input)) return ParseResult.Success(null);
        var value = input.Trim();
        // The culture parse runs first. If it fails, exact ISO is tried, so "2024-03-05" still
        // parses under any culture.
        if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date)
            || DateTime.TryParseExact(value, Iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return ParseResult.Success(date.ToString(Iso, CultureInfo.InvariantCulture));
        return ParseResult.Fail(Loc.T("Escribe una fecha válida."));
    }

    public override string Format(object? stored)
    {
        // Anything that is not a string, or not exact ISO, shows as empty instead of throwing.
        if (stored is not string s) return "";
        return DateTime.TryParseExact(s, Iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d", CultureInfo.CurrentCulture)
            : "";
    }
}

/// <summary>
/// Hora del día ("la hora a la que quieres estar despierto"). Es campo de
/// texto —se escribe a mano, no se elige en un calendario— pero se guarda
/// como HH:mm, así que se ordena y se compara como tiempo.
/// </summary>
public sealed class TimeType : DataType
{
    private static readonly Regex Pattern = new(
        // "09:30", "9h", "9h30", "09.30", "09:30:00", "9 am", "2:30pm": la
        // hora es lo único obligatorio; minutos y AM/PM no siempre se dan.
        @"^(?<h>\d{1,2})(?:[:.h](?<m>\d{2}))?(?::\d{2})?\s*(?:(?<pm>p\.?\s?m\.?)|(?<am>a\.?\s?m\.?)|hs?\.?|hrs\.?|horas)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public override string Key => "time";
    public override string DisplayName => Loc.T("Hora");
    public override string SqlType => "TEXT";
    public override EditorKind Editor => EditorKind.Text;
    public override bool IsOrderable => true;

    /// <summary>
    /// Stored times are always two-digit "HH:mm" because ToText pads them. The GLOB still accepts
    /// hours such as 29; Parse is what limits them to 23.
    /// </summary>
    public override string? CheckSql(string column) =>
        $"{column} GLOB '[0-2][0-9]:[0-5][0-9]'";

    public override ParseResult Parse(string input)
    {
        if (IsBlank(input)) return ParseResult.Success(null);
        var match = Pattern.Match(input.Trim());
        if (!match.Success) return ParseResult.Fail(Loc.T("Escribe una hora, por ejemplo 09:30."));
        var hours = int.Parse(match.Groups["h"].Value, CultureInfo.InvariantCulture);
        var minutes = match.Groups["m"].Success ? int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture) : 0;
        // Con PM, las 12 se quedan como están ("12 pm" es el mediodía) y el
        // resto se pasa a su mitad alta: 3 pm son las 15. Con AM, las 12 son
        // la medianoche: 00.
        if (match.Groups["pm"].Success && hours < 12) hours += 12;
        if (match.Groups["am"].Success && hours == 12) hours = 0;
        // The pattern lets through hours up to 99 and minutes up to 99, so the range is checked
        // here: "25:00" and "9:75" fail.
        return hours <= 23 && minutes <= 59
            ? ParseResult.Success(ToText(new TimeSpan(hours, minutes, 0)))
            : ParseResult.Fail(Loc.T("Escribe una hora entre 00:00 y 23:59."));
    }

    public override string Format(object? stored) => stored?.ToString() ?? "";

    /// <summary>
    /// Hora → el texto con que se guarda ("09:30"). La parte de días se tira:
    /// 36 horas y media se leen como 12:30, no como "36:30" porque sí.
    /// </summary>
    public static string ToText(TimeSpan time)
    {
        // The total is rounded to whole minutes and taken modulo a day. 36.5 hours is 2190
        // minutes, and 2190 % 1440 = 750, which is "12:30". A negative span gives a negative
        // remainder and is not wrapped.
        var total = (int)Math.Round(time.TotalMinutes) % (24 * 60);
        return $"{total / 60:00}:{total % 60:00}";
    }
}

/// <summary>Sí / No.</summary>
public sealed class BooleanType : DataType
{
    // El "sí" se acepta también escrito de la forma de no saber escribir: una
    // x, un tick, un uno. Lo que no se reconoce, no se inventa: o sí o no.
    private static readonly HashSet<string> Yes =
        new(StringComparer.OrdinalIgnoreCase) { "1", "true", "si", "sí", "yes", "y", "x", "✓", "✔", "√", "ok", "verdadero" };

    private static readonly HashSet<string> No =
        new(StringComparer.OrdinalIgnoreCase) { "0", "false", "no", "n", "", "falso" };

    public override string Key => "boolean";
    public override string DisplayName => Loc.T("Sí / No");
    public override string SqlType => "INTEGER";
    public override EditorKind Editor => EditorKind.Toggle;

    public override string? CheckSql(string column) => $"{column} IN (0, 1)";

    public override ParseResult Parse(string input)
    {
        // Blank input has no null result here: after trimming it is "", which is in No, so blank
        // and null store 0.
        var value = (input ?? "").Trim();
        // The localized word for "Sí" is accepted besides the fixed lists, compared with the
        // current culture and case ignored.
        if (Yes.Contains(value) || value.Equals(Loc.T("Sí"), StringComparison.CurrentCultureIgnoreCase)) return ParseResult.Success(1L);
        if (No.Contains(value) || value.Equals(Loc.T("No"), StringComparison.CurrentCultureIgnoreCase)) return ParseResult.Success(0L);
        return ParseResult.Fail(Loc.T("Responde Sí o No."));
    }

    public override string Format(object? stored) => stored is null
        ? ""
        : (Convert.ToInt64(stored, CultureInfo.InvariantCulture) == 1 ? Loc.T("Sí") : Loc.T("No"));
}

/// <summary>Elección entre una lista cerrada de opciones.</summary>
public sealed class ChoiceType : DataType
{
    private readonly string[] _options;

    /// <summary>Opciones en el ixvivik en que se declaran.</summary>
    public ChoiceType(IEnumerable<string> options) =>
        _options = options.Where(o => !string.IsNullOrWhiteSpace(o))
            .Select(o => o.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public override string Key => "choice";
    public override string DisplayName => Loc.T("Lista de opciones");
    public override string SqlType => "TEXT";
    public override EditorKind Editor => EditorKind.Choice;
    public override IReadOnlyList<string> Options => _options;

    public override ParseResult Parse(string input)
    {
        if (IsBlank(input)) return ParseResult.Success(null);
        var value = input.Trim();
        // The match ignores case but stores the declared spelling, so "ROJO" saves as "Rojo".
        var match = _options.FirstOrDefault(o => o.Equals(value, StringComparison.OrdinalIgnoreCase));
        return match is not null
            ? ParseResult.Success(match)
            : ParseResult.Fail(Loc.T("Elige una de las opciones disponibles."));
    }

    public override string Format(object? stored) => stored?.ToString() ?? "";
}

/// <summary>
/// Vínculo con un elemento de otra colección. El almacenamiento lo trata
/// aparte (columna y comprobación de existencia); aquí solo se describe.
/// </summary>
public sealed class LinkType : DataType
{
    public LinkType(string relationId, string targetCollectionId, bool many, bool reverse)
    {
        RelationId = relationId;
        TargetCollectionId = targetCollectionId;
        Many = many;
        Reverse = reverse;
    }

    public string RelationId { get; }
    public string TargetCollectionId { get; }
    public bool Many { get; }

    /// <summary>Campo de la otra colección que apunta a esta (solo lectura).</summary>
    public bool Reverse { get; }

    public override string Key => "link";
    public override string DisplayName => Loc.T("Vínculo");
    public override string SqlType => "TEXT";
    public override EditorKind Editor => Many ? EditorKind.LinkMany : EditorKind.Link;

    public override bool IsFilterable => false;

    /// <remarks>El item de destino se valida durante el guardado, no aquí:
    /// aquí no se ve la base de datos.</remarks>
    public override ParseResult Parse(string input) =>
        ParseResult.Success(IsBlank(input) ? null : input.Trim());

    public override string Format(object? stored) => stored?.ToString() ?? "";
}
