using System.Diagnostics.CodeAnalysis;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Schema;

/// <summary>One column of a collection: a question the user asks.</summary>
public sealed class Field
{
    public required string Id { get; init; }
    public required string CollectionId { get; init; }
    public required string Name { get; init; }

    /// <summary>Registry key of the data type.</summary>
    public required string TypeKey { get; init; }
    public string? ConfigJson { get; init; }
    public int Position { get; init; }

    /// <summary>SQL column for this version; null when the field has none.</summary>
    public string? ColumnName { get; init; }

    /// <summary>The title field is the one that names the record.</summary>
    public bool IsTitle { get; init; }

    /// <summary>A reverse link points back to its forward one and shares its junction table.</summary>
    public bool IsReverse { get; init; }

    /// <summary>
    /// Cached so the registry parses ConfigJson once per field instance; Field is immutable, so the
    /// cache never goes stale.
    /// </summary>
    private DataType? _type;

    /// <summary>Resolved on first use, then kept.</summary>
    public DataType Type => _type ??= DataTypeRegistry.Create(TypeKey, ConfigJson);

    /// <summary>The type as a link, when this field is one.</summary>
    public LinkType? Link => Type as LinkType;

    /// <summary>False for reverse links, which live in the forward relation's junction table.</summary>
    [MemberNotNullWhen(true, nameof(ColumnName))]
    public bool HasColumn => ColumnName is not null;

    // Read from the definition on first use, then kept.
    private string? _formula;
    /// <summary>
    /// A separate flag is needed because null is a valid cached result, meaning "not computed".
    /// </summary>
    private bool _formulaRead;

    /// <summary>The computed field's formula; null for a plain one.</summary>
    public string? Formula
    {
        get
        {
            if (!_formulaRead)
            {
                _formula = Formulas.Formula.Read(ConfigJson);
                _formulaRead = true;
            }

            return _formula;
        }
    }

    /// <summary>True when the field is calculated, not filled in.</summary>
    public bool IsComputed => Formula is not null;
}
