using System.Collections.Generic;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Blocks;

/// <summary>
/// El pipeline ya convertido en SQL concreto, con sus errores si los hubo.
/// </summary>
public sealed record CompiledQuery(
    string Sql,
    IReadOnlyDictionary<string, object?> Parameters,
    DataType ResultType,
    DataType? GroupType,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Valid means no errors. Only then are Sql and Parameters filled.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
