using System.Globalization;
using Ixvivik.Core.Localization;

namespace Ixvivik.Core.Types;

/// <summary>
/// Pasar un valor ya guardado de un tipo a otro cuando el usuario <b>acaba de</b>
/// cambiar el del campo. Conserva lo que sí entiende y avisa de lo que no, sin
/// excepciones: 12,5 pasa a Entero como 13 y a Moneda como 12,50.
/// </summary>
public static partial class TypeConversion
{
    /// <summary>Valor guardado del tipo <paramref name="from"/>, pasado al de <paramref name="to"/>.</summary>
    public static ParseResult Convert(object? stored, DataType from, DataType to)
    {
        // Both null and DBNull convert to null whatever the target type.
        if (stored is null || stored is DBNull) return ParseResult.Success(null);
        var number = Number(stored, from);
        if (number is { } n)
        {
            // Si el original no cabe en el nuevo no se guarda un número torcido
            // en silencio: se avisa.
            if (to is IntegerType or CurrencyType && Math.Abs(n) > 1_000_000_000_000_000m)
                return ParseResult.Fail(Loc.T("Ese número es demasiado grande."));
            switch (to)
            {
                case IntegerType:
                    return ParseResult.Success((long)Math.Round(n, MidpointRounding.AwayFromZero));
                case DecimalType:
                    return ParseResult.Success((double)n);
                case CurrencyType:
                    // The source number is in units, so it is scaled to cents: 12.5 becomes 1250.
                    return ParseResult.Success((long)Math.Round(n * 100, MidpointRounding.AwayFromZero));
                case BooleanType:
                    return ParseResult.Success(n != 0 ? 1L : 0L);
                // Numbers never turn into dates or times, and this case reports the failure.
                case DateType or TimeType:
                    return ParseResult.Fail(Loc.T("No es una fecha."));
            }
        }
        var text = Text(stored, from);
        // A value that prints as blank becomes null rather than a parse error.
        if (string.IsNullOrWhiteSpace(text)) return ParseResult.Success(null);
        var parsed = to.Parse(text);
        // For every target except integer, the result of the target's own Parse is final.
        if (parsed.Ok || to is not IntegerType) return parsed;
        // Lo que el entero no entiende se prueba como decimal y se redondea.
        var decimals = new DecimalType().Parse(text);
        // Values are limited to below 9e15 so the cast to long cannot overflow. For example,
        // "12,5" becomes 13.
        if (decimals.Ok && decimals.Value is double r && Math.Abs(r) < 9e15)
            return ParseResult.Success((long)Math.Round(r, MidpointRounding.AwayFromZero));
        return parsed;
    }

    /// <summary>Cómo se lee el valor anterior, como número.</summary>
    private static decimal? Number(object stored, DataType from)
    {
        // Only numeric types and booleans are read as numbers; other sources go through their
        // text.
        if (!from.IsNumeric && from is not BooleanType) return null;
        try
        {
            decimal n = stored switch
            {
                long l => l,
                int i => i,
                double d when double.IsFinite(d) && Math.Abs(d) < 7.9e27 => (decimal)d,
                string s when decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) => p,
                _ => throw new FormatException()
            };
            // Unos céntimos son la moneda, no el número de la moneda.
            return from is CurrencyType ? n / 100m : n;
        }
        catch (FormatException) { return null; }
    }
}
