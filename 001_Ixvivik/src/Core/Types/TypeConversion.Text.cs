using System.Globalization;

namespace Ixvivik.Core.Types;

public static partial class TypeConversion
{
    /// <summary>
    /// Cómo se lee el valor anterior, como texto: el que se enseñaba en
    /// pantalla, para que lo que la persona veía sea lo que se convierte.
    /// </summary>
    public static string Text(object? stored, DataType from)
    {
        if (stored is null or DBNull) return "";
        try { return from.Format(stored); }
        // Un valor que no es de su tipo (SQLite no lo impide) se lee tal cual.
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return System.Convert.ToString(stored, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
