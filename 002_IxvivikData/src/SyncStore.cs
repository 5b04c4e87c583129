/*
 * Keeps the local SQLite side of sync: the `_outbox` queue that is read and trimmed in `seq`
 * order, and the key/value rows of `_sync_state` (device id, account, role, pull cursor, last sync
 * time). Each public method opens its own connection through `_db.Open`. Writes with several steps
 * share one transaction, so they commit together or not at all. When an account is linked, the
 * whole local content can be queued as operations in a set order: schema, then plain record
 * values, then links. This order means a replayer meets collections, fields and target records
 * before anything that points at them.
 */
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Data;

/// <summary>Todo lo que el motor de sync necesita de la base local: la outbox,
/// el estado de sync, y la construcción de la "foto" para cuando se activa el
/// sync o se vincula una cuenta.</summary>
public sealed class SyncStore
{
    private readonly Database _db;

    public SyncStore(Database db) => _db = db;

    // ---- outbox ----------------------------------------------------------

    public IReadOnlyList<OutboxEntry> PendingOutbox(int max = 500)
    {
        using var c = _db.Open();
        // Rows come back oldest first, capped at `max` (500 by default). Columns 3 and 4 may be
        // NULL and are read through `Sql.Str`.
        using var cmd = Sql.Cmd(c, "SELECT seq, entity, op, collection_id, record_id, payload_json FROM _outbox ORDER BY seq LIMIT @n", null, ("@n", max));
        using var r = cmd.ExecuteReader();
        var list = new List<OutboxEntry>();
        while (r.Read())
            list.Add(new OutboxEntry(r.GetInt64(0), r.GetString(1), r.GetString(2), Sql.Str(r, 3), Sql.Str(r, 4), r.GetString(5)));
        return list;
    }

    public int PendingCount()
    {
        using var c = _db.Open();
        using var cmd = Sql.Cmd(c, "SELECT COUNT(*) FROM _outbox");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void MarkSent(IEnumerable<long> seqs)
    {
        // Everything up to the highest sequence is deleted, not only the listed ones. For example,
        // {5, 7} also removes 6. This relies on entries being sent in the `seq` order
        // `PendingOutbox` returns. An empty `seqs` makes `Max` throw `InvalidOperationException`
        // before any connection is opened.
        var upToSeq = seqs.Max();
        using var c = _db.Open();
        Sql.Run(c, "DELETE FROM _outbox WHERE seq <= @s", null, ("@s", upToSeq));
    }

    // ---- estado de sync --------------------------------------------------

    public string? GetState(string key)
    {
        using var c = _db.Open();
        return Sql.Scalar(c, "SELECT value FROM _sync_state WHERE key = @k", null, ("@k", key));
    }

    public void SetState(string key, string value)
    {
        using var c = _db.Open();
        SetState(c, null, key, value);
    }

    /// <summary>
    /// The upsert keeps one row per key: writing an existing key replaces its value. SQLite only
    /// accepts `ON CONFLICT(key)` if `key` has a unique constraint or index.
    /// </summary>
    private static void SetState(SqliteConnection c, SqliteTransaction? tx, string key, string value) =>
        Sql.Run(c,
            @"INSERT INTO _sync_state(key, value) VALUES(@k, @v)
              ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            tx, ("@k", key), ("@v", value));

    public string GetOrCreateDeviceId()
    {
        var id = GetState("device_id");
        if (id != null)
            return id;
        // The "N" format gives 32 hex digits without hyphens. The id is stored on first use and
        // reused on every later call.
        id = Guid.NewGuid().ToString("N");
        SetState("device_id", id);
        return id;
    }

    /// <summary>
    /// A null `account_id` is what makes `Connection` return null, so this key is what marks an
    /// account as linked.
    /// </summary>
    public string? AccountId => GetState("account_id");
    public string? AccountEmail => GetState("account_email");

    /// <summary>Con qué se sincroniza este aparato; null mientras no hay cuenta vinculada.</summary>
    public SyncConnection? Connection() => AccountId is null ? null
        : new SyncConnection(GetOrCreateDeviceId(),
            Enum.TryParse<SyncRole>(GetState("role"), out var role) ? role : SyncRole.Writer);

    /// <summary>Si el administrador de la cuenta le quitó la escritura a este aparato.</summary>
    public bool IsWriterDisabled() => GetState("writer_disabled") == "1";

    /// <summary>El cursor de descarga guardado: desde dónde se pide lo nuevo.</summary>
    public long LastPulledSeq() => long.TryParse(GetState("pull_cursor"), out var seq) ? seq : 0;

    /// <summary>Guarda el cursor de descarga y la hora de esta sincronización.</summary>
    public void AdvancePull(long cursor)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // The invariant culture writes the cursor without group separators, matching the
        // `long.TryParse` in `LastPulledSeq`.
        SetState(c, tx, "pull_cursor", cursor.ToString(CultureInfo.InvariantCulture));
        // The cursor and `synced_at` are written in the same transaction, so the stored time
        // always belongs to the stored cursor.
        SetState(c, tx, "synced_at", Sql.Now());
        tx.Commit();
    }

