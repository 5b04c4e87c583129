namespace Ixvivik.Core.Blocks;

/// <summary>
/// En qué parte de la consulta actúa cada tipo de bloque. Es el ixvivik del
/// enum y no el de la lista en pantalla el que decide cuándo se aplica.
/// </summary>
public enum BlockStage
{
    /// <summary>
    /// The numeric order of these members is the order in which blocks are applied. Reordering them
    /// changes the queries.
    /// </summary>
    Filter,
    Group,
    Aggregate,
}
