namespace Ixvivik.Data;

/// <summary>A row's identifier and content at a point in time.</summary>
internal sealed record RowState(
    string Id,
    string CreatedAt,
    bool Deleted,
    IReadOnlyDictionary<string, object?> Values);
