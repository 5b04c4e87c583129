namespace Ixvivik.Core.Schema;

/// <summary>
/// The in-memory schema: collections by id, and the relations between them.
/// </summary>
public sealed class SchemaModel
{
    public Dictionary<string, Collection> Collections { get; } = [];

    public List<Relation> Relations { get; } = [];

    /// <summary>
    /// A null id matches no relation, so the result is null.
    /// </summary>
    public Relation? FindRelation(string? relationId)
        => Relations.FirstOrDefault(r => r.Id == relationId);
}

/// <summary>
/// One record as loaded: stored values, link ids and display text, all keyed by field id.
/// </summary>
public sealed class RecordRow
{
    /// <summary>
    /// A fresh row gets a new id at once, so it can be linked before it is saved.
    /// </summary>
    public string Id { get; set; } = Relational.Naming.NewId();
    public string UpdatedAt { get; set; } = "";

    // fieldId -> value (type-storage form)
    public Dictionary<string, object?> Values { get; } = [];

    // For N:M fields: fieldId -> related ids
    public Dictionary<string, List<string>> LinkIds { get; } = [];

    // fieldId -> display text (for list/cards/relations)
    public Dictionary<string, string> Display { get; } = [];
}
