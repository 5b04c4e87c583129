using Ixvivik.Core.Relational;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Schema;

/// <summary>A collection of records that all answer the same questions — a table to the user.</summary>
public sealed class Collection
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Icon { get; init; } = "▦";
    public List<Field> Fields { get; } = [];

    /// <summary>
    /// The table name follows from the id alone, so renaming a collection never touches SQL.
    /// </summary>
    public string TableName => Naming.Table(Id);
    /// <summary>
    /// Without an explicit title, the first field with its own column that is not a link names the
    /// record; null when there is none.
    /// </summary>
    public Field? TitleField => Fields.FirstOrDefault(f => f.IsTitle) ?? Fields.FirstOrDefault(f => f.HasColumn && f.Type is not LinkType);
    /// <summary>
    /// The first choice field with a column drives the board; null when the collection has none.
    /// </summary>
    public Field? KanbanField => Fields.FirstOrDefault(f => f.HasColumn && f.Type is ChoiceType);
}
