namespace Ixvivik.Core.Schema;

/// <summary>
/// Cómo se relacionan dos colecciones.
/// </summary>
public enum Cardinality
{
    /// <summary>
    /// Only these two kinds of relation exist; there is no one-to-one.
    /// </summary>
    ManyToOne,

    ManyToMany,
}
