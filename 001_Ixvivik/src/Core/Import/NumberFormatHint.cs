namespace Ixvivik.Core.Import;

/// <summary>
/// Pista sobre cómo leer los números de una columna al importar.
/// </summary>
public enum NumberFormatHint
{
    /// <summary>Sin pista.</summary>
    None,

    /// <summary>La columna dice que todos son dinero.</summary>
    Currency,

    /// <summary>La columna dice que todos son porcentajes.</summary>
    Percent,
}