    /// <summary>La última sincronización completa, en hora local; null si no hubo ninguna.</summary>
    public DateTime? LastSyncedAt() =>
        DateTime.TryParse(GetState("synced_at"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at) ? at.ToLocalTime() : null;

    /// <summary>Resumen liviano para la UI.</summary>
    public DataSummary Summary()
    {
        using var c = _db.Open();
        var schema = RelationalEngine.LoadSchema(c, null);
        long rows = 0;
        foreach (var col in schema.Collections.Values)
        {
            // Only rows with `_deleted = 0` count. For example, two collections with 3 and 4 live
            // rows give `DataSummary(2, 7)`.
            using var cmd = Sql.Cmd(c, $"SELECT COUNT(*) FROM {Naming.Quote(col.TableName)} WHERE _deleted = 0");
            rows += Convert.ToInt64(cmd.ExecuteScalar());
        }
        return new DataSummary(schema.Collections.Count, rows);
    }

    // ---- foto inicial ----------------------------------------------------

    /// <summary>
    /// Deja los datos locales listos para sincronizar con la cuenta. Se vacía
    /// la outbox y el cursor de descarga vuelve a cero.
    /// </summary>
    /// <param name="upload">si se encola todo el contenido como operaciones</param>
    public void LinkAccount(string accountId, string email, bool upload)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // The old queue is dropped first, so the outbox afterwards holds only the snapshot, or
        // nothing when `upload` is false.
        Sql.Run(c, "DELETE FROM _outbox", tx);
        if (upload)
            QueueEverything(c, tx);
        // A zero cursor makes the next pull start from the beginning. If anything above throws,
        // the transaction is not committed and the old outbox, cursor and account stay as they
        // were.
        SetState(c, tx, "pull_cursor", "0");
        SetState(c, tx, "account_id", accountId);
        SetState(c, tx, "account_email", email);
        tx.Commit();
    }

