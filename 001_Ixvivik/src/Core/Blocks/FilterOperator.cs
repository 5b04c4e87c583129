namespace Ixvivik.Core.Blocks;

/// <summary>
/// Los operadores que puede usar un bloque de filtro.
/// </summary>
public enum FilterOperator
{
    /// <summary>
    /// These are stored as numbers in saved reports; add new operators at the end.
    /// </summary>
    EqualTo,
    NotEqualTo,
    GreaterThan,
    LessThan,
    Between,
    Contains,
    IsEmpty,
    IsNotEmpty,
}
