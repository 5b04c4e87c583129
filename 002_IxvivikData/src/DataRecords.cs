using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Ixvivik.Core.Localization;

namespace Ixvivik.Data;

/// <summary>
/// Consecuencias de cambiar el tipo de un campo, en palabras que se puedan poner delante de
/// una confirmación. El que no lee ejemplos de cifras acaba dando a borrar: con esto se puede
/// elegir con los ojos abiertos.
/// </summary>
public sealed record TypeChangePreview(int Values, int Lost,
    IReadOnlyList<string> LostExamples, (string Before, string After)? Example, IReadOnlyList<string> Broken)
{
    /// <summary>Si el cambio rompe algo de verdad y no solo «va a quedar diferente».</summary>
    public bool IsWarning => Lost > 0 || Broken.Count > 0;

    public string Describe(string typeName, string? boardNote = null)
    {
        string s;
        // This is checked first, so an empty field never mentions losses, whatever Lost says.
        if (Values == 0)
            s = Loc.T("Todavía no tiene datos: cambia sin tocar nada.");
        else if (Lost == 0)
        {
            var main = Values == 1 ? Loc.F("El valor que tiene pasa a {0}.", typeName)
                : Loc.F("Los {0:N0} valores pasan a {1}.", Values, typeName);
            // «de "2 paginas" queda 2»: nada se pierde, pero se ve que se reescribe y qué.
            var shown = Example is { Before: var b, After: var a } && b != a
                ? " " + Loc.F("Por ejemplo, «{0}» queda «{1}».", b, a) : "";
            s = main + shown;
        }
        else
        {
            // The list of examples is only added when some of the values are lost. When all of
            // them are, the sentence says the field will be left empty and names none.
            var leading = Lost == Values
                ? (Values == 1 ? Loc.F("El valor que tiene no se puede pasar a {0}: el campo va a quedar vacío.", typeName)
                    : Loc.F("Ninguno de los {0:N0} valores se puede pasar a {1}: el campo va a quedar vacío.", Values, typeName))
                : (Lost == 1 ? Loc.F("1 de {0:N0} valores no se puede pasar a {1} y va a quedar vacío:", Values, typeName)
                    : Loc.F("{0:N0} de {1:N0} valores no se pueden pasar a {2} y van a quedar vacíos:", Lost, Values, typeName))
                + " " + string.Join(", ", LostExamples.Select(v => "«" + v + "»"))
                + (Lost > LostExamples.Count ? "…" : ".");
            s = leading;
        }
        // Broken formulas are added after any of the three sentences above, including the one for
        // a field with no data.
        if (Broken.Count == 1) s += " " + Loc.F("La fórmula de «{0}» deja de funcionar.", Broken[0]);
        else if (Broken.Count > 1) s += " " + Loc.F("Las fórmulas de {0} dejan de funcionar.",
            string.Join(", ", Broken.Select(n => "«" + n + "»")));
        // «Lista de opciones» es el único texto, de todos los posibles a los que se cambia, que el
        // usuario no puede escribir (el español lo pone la aplicación) y no cuadra con «ninguna». El
        // matiz lo trae la pantalla, que sí habla del tablero —aquí no se sabe nunca—; pasarla no
        // toca mensajes ya traducidos.
        if (boardNote != null && typeName != Loc.T("Lista de opciones")) s += " " + boardNote;
        return s;
    }
}

/// <summary>
/// Lo que hay en el aparato y falta por mandar, leído de "_outbox" tal cual entró. Sólo mirar.
/// </summary>
public sealed record OutboxEntry(long Seq, string Entity, string Op,
    string? CollectionId, string RecordId, string PayloadJson);

/// <summary>Un cambio que llegó de otro aparato, para aplicarlo aquí en el orden en que vino.</summary>
public sealed record AppliedChange(string Entity, string Op, string CollectionId, string RecordId,
    System.Text.Json.JsonElement Payload);

/// <summary>
/// Cuántas colecciones y cuántos registros hay en el aparato, ya pasados a palabras. Es el
/// decir del cuadro de Configuración y de la vista de datos, que antes se montaban cada uno
/// por su cuenta con la misma suma.
/// </summary>
public sealed record DataSummary(int Collections, long Records)
{
    public string Text => Describe(Collections, Records);

    /// <summary>
    /// Only exactly 1 takes the singular. 0 reads "0 colecciones".
    /// </summary>
    public static string Describe(int collections, long records) =>
        (collections == 1 ? Loc.T("1 colección") : Loc.F("{0:N0} colecciones", collections))
        + " · " + (records == 1 ? Loc.T("1 registro") : Loc.F("{0:N0} registros", records));
}

/// <summary>
/// Los comandos de Microsoft.Data.Sqlite repartidos por todo el programa empezaban siempre
/// igual: montar el comando, ponerle los parámetros y soltarlo aunque salte una excepción
/// por el medio. Un solo sitio para eso.
/// </summary>
internal static class Sql
{
    public static SqliteCommand Cmd(this SqliteConnection c, string sql, SqliteTransaction? tx = null,
        params (string Name, object? Value)[] ps)
    {
        // The command is handed to the caller, who must dispose of it. Run, Exists and Scalar do
        // this with using.
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // A null tx leaves the command outside any transaction.
        cmd.Transaction = tx;
        foreach (var (name, value) in ps)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    public static int Run(this SqliteConnection c, string sql, SqliteTransaction? tx = null,
        params (string Name, object? Value)[] ps)
    {
        using var cmd = c.Cmd(sql, tx, ps);
        return cmd.ExecuteNonQuery();
    }

    public static bool Exists(this SqliteConnection c, string sql, SqliteTransaction? tx = null,
        params (string Name, object? Value)[] ps)
    {
        using var cmd = c.Cmd(sql, tx, ps);
        // ExecuteScalar gives null only when there is no row. A row whose first column is NULL
        // comes back as DBNull, so it still counts as existing.
        return cmd.ExecuteScalar() != null;
    }

    public static string? Scalar(this SqliteConnection c, string sql, SqliteTransaction? tx = null,
        params (string Name, object? Value)[] ps)
    {
        using var cmd = c.Cmd(sql, tx, ps);
        // Anything that is not text, such as an integer or a NULL column, comes back as null, the
        // same as no row.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Un texto del lector, con <c>null</c> de la base convertido en <c>null</c> de C#.</summary>
    public static string? Str(this SqliteDataReader r, int index) =>
        r.IsDBNull(index) ? null : r.GetString(index);

    /// <summary>Marca de tiempo en UTC, con milésimas.</summary>
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lo que se escribe en la cola dentro de la misma transacción que el cambio que la provoca.
    /// </summary>
    public static void Outbox(SqliteConnection c, SqliteTransaction? tx, string entity, string op,
        string? collectionId, string recordId, object? payload) =>
        c.Run("INSERT INTO _outbox(entity, op, collection_id, record_id, payload_json)"
            + " VALUES(@e, @o, @c, @r, @p)", tx,
            ("@e", entity), ("@o", op), ("@c", collectionId), ("@r", recordId),
            ("@p", System.Text.Json.JsonSerializer.Serialize(payload)));
}
