namespace Ixvivik.Core.Formulas;

/// <summary>
/// Para que no se sume una fecha con un texto (pero acepta mezclar distintos
/// tipos de números), por eso no es el mismo que el tipo de <c>DataType</c>.
/// </summary>
public enum ValueKind
{
    /// <summary>
    /// Every numeric DataType maps to the single Number kind, so mixing integers and decimals is
    /// allowed.
    /// </summary>
    Number,
    Text,
    Date,
    Time,
    Boolean,
}
