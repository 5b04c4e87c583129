/*
 * Runs a compiled block query against SQLite and turns each result record into a label and a value
 * string. Run binds the query's parameters, reads column 0 as the group value and column 1 as the
 * result value, and formats each through the query's types.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using Ixvivik.Core.Blocks;
using Ixvivik.Core.Localization;

namespace Ixvivik.Data;

public sealed record BlockResultRow(string Label, string Value);

/// <summary>
/// Ejecuta contra SQLite una consulta de bloques ya compilada y devuelve una fila
/// (etiqueta y valor formateados) por cada registro del resultado.
/// </summary>
public sealed class BlockRunner
{
    private readonly Database _db;

    public BlockRunner(Database db) => _db = db;

    public IReadOnlyList<BlockResultRow> Run(CompiledQuery query)
    {
        // Using declarations dispose in reverse order, so the reader closes before the command and
        // the connection.
        using var con = _db.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = query.Sql;
        foreach (var (name, value) in query.Parameters)
            cmd.Parameters.AddWithValue(name, value ?? System.DBNull.Value);

        var rows = new List<BlockResultRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            object? groupValue = r.IsDBNull(0) ? null : r.GetValue(0);
            object? value = r.IsDBNull(1) ? null : r.GetValue(1);
            // Without a GroupType every row gets the "Resultado" label and column 0 is ignored; a
            // null group value shows "(vacío)".
            var label = query.GroupType is null ? Loc.T("Resultado")
                      : groupValue is null ? Loc.T("(vacío)") : query.GroupType.Format(groupValue);
            rows.Add(new BlockResultRow(label, value is null ? "—" : query.ResultType.Format(value)));
        }
        return rows;
    }
}
