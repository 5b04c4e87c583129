using Ixvivik.Core.Formulas;

namespace Ixvivik.Core.Import;

/// <summary>
/// What translating a foreign formula needs to know about the new table: which of its columns
/// a source column is, since a workbook refers to them by position and a CSV by header while
/// the store keeps stable keys.
/// </summary>
public sealed class FormulaTranslation
{
    /// <summary>The source column being translated.</summary>
    public required int Column { get; init; }

    /// <summary>The new table's column at a source position.</summary>
    public required Func<int, FormulaColumn> ColumnAt { get; init; }

    /// <summary>
    /// Finds a source position from a header name, for formulas that name columns the way a CSV
    /// does; it can be absent.
    /// </summary>
    public Func<string, int?>? ColumnByHeader { get; init; }

    /// <summary>Whether this column is stored as a percent.</summary>
    public bool Percent { get; init; }

    /// <summary>A lookup into another table, resolved by the caller.</summary>
    public Func<int, string, int, int, LookupNode>? Lookup { get; init; }
}
