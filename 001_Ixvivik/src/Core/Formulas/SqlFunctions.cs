namespace Ixvivik.Core.Formulas;

/// <summary>
/// Nombres de las funciones SQL propias que usan las fórmulas.
/// </summary>
public static class SqlFunctions
{
    /// <summary>
    /// The SQL text uses these names as written, so renaming a constant renames the function call
    /// in every query that uses it.
    /// </summary>
    public const string NumberText = "ams_number_text";

    public const string DateText = "ams_date_text";

    public const string TimeText = "ams_time_text";

    /// <summary>
    /// Text helpers are called by these names and not through the engine's built-in functions.
    /// </summary>
    public const string Upper = "ams_upper";
    public const string Lower = "ams_lower";
    public const string Proper = "ams_proper";
    public const string Trim = "ams_trim";
}
