using Ixvivik.Core.Relational;

namespace Ixvivik.Core.Schema;

/// <summary>A directed link between two collections.</summary>
public sealed class Relation
{
    public required string Id { get; init; }
    public required string FromCollectionId { get; init; }
    public required string ToCollectionId { get; init; }
    /// <summary>
    /// Cardinality decides which of FkColumn or JunctionTable is set.
    /// </summary>
    public required Cardinality Cardinality { get; init; }

    /// <summary>Physical column on the child table (1:N). Null for N:M.</summary>
    public string? FkColumn { get; init; }

    /// <summary>Physical junction table (N:M). Null for 1:N.</summary>
    public string? JunctionTable { get; init; }

    /// <summary>
    /// Both ends of the link are fields, one in each collection; the reverse one carries IsReverse.
    /// </summary>
    public required string FromFieldId { get; init; }
    public required string ToFieldId { get; init; }
}
