namespace Ixvivik.Core.Blocks;

/// <summary>
/// El cálculo final de un reporte: Sumar, Promediar, Contar, Mínimo o Máximo.
/// </summary>
public enum AggregateFunction
{
    /// <summary>
    /// The options shown have no string enum converter, so saved reports hold these as numbers.
    /// Reordering the members changes the meaning of saved reports.
    /// </summary>
    Sum,
    Average,
    Count,
    Min,
    Max,
}