    public void UnlinkAccount()
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // `device_id`, `role`, `writer_disabled`, `synced_at` and the outbox rows are kept. Only
        // the account and the pull cursor are forgotten.
        Sql.Run(c, "DELETE FROM _sync_state WHERE key IN ('account_id', 'account_email', 'pull_cursor')", tx);
        tx.Commit();
    }

    /// <summary>Vacía el contenido sin borrar el schema ni la cuenta.</summary>
    public void ClearData()
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // The key names are copied to a list before the loop. Each collection is deleted with
        // `log: false`.
        foreach (var name in RelationalEngine.LoadSchema(c, tx).Collections.Keys.ToList())
            RelationalEngine.DeleteCollectionCore(c, tx, name, log: false);
        // Blocks and the outbox are emptied in the same transaction as the collections. The
        // account keys in `_sync_state` stay in place.
        Sql.Run(c, "DELETE FROM _blocks; DELETE FROM _outbox;", tx);
        tx.Commit();
    }

    /// <summary>Encola schema, registros y links como operaciones; los links
    /// many-to-many se leen de las filas de las junturas.</summary>
    private static void QueueEverything(SqliteConnection c, SqliteTransaction tx)
    {
        var schema = RelationalEngine.LoadSchema(c, tx);
        var collections = schema.Collections.Values.ToList();

        // 1. schema primero, en el ixvivik en que puede reproducirse
        foreach (var col in collections)
        {
            Sql.Outbox(c, tx, "schema", "collection.create", col.Id, null, new { id = col.Id, name = col.Name, icon = col.Icon });
            // Link fields are left out here. They reach the other side through the `relation.link`
            // operations below.
            foreach (var f in col.Fields.Where(f => f.Link == null))
                Sql.Outbox(c, tx, "schema", "field.add", col.Id, null, new
                {
                    id = f.Id, collectionId = col.Id, name = f.Name, typeKey = f.TypeKey, config = f.ConfigJson,
                    isTitle = f.IsTitle, column = f.ColumnName,
                });
        }

        var fieldById = collections.SelectMany(col => col.Fields).ToDictionary(f => f.Id);
        // A relation is queued only when both of its field ids are found among the loaded fields;
        // otherwise it is skipped.
        foreach (var rel in schema.Relations)
            if (fieldById.TryGetValue(rel.FromFieldId, out var from) && fieldById.TryGetValue(rel.ToFieldId, out var to))
                Sql.Outbox(c, tx, "schema", "relation.link", rel.FromCollectionId, null, new
                {
                    id = rel.Id, fromId = rel.FromCollectionId, toId = rel.ToCollectionId,
                    cardinality = rel.Cardinality.ToString(),
                    fromFieldId = from.Id, toFieldId = to.Id, fromName = from.Name, toName = to.Name,
                });

        // Field order goes after the relations, so the id list can include the link fields they
        // create.
        foreach (var col in collections)
            Sql.Outbox(c, tx, "schema", "field.order", col.Id, null, new { collectionId = col.Id, fieldIds = col.Fields.Select(f => f.Id).ToList() });

        // 2. registros (sin los links, que van después)
        var alive = new Dictionary<string, HashSet<string>>();
        foreach (var col in collections)
        {
            // Only plain fields whose column really exists in the table are read, so a field
            // without a physical column does not break the SELECT.
            var plain = col.Fields.Where(f => f.HasColumn && f.Link == null && RelationalEngine.ColumnExists(c, tx, col.TableName, f.ColumnName)).ToList();
            // For example, columns "a" and "b" give `, "a", "b"` after the three fixed columns,
            // which is why values start at reader index 3.
            var extra = string.Join("", plain.Select(f => ", " + Naming.Quote(f.ColumnName)));
            // `alive` maps each collection id to the ids of its live records. `QueueLinks` uses it
            // to drop links to rows that are not in the snapshot.
            var ids = alive[col.Id] = new HashSet<string>(StringComparer.Ordinal);
            // `rowid` breaks ties between rows with the same `_created_at`, which keeps the queue
            // order stable.
            using var cmd = Sql.Cmd(c,
                $"SELECT id, _created_at, _updated_at{extra} FROM {Naming.Quote(col.TableName)} "
                + $"WHERE _deleted = 0 ORDER BY _created_at, rowid", tx);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetString(0);
                var values = new Dictionary<string, object?>();
                // NULL columns are left out of `values`, and values are keyed by field id, not by
                // column name.
                for (int i = 0; i < plain.Count; i++)
                    if (!r.IsDBNull(i + 3))
                        values[plain[i].Id] = r.GetValue(i + 3);
                ids.Add(id);
                // This first upsert carries an empty `links` map. Links come later in a second
                // upsert for the same id.
                Sql.Outbox(c, tx, "record", "upsert", col.Id, id, new
                {
                    id,
                    createdAt = r.GetString(1),
                    updatedAt = r.GetString(2),
                    values,
                    links = new Dictionary<string, List<string>>(),
                });
            }
        }

        // 3. links
        foreach (var col in collections)
            QueueLinks(c, tx, schema, col, alive);
    }

    private static void QueueLinks(SqliteConnection c, SqliteTransaction tx, SchemaModel schema, Collection collection, Dictionary<string, HashSet<string>> alive)
    {
        // Single links are columns on this table. Reverse sides are skipped, so each link is
        // queued once, from the side that owns it.
        var links = collection.Fields.Where(f => f.Link is { Many: false, Reverse: false } && f.HasColumn && RelationalEngine.ColumnExists(c, tx, collection.TableName, f.ColumnName)).ToList();
        var many = collection.Fields.Where(f => f.Link is { Many: true, Reverse: false }).ToList();
        if (links.Count == 0 && many.Count == 0)
            return;

        // This map is keyed by record id and holds the update time, the single-link values and the
        // many-to-many lists for each live record.
        var pending = new Dictionary<string, (string At, Dictionary<string, object?> Values, Dictionary<string, List<string>> Links)>();

        var extra = string.Join("", links.Select(f => ", " + Naming.Quote(f.ColumnName)));
        // The link columns follow `id` and `_updated_at`, hence the offset of 2 below.
        using (var cmd = Sql.Cmd(c, $"SELECT id, _updated_at{extra} FROM {Naming.Quote(collection.TableName)} WHERE _deleted = 0 ORDER BY _created_at, rowid", tx))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var values = new Dictionary<string, object?>();
                for (int i = 0; i < links.Count; i++)
                {
                    var target = r.IsDBNull(i + 2) ? null : r.GetString(i + 2);
                    // Un link sólo vale si apunta a una fila que exista.
                    if (Resolves(links[i], target))
                        values[links[i].Id] = target;
                }
                pending[r.GetString(0)] = (r.GetString(1), values, new Dictionary<string, List<string>>());
            }

        foreach (var field in many)
        {
            // A relation that cannot be found, or has no junction table, contributes no links.
            var relation = schema.FindRelation(field.Link!.RelationId);
            if (relation?.JunctionTable is not { } junction)
                continue;
            using var cmd = Sql.Cmd(c, $"SELECT from_id, to_id FROM {Naming.Quote(junction)}", tx);
            using var r = cmd.ExecuteReader();
            // Junction rows whose `from_id` is not a live record of this collection, or whose
            // target is not alive, are ignored.
            while (r.Read())
                if (pending.TryGetValue(r.GetString(0), out var rec) && Resolves(field, r.GetString(1)))
                {
                    // `rec` is a copy of the tuple, but `Links` is the same dictionary stored in
                    // `pending`, so these additions are kept. The lists are keyed by relation id.
                    if (!rec.Links.TryGetValue(relation.Id, out var to))
                        rec.Links[relation.Id] = to = new List<string>();
                    to.Add(r.GetString(1));
                }
        }

        // Records with no resolvable link get no second upsert. This upsert sends `updatedAt` but
        // no `createdAt`.
        foreach (var (id, (at, values, manyLinks)) in pending)
            if (values.Count > 0 || manyLinks.Count > 0)
                Sql.Outbox(c, tx, "record", "upsert", collection.Id, id, new { id, updatedAt = at, values, links = manyLinks });

        // For example, with `alive[B] = {"x"}` and a field pointing at B, "x" resolves while "y"
        // and null do not.
        bool Resolves(Field field, string? target) =>
            target is not null && alive.TryGetValue(field.Link!.TargetCollectionId, out var to) && to.Contains(target);
    }
}

/// <summary>Lo que puede hacer este aparato en la cuenta.</summary>
public enum SyncRole { Writer, Reader }

/// <summary>La cuenta vinculada vista desde este aparato.</summary>
public sealed record SyncConnection(string DeviceId, SyncRole Role);
