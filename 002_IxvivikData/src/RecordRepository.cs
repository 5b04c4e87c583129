using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Data;

/// <summary>
/// Reads and writes records. Values are parameterized; only table and column names come from the
/// (validated) schema model, so stored <i>values</i> can never become SQL. A record's values and
/// its links are written together with their journal line in one transaction.
/// </summary>
public sealed class RecordRepository
{
    private readonly Database _db;
    private readonly UndoHistory? _history;

    public RecordRepository(Database db, UndoHistory? history = null)
    {
        _db = db;
        _history = history; // null until a project is open; writes still happen, just without undo
    }

    /// <summary>Every record in a collection, newest first, with display text and link targets.</summary>
    public List<RecordRow> List(SchemaModel schema, Collection collection)
        => List(schema, collection, null);

    public RecordRow? Get(SchemaModel schema, Collection collection, string id)
        => List(schema, collection, id).FirstOrDefault();

    /// <summary>
    /// With <paramref name="onlyId"/> set, reads that single row through the collection's
    /// primary key instead of scanning every row and discarding all but one.
    /// </summary>
    private List<RecordRow> List(SchemaModel schema, Collection collection, string? onlyId)
    {
        using var c = _db.Open();
        var columnFields = collection.Fields.Where(f => f.HasColumn || f.IsComputed).ToList();
        var cols = string.Join(", ", new[] { "r.id", "r._updated_at" }.Concat(
            columnFields.Select(f => ValueSql(f, collection, schema))));
        var rows = new List<RecordRow>();

        using (var cmd = Sql.Cmd(c, $"SELECT {cols} FROM {Naming.Quote(collection.TableName)} AS r " +
            $"WHERE r._deleted = 0{(onlyId is null ? "" : " AND r.id = @id")} ORDER BY r._created_at DESC, r.rowid DESC",
            null, ("@id", onlyId)))

        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                var row = new RecordRow { Id = reader.GetString(0), UpdatedAt = reader.GetString(1) };
                for (int i = 0; i < columnFields.Count; i++)
                {
                    var f = columnFields[i];
                    // Reader columns are offset by two because id and _updated_at come first in
                    // the select list.
                    object? v = reader.IsDBNull(i + 2) ? null : reader.GetValue(i + 2);
                    row.Values[f.Id] = v;
                    if (f.Type is not LinkType)
                    {
                        row.Display[f.Id] = f.Type.Format(v);
                    }
                    // Link display needs every target collection's titles: filled in below
                    // rather than issuing a query per cell.
                }
                rows.Add(row);
            }
        }

        // Link displays and target ids — two queries per link field, not per record.
        foreach (var field in collection.Fields.Where(f => f.Link is not null))
        {
            var link = field.Link!;
            var rel = schema.FindRelation(link.RelationId);
            // A link whose relation or target collection is not in the schema is skipped, leaving
            // its display and ids unset.
            if (rel is null || !schema.Collections.TryGetValue(link.TargetCollectionId, out var target))
                continue;

            var titles = TitleMap(c, target, schema);
            var map = LoadLinkMap(c, rel, link.Reverse);

            foreach (var row in rows)
            {
                // A record with no links gets an empty list, so LinkIds always has an entry for
                // every link field.
                map.TryGetValue(row.Id, out var targets);
                targets ??= new List<string>();
                row.LinkIds[field.Id] = targets;
                // Targets that are soft-deleted or absent from the title map are left out of the
                // display but kept in LinkIds.
                row.Display[field.Id] = string.Join(", ", targets.Where(titles.ContainsKey).Select(id => titles[id]));
            }
        }

        return rows;
    }

    /// <summary>How many live records each collection holds — the navigator's counters.</summary>
    public Dictionary<string, int> CountAll(IEnumerable<Collection> collections)
    {
        using var c = _db.Open();
        var counts = new Dictionary<string, int>();
        foreach (var coll in collections)
        {
            using var cmd = Sql.Cmd(c, $"SELECT COUNT(*) FROM {Naming.Quote(coll.TableName)} WHERE _deleted = 0");
            counts[coll.Id] = Convert.ToInt32(cmd.ExecuteScalar());
        }

        return counts;
    }

    /// <summary>Live records of a collection as (id, title) pairs for pickers and grid dropdowns.</summary>
    public IReadOnlyList<(string Id, string Title)> ListOptions(Collection target, SchemaModel? schema = null)
    {
        using var c = _db.Open();
        // Ordering is by title under the current culture, ignoring case, so duplicate titles stay
        // but their order among themselves is not fixed.
        return TitleMap(c, target, schema).Select(kv => (kv.Key, kv.Value)).OrderBy(o => o.Value, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Recalculate a collection's formula fields for the current input values — the editor's
    /// live read-back, so a formula updates <b>as you type</b> without storing any typed
    /// column. Computed display only.
    /// </summary>
    public Dictionary<string, string> Calculate(SchemaModel schema, Collection collection, IReadOnlyDictionary<string, object?> values)
    {
        var formulas = collection.Fields.Where(f => f.IsComputed).ToList();
        var calculated = new Dictionary<string, string>();
        if (formulas.Count == 0)
        {
            return calculated;
        }

        // One row built from the edited values, so formulas referencing typed columns see what
        // the user has typed.
        var typed = collection.Fields.Where(f => f.HasColumn).ToList();
        // id and _deleted are supplied as constants so formula SQL that refers to them still binds
        // on this one-row subquery.
        var selectList = string.Join(", ", new[] { "@id AS id", "0 AS _deleted" }
            .Concat(typed.Select((f, i) => $"@v{i} AS {Naming.Quote(f.ColumnName)}")));
        var sql = $"SELECT {string.Join(", ", formulas.Select(f => FieldSql.Value(f, collection, schema, "r")!))} FROM (SELECT {selectList}) AS r";

        using var c = _db.Open();
        using var cmd = Sql.Cmd(c, sql, null, ("@id", ""));
        for (int i = 0; i < typed.Count; i++)
        {
            // A field missing from values binds as NULL, so formulas see it as empty.
            cmd.Parameters.AddWithValue("@v" + i, values.GetValueOrDefault(typed[i].Id) ?? DBNull.Value);
        }

        using (var reader = cmd.ExecuteReader())
        {
            // An empty result means the formula row yielded nothing; the editor then gets an empty
            // map, not an error.
            if (!reader.Read())
            {
                return calculated;
            }

            for (int i = 0; i < formulas.Count; i++)
            {
                // A NULL formula result shows as an empty string rather than the type's formatting
                // of null.
                calculated[formulas[i].Id] = reader.IsDBNull(i) ? "" : formulas[i].Type.Format(reader.GetValue(i));
            }

            return calculated;
        }
    }

    /// <summary>
    /// The plan's cap on non-deleted records, applied to the <b>net addition per collection per
    /// transaction</b> — so updating an existing record at the cap passes, and a brand-new one does
    /// not. Null = unlimited.
    /// </summary>
    public PlanLimits? Limits { get; set; }

    private void CheckLimit(SqliteConnection c, SqliteTransaction? tx, Collection collection, IEnumerable<string> ids)
    {
        if (Limits is not { Applies: true } limits)
        {
            return;
        }

        var table = Naming.Quote(collection.TableName);
        int known;
        // A batch paste names each id; an id already present is an update, not an addition, and
        // distinct new ids add up to at most as many rows as listed.
        using (var exists = Sql.Cmd(c, $"SELECT 1 FROM {table} WHERE id = @id AND _deleted = 0", tx, ("@id", "")))
        {
            known = 0;
            foreach (var id in ids.Distinct())
            {
                exists.Parameters["@id"].Value = id;
                if (exists.ExecuteScalar() is not null)
                {
                    known += 1;
                }
            }
        }

        // Distinct ids are used both for the lookup and here, so an id pasted twice counts once.
        // Example: ids a, a, b with a stored gives 2 - 1 = 1 added.
        var added = ids.Distinct().Count() - known;
        // Only additions are checked against the cap; a pure update at the cap never reaches the
        // count below.
        if (added == 0)
        {
            return;
        }

        using var count = Sql.Cmd(c, $"SELECT COUNT(*) FROM {table} WHERE _deleted = 0", tx);
        // The count is read inside the transaction, so it sees rows this transaction has already
        // written.
        limits.CheckRecords(collection.Name, Convert.ToInt32(count.ExecuteScalar()), added);
    }

    // ── mutations ──────────────────────────────────────────────────

    /// <summary>Create or update one record, journaled in the same transaction.</summary>
    public void Save(Collection collection, RecordRow row)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();

        // The limit is checked before any write so a rejected addition leaves nothing half written
        // in the transaction.
        CheckLimit(c, tx, collection, new[] { row.Id });
        // Capture runs only when undo is kept, and before the write, so it records the prior
        // state.
        var before = _history is null ? null : Capture(c, tx, collection, row.Id);

        var now = Sql.Now();
        var values = collection.Fields.Where(f => f.HasColumn)
            .ToDictionary(f => f.Id, f => row.Values.GetValueOrDefault(f.Id));

        UpsertCore(c, tx, collection, row.Id, values, now, deleted: false);

        var links = new Dictionary<string, List<string>>();
        foreach (var f in collection.Fields.Where(f => f.Link is { Many: true, Reverse: false }))
        {
            var ids = row.LinkIds.GetValueOrDefault(f.Id) ?? new List<string>();
            SetManyLinks(c, tx, f.Link!.RelationId, row.Id, ids);
            links[f.Link!.RelationId] = ids;
        }

        Sql.Outbox(c, tx, "record", "upsert", collection.Id, row.Id, new
        {
            id = row.Id,
            updatedAt = now,
            values,
            links
        });

        // The undo step is filed only after commit, so a failed save never leaves an undo entry
        // pointing at nothing.
        tx.Commit();
        // Saving an unchanged record — the common case, since every cell's change event passes
        // through the generic save path — must not file an undo step that does nothing.
        if (before is not null && !Unchanged(before, values, links))
        {
            var name = UndoData.Describe(collection, values);
            // A record that was missing or soft-deleted counts as added; only a live record counts
            // as changed.
            Remember(collection, before, before is { Exists: true, Deleted: false }
                ? Loc.F("cambios en {0}", name) : Loc.F("agregar {0}", name));
        }
    }

    /// <summary>
    /// Save many records in one transaction as a <b>single undo step</b> rather than one step per
    /// record. <paramref name="changes"/> run in visual order, so undo proceeds from the end; a
    /// row that is not actually different from what is stored writes nothing and journals
    /// nothing. Returns how many rows changed.
    /// </summary>
    public int SaveChanges(Collection collection, IReadOnlyList<RecordChange> changes, string label)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        CheckLimit(c, tx, collection, changes.Select(change => change.Id));
        var now = Sql.Now();
        var putBack = new List<RecordState>();

        // Visual order, end to start: if two rows of a batch made the same relationship, the one
        // nearer the top has to win — otherwise the outcome tracks an internal id order rather
        // than what the screen showed.
        for (int i = changes.Count - 1; i >= 0; i--)
        {
            var change = changes[i];
            // Captured before any write of this row, so putBack holds the state undo must restore.
            var prior = Capture(c, tx, collection, change.Id);
            var values = collection.Fields
                .Where(f => f.HasColumn && change.Values.ContainsKey(f.Id))
                .ToDictionary(f => f.Id, f => change.Values[f.Id]);
            var links = new Dictionary<string, List<string>>();
            foreach (var f in collection.Fields.Where(f => f.Link is { Many: true, Reverse: false }))
            {
                if (change.Links?.GetValueOrDefault(f.Id) is { } ids)
                {
                    links[f.Link!.RelationId] = ids.Distinct().ToList();
                }
            }

            // A row whose pasted values and links match what is stored is skipped entirely: no
            // write, no outbox line, no undo entry.
            if (Unchanged(prior, values, links))
            {
                continue; // nothing was pasted here — writing it back would only dirty the journal
            }

            UpsertCore(c, tx, collection, change.Id, values, now, deleted: false);
            foreach (var (relation, ids) in links)
            {
                SetManyLinks(c, tx, relation, change.Id, ids);
            }
            Sql.Outbox(c, tx, "record", "upsert", collection.Id, change.Id, new { id = change.Id, updatedAt = now, values, links });
            putBack.Add(prior);
        }

        tx.Commit();
        if (_history is not null && putBack.Count > 0)
        {
            var journal = new Journal();
            // putBack was filled end to start, so its order is already the reverse of the visual
            // order.
            journal.Add(new PutRecordsOp(collection.Id, putBack)); // back down the visual order — undo reverses it
            _history.Commit(journal, label, collection.Id);
        }
        return putBack.Count;
    }

    /// <summary>True when a full-row write would change nothing.</summary>
    private static bool Unchanged(RecordState before, IReadOnlyDictionary<string, object?> values,
        IReadOnlyDictionary<string, List<string>> links)
    {
        // A missing or soft-deleted record never counts as unchanged, so saving it always writes
        // and revives it.
        return before is { Exists: true, Deleted: false }
            && values.All(kv => object.Equals(before.Values.GetValueOrDefault(kv.Key), kv.Value))
            && links.All(kv => before.Links.GetValueOrDefault(kv.Key) is { } there
                && there.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(kv.Value.Distinct().OrderBy(x => x, StringComparer.Ordinal)));
    }

    /// <summary>Soft-delete: the record leaves every view but stays recoverable (recycle bin).</summary>
    public void Delete(Collection collection, string recordId)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // The state is captured before the flag changes so undo restores the live values.
        var before = _history is null ? null : Capture(c, tx, collection, recordId);
        var now = Sql.Now();
        // This runs even for a missing id; the outbox line is still queued then, but no undo step
        // is filed.
        Sql.Run(c, $"UPDATE {Naming.Quote(collection.TableName)} SET _deleted = 1, _updated_at = @u WHERE id = @id",
            tx, ("@u", now), ("@id", recordId));
        Sql.Outbox(c, tx, "record", "delete", collection.Id, recordId, new { id = recordId, updatedAt = now });
        tx.Commit();
        // Deleting a row that was not there — removing an empty row, say — deletes nothing.
        if (before is not null && before.Exists && !before.Deleted)
        {
            Remember(collection, before, Loc.F("eliminar {0}", UndoData.Describe(collection, before.Values)));
        }
    }

    /// <summary>Files a one-record change as its own undo step.</summary>
    private void Remember(Collection collection, RecordState before, string label)
    {
        var journal = new Journal();
        journal.Add(new PutRecordsOp(collection.Id, new[] { before }));
        _history!.Commit(journal, label, collection.Id);
    }

    // ── sync ───────────────────────────────────────────────────────

    /// <summary>Apply one remote outbox operation. Last-write-wins on the record's updated_at.</summary>
    public bool ApplyRemote(SchemaModel schema, string op, string collectionId, JsonElement payload)
    {
        if (!schema.Collections.TryGetValue(collectionId, out var collection))
            return false;

        var id = payload.GetProperty("id").GetString()!;
        var updatedAt = payload.GetProperty("updatedAt").GetString()!;
        var table = Naming.Quote(collection.TableName);

        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // Records arrive without order; links may reference records not created yet — defer FK checks to commit.
        Sql.Run(c, "PRAGMA defer_foreign_keys = ON;", tx);

        if (op == "delete")
        {
            // Only apply the delete if what we hold is not newer than the remote edit.
            Sql.Run(c, $"UPDATE {table} SET _deleted = 1, _updated_at = @u WHERE id = @id AND _updated_at <= @u",
                tx, ("@u", updatedAt), ("@id", id));
            tx.Commit();
            return true;
        }

        var values = new Dictionary<string, object?>();
        if (payload.TryGetProperty("values", out var vals) && vals.ValueKind == JsonValueKind.Object)
        {
            foreach (var f in collection.Fields.Where(f => f.HasColumn))
            {
                if (vals.TryGetProperty(f.Id, out var jv))
                    values[f.Id] = FromJson(jv, f.Type);
            }
        }

        var createdAt = payload.TryGetProperty("createdAt", out var cat) && cat.ValueKind == JsonValueKind.String
            ? cat.GetString() : null;

        // A remote upsert always clears _deleted, so a newer edit brings back a record deleted
        // earlier. An older one changes nothing, links included.
        var applied = UpsertCore(c, tx, collection, id, values, updatedAt, deleted: false, createdAt: createdAt);

        if (applied && payload.TryGetProperty("links", out var links) && links.ValueKind == JsonValueKind.Object)
        {
            foreach (var f in collection.Fields.Where(f => f.Link is { Many: true, Reverse: false }))
            {
                if (links.TryGetProperty(f.Link!.RelationId, out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    SetManyLinks(c, tx, f.Link!.RelationId, id,
                        arr.EnumerateArray().Select(e => e.GetString()!).ToList());
                }
            }
        }

        tx.Commit();
        return true;
    }

    // ── shared write helpers (used by imports and repair) ──────────

    /// <summary>The record's current values, links and deleted flag (Missing when the row is absent).</summary>
    internal static RecordState Capture(SqliteConnection c, SqliteTransaction? tx, Collection collection, string id)
    {
        var stored = collection.Fields.Where(f => f.HasColumn).ToList();
        var cols = string.Join("", stored.Select(f => ", " + Naming.Quote(f.ColumnName)));
        var values = new Dictionary<string, object?>();
        bool deleted;
        using (var cmd = Sql.Cmd(c, $"SELECT _deleted{cols} FROM {Naming.Quote(collection.TableName)} WHERE id = @id",
            tx, ("@id", id)))

        using (var reader = cmd.ExecuteReader())
        {
            if (!reader.Read())
                return RecordState.Missing(id);
            deleted = reader.GetInt64(0) == 1;
            for (int i = 0; i < stored.Count; i++)
                values[stored[i].Id] = reader.IsDBNull(i + 1) ? null : reader.GetValue(i + 1);
        }

        var links = new Dictionary<string, List<string>>();
        foreach (var link in collection.Fields.Where(f => f.Link is { Many: true, Reverse: false }))
        {
            var targets = new List<string>();
            using (var cmd = Sql.Cmd(c,
                $"SELECT to_id FROM {Naming.Quote(Naming.Junction(link.Link!.RelationId))} WHERE from_id = @id",
                tx, ("@id", id)))

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    targets.Add(reader.GetString(0));
            }

            links[link.Link!.RelationId] = targets;
        }

        return new RecordState(id, true, deleted, values, links);
    }

    /// <summary>
    /// Put a record back to a captured state, queuing it for sync too, and return the state it
    /// replaced (undo, bulk edits).
    /// </summary>
    internal static RecordState Put(SqliteConnection c, SqliteTransaction? tx, Collection collection, RecordState state, string now)
    {
        // The captured state returned here is what the caller files for redo, so it is taken
        // before any write.
        var before = Capture(c, tx, collection, state.Id);
        if (state.Deleted)
        {
            // Deleting only touches a live row; deleting an already deleted or missing record
            // writes and queues nothing.
            if (before is { Exists: true } && !before.Deleted)
            {
                Sql.Run(c, $"UPDATE {Naming.Quote(collection.TableName)} SET _deleted = 1, _updated_at = @u WHERE id = @id",
                    tx, ("@u", now), ("@id", state.Id));
                Sql.Outbox(c, tx, "record", "delete", collection.Id, state.Id, new { id = state.Id, updatedAt = now });
            }

            return before;
        }

        var values = collection.Fields.Where(f => f.HasColumn && state.Values.ContainsKey(f.Id))
            .ToDictionary(f => f.Id, f => state.Values[f.Id]);
        UpsertCore(c, tx, collection, state.Id, values, now, deleted: false);

        var links = new Dictionary<string, List<string>>();
        foreach (var f in collection.Fields.Where(f => f.Link is { Many: true, Reverse: false }))
        {
            // A relation absent from the state clears that field's links instead of keeping them.
            var ids = state.Links.GetValueOrDefault(f.Link!.RelationId) ?? new List<string>();
            SetManyLinks(c, tx, f.Link!.RelationId, state.Id, ids);
            links[f.Link!.RelationId] = ids;
        }

        // The outbox carries captured values, stamped with the new timestamp.
        Sql.Outbox(c, tx, "record", "upsert", collection.Id, state.Id, new
        {
            id = state.Id,
            updatedAt = now,
            values,
            links
        });
        // Capture always returns a state, Missing when absent, so before is not null here.
        return before!;
    }

    /// <summary>
    /// Insert a record, or update it in place when it already exists and the incoming stamp is
    /// not older than the stored one; false when an older stamp left the row as it was.
    /// </summary>
    internal static bool UpsertCore(SqliteConnection c, SqliteTransaction? tx, Collection collection, string id,
        IReadOnlyDictionary<string, object?> values, string updatedAt, bool deleted, string? createdAt = null)
    {
        // Only fields present in values are written; a field absent from the dictionary keeps its
        // stored value on update, which is what lets a paste touch some columns and leave the
        // rest.
        var stored = collection.Fields.Where(f => f.HasColumn && values.ContainsKey(f.Id)).ToList();
        var table = Naming.Quote(collection.TableName);
        var cols = new List<string> { "id", "_updated_at", "_deleted" };
        var vals = new List<string> { "@id", "@u", "@d" };
        // _created_at is written only when a remote payload carries it; local writes leave it to
        // the table, so list order follows when the row was first made here.
        if (createdAt is not null)
        {
            cols.Add("_created_at");
            vals.Add("@c");
        }

        cols.AddRange(stored.Select(f => Naming.Quote(f.ColumnName)));
        vals.AddRange(stored.Select((_, i) => "@v" + i));

        // The newer stamp wins: a late, stale sync job must not silently overwrite a newer edit.
        var assignments = new List<string> { "_updated_at = excluded._updated_at", "_deleted = excluded._deleted" };
        assignments.AddRange(stored.Select(f => $"{Naming.Quote(f.ColumnName)} = excluded.{Naming.Quote(f.ColumnName)}"));
        var sql = $"INSERT INTO {table} ({string.Join(", ", cols)}) VALUES ({string.Join(", ", vals)}) " +
                  $"ON CONFLICT(id) DO UPDATE SET {string.Join(", ", assignments)} " +
                  $"WHERE excluded._updated_at >= {table}._updated_at";

        using var cmd = Sql.Cmd(c, sql, tx,
            ("@id", id), ("@u", updatedAt), ("@d", deleted ? 1 : 0));
        if (createdAt is not null)
            cmd.Parameters.AddWithValue("@c", createdAt);
        for (int i = 0; i < stored.Count; i++)
            cmd.Parameters.AddWithValue("@v" + i, values[stored[i].Id] ?? DBNull.Value);
        return cmd.ExecuteNonQuery() > 0;
    }

    private static void SetManyLinks(SqliteConnection c, SqliteTransaction? tx, string relationId, string fromRecordId, IEnumerable<string> toIds)
    {
        var table = Naming.Quote(Naming.Junction(relationId));
        // Links are replaced wholesale: all current rows from this record are removed first, so an
        // empty list leaves none.
        Sql.Run(c, $"DELETE FROM {table} WHERE from_id = @id", tx, ("@id", fromRecordId));
        foreach (var target in toIds.Distinct())
        {
            // INSERT OR IGNORE covers a pair already present in the junction.
            Sql.Run(c, $"INSERT OR IGNORE INTO {table}(from_id, to_id) VALUES(@a, @b)",
                tx, ("@a", fromRecordId), ("@b", target));
        }
    }

    // ── helpers ────────────────────────────────────────────────────

    /// <summary>The SQL expression reading one field's value for display — scalar and formula alike.</summary>
    private static string ValueSql(Field field, Collection collection, SchemaModel schema)
        => FieldSql.Value(field, collection, schema, "r") ?? "r." + Naming.Quote(field.ColumnName);

    /// <summary>Record id → display title.</summary>
    private static Dictionary<string, string> TitleMap(SqliteConnection c, Collection collection, SchemaModel? schema)
    {
        var titleField = collection.TitleField;
        var titleSql = titleField is null ? "r.id"
            : FieldSql.Value(titleField, collection, schema, "r") ?? "r.id";

        var map = new Dictionary<string, string>();
        using var cmd = Sql.Cmd(c, $"SELECT r.id, {titleSql} FROM {Naming.Quote(collection.TableName)} AS r WHERE r._deleted = 0");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // With no title field the raw id is shown; otherwise the title field's type formats
            // it.
            var text = reader.IsDBNull(1) ? "" : titleField is null ? reader.GetString(1) : titleField.Type.Format(reader.GetValue(1));
            // Blank or whitespace titles fall back to RecordText.Untitled, so pickers never show
            // an empty entry.
            map[reader.GetString(0)] = string.IsNullOrWhiteSpace(text) ? RecordText.Untitled : text;
        }

        return map;
    }

    private static Dictionary<string, List<string>> LoadLinkMap(SqliteConnection c, Relation relation, bool reverse)
    {
        // One-to-many stores the target in FkColumn on the from side: one column, no join table
        // to walk. Any other cardinality reads the junction, whose direction depends on which
        // side asks.
        string sql = relation.Cardinality == Cardinality.ManyToOne
            ? $"SELECT id, {Naming.Quote(relation.FkColumn)} FROM {Naming.Quote(Naming.Table(relation.FromCollectionId))} " +
              $"WHERE _deleted = 0 AND {Naming.Quote(relation.FkColumn)} IS NOT NULL"
            : $"SELECT from_id, to_id FROM {Naming.Quote(relation.JunctionTable)}";

        var map = new Dictionary<string, List<string>>();
        using var cmd = Sql.Cmd(c, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var fromId = reader.GetString(0);
            var toId = reader.GetString(1);
            // With reverse set the map is keyed by the target side, so the asking collection looks
            // up its own ids.
            var (key, val) = reverse ? (toId, fromId) : (fromId, toId);
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<string>();
            list.Add(val);
        }

        return map;
    }

    /// <summary>Restore a JSON value to the kind that matches its declared type.</summary>
    private static object? FromJson(JsonElement value, DataType type)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // A string is kept as is only for TEXT columns; any other type goes through
                // conversion.
                return type.SqlType == "TEXT" ? value.GetString() : ConvertFallback();
            case JsonValueKind.Number:
                // An integer column takes a number only when it fits in a long; a fraction falls
                // through to conversion.
                if (type.SqlType == "INTEGER" && value.TryGetInt64(out var l)) return l;
                if (type.SqlType == "REAL") return value.GetDouble();
                return ConvertFallback();
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                return null;
            default:
                return ConvertFallback();
        }

        object? ConvertFallback()
        {
            // The source type is inferred from the JSON kind: true and false become 1 and 0 as
            // booleans, and strings are treated as unbounded short text.
            var raw = value.ValueKind switch
            {
                JsonValueKind.Number when value.TryGetInt64(out var i) => ((object?)i, (DataType)new IntegerType()),
                JsonValueKind.Number => (value.GetDouble(), new DecimalType()),
                JsonValueKind.True => (1L, new BooleanType()),
                JsonValueKind.False => (0L, new BooleanType()),
                JsonValueKind.String => (value.GetString(), new ShortTextType(int.MaxValue)),
                _ => (null, new ShortTextType(int.MaxValue))
            };
            var converted = TypeConversion.Convert(raw.Item1, raw.Item2, type);
            // A value that cannot convert to the declared type is stored as NULL rather than
            // failing the whole remote change.
            return converted.Ok ? converted.Value : null;
        }
    }
}
