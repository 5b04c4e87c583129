/*
 * Raw-SQL undo support that runs on an UndoSession's connection and transaction. Applying a
 * PutRecordsOp writes records back and journals an opposite PutRecordsOp holding the states it
 * overwrote. UndoData restores one column across many rows, checks which ids are live, reads
 * column values and field order, and builds a short display name for a record. SetColumn queues an
 * outbox upsert for each live row it updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;

namespace Ixvivik.Data;

// Ops[o] = set del registro en la versión anterior; deja en el journal la versión que había.
internal sealed record PutRecordsOp(string CollectionId, IReadOnlyList<RecordState> Records) : UndoOp
{
    public override IEnumerable<string> Collections => new[] { CollectionId };

    /// <summary>
    /// The schema is reloaded on every apply. A missing collection makes this a no-op with no
    /// journal entry. Otherwise records are put in list order, and the returned states form the
    /// inverse op.
    /// </summary>
    public override void Apply(UndoSession s)
    {
        if (!RelationalEngine.LoadSchema(s.Connection, s.Transaction).Collections
                .TryGetValue(CollectionId, out var coll)) return;
        var prev = Records.Select(r =>
            RecordRepository.Put(s.Connection, s.Transaction, coll, r, s.Now)).ToList();
        s.Journal.Add(new PutRecordsOp(CollectionId, prev));
    }
}

/// <summary>Completa, ya serializada (valores con el mismo tipado que produce la lectura).</summary>
internal sealed record RecordState(
    string Id,
    bool Exists,
    bool Deleted,
    IReadOnlyDictionary<string, object?> Values,
    IReadOnlyDictionary<string, List<string>> Links)
{
    /// <summary>
    /// A record that is absent: not existing, flagged deleted, and with no values or links.
    /// </summary>
    public static RecordState Missing(string id) =>
        new(id, false, true, new Dictionary<string, object?>(), new Dictionary<string, List<string>>());
}

// -------------------------------------------------------------------------------
// Motor crudo de deshacer: escribe en SQL crudo y deja los cambios en el OUTBOX.
// -------------------------------------------------------------------------------

internal static class UndoData
{
    /// <summary>Pone la columna al valor dado por id. No toca _updated_at en los soft-deleted;
    /// solo los registros vivos que se actualizan pasan al outbox.</summary>
    public static void SetColumn(UndoSession s, string collectionId, string column, string fieldId,
                                 IReadOnlyList<ColumnValue> values)
    {
        var (cn, tx) = (s.Connection, s.Transaction);
        // One prepared command is reused for every row, and only @v and @id change per pass. The
        // CASE leaves _updated_at untouched on soft-deleted rows.
        using var cmd = Sql.Cmd(cn,
            $"UPDATE {Naming.Quote(Naming.Table(collectionId))} SET {Naming.Quote(column)} = @v, " +
            "_updated_at = CASE WHEN _deleted = 0 THEN @u ELSE _updated_at END WHERE id = @id", tx,
            ("@v", null), ("@u", s.Now), ("@id", null));
        foreach (var (id, value, deleted) in values)
        {
            cmd.Parameters["@v"].Value = value;
            cmd.Parameters["@id"].Value = id;
            // Zero affected rows means the id is gone. A value flagged deleted is still written
            // but is not sent to the outbox.
            if (cmd.ExecuteNonQuery() == 0 || deleted) continue;  // ya no existe o está en la papelera
            // The payload carries only the restored field, keyed by fieldId rather than the column
            // name, with empty links.
            Sql.Outbox(cn, tx, "record", "upsert", collectionId, id,
                new
                {
                    id,
                    updatedAt = s.Now,
                    values = new Dictionary<string, object?> { [fieldId] = value },
                    links = new Dictionary<string, List<string>>()
                });
        }
    }

    /// <summary>
    /// Returns the ids whose row exists with _deleted = 0, using one query per id. Duplicate ids
    /// collapse in the set.
    /// </summary>
    public static HashSet<string> Live(SqliteConnection c, SqliteTransaction tx, string collectionId, IEnumerable<string> ids)
    {
        var live = new HashSet<string>();
        using var cmd = Sql.Cmd(c, "SELECT 1 FROM " + Naming.Quote(Naming.Table(collectionId)) +
                                   " WHERE id = @id AND _deleted = 0", tx, ("@id", null));
        foreach (var id in ids)
        {
            cmd.Parameters["@id"].Value = id;
            if (cmd.ExecuteScalar() != null) live.Add(id);
        }
        return live;
    }

    public static List<ColumnValue> ReadColumn(SqliteConnection c, SqliteTransaction tx, string collectionId, string column)
    {
        var result = new List<ColumnValue>();
        // NULLs are skipped, so passing this result back to SetColumn touches only rows that had a
        // value. Rows come in rowid order, with _deleted turned into a bool.
        using var cmd = Sql.Cmd(c,
            $"SELECT id, {Naming.Quote(column)}, _deleted FROM {Naming.Quote(Naming.Table(collectionId))} " +
            $"WHERE {Naming.Quote(column)} IS NOT NULL ORDER BY rowid", tx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) result.Add(new ColumnValue(rd.GetString(0), rd.GetValue(1), rd.GetInt64(2) == 1));
        return result;
    }

    public static List<string> FieldOrder(SqliteConnection c, SqliteTransaction tx, string collectionId)
    {
        var result = new List<string>();
        using var cmd = Sql.Cmd(c, "SELECT id FROM _fields WHERE collection_id = @c ORDER BY position", tx,
            ("@c", collectionId));
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) result.Add(rd.GetString(0));
        return result;
    }

    /// <summary>«nombre» del registro tal y como se vería en la lista.</summary>
    public static string Describe(Collection collection, IReadOnlyDictionary<string, object?> values)
    {
        var title = collection.TitleField;
        // Uses the generic localized label when the title field is missing or computed, or when
        // its value is absent or null.
        if (title is null || title.IsComputed || values.GetValueOrDefault(title.Id) is not { } shown)
            return Loc.T("un registro");
        var text = title.Type.Format(shown).Trim();
        if (text.Length == 0) return Loc.T("un registro");
        // Text is capped at 40 characters: a 50-character title keeps its first 39 plus an
        // ellipsis, and is then wrapped in guillemets.
        return "«" + (text.Length > 40 ? text[..39] + "…" : text) + "»";
    }
}
