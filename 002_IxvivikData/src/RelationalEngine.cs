/*
 * Manages the schema of a SQLite project: collections become tables, stored fields become columns,
 * and links become either a foreign-key column or a junction table, while the catalog tables
 * _collections, _fields and _relations describe them. Each public edit goes through Change, which
 * opens one transaction, lets a Core helper do the work, commits, and then hands the collected
 * Journal to the undo history. The internal Core helpers assume an open transaction and serve two
 * callers: local edits, which pass log = true and write an outbox entry, and ApplyRemoteSchema,
 * which replays other clients' ops with log = false. Several helpers return quietly when their row
 * is missing or already present, so a catalog insert that arrives again does not fail. Type
 * changes read the old column, convert each value through the data types in C#, and retype the
 * formulas that depend on the field.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;
using Ixvivik.Core.Localization;

namespace Ixvivik.Data;

/// DDL: collections, fields and links.
/// Each change keeps the system tables, the physical schema and any outbox entry
/// consistent in a single transaction. With a history, the reverse ops are kept.
public sealed class RelationalEngine(Database db, UndoHistory? history = null)
{
    /// <summary>
    /// Every operation that touches the database opens its own connection from this and disposes it
    /// before returning.
    /// </summary>
    private readonly Database _db = db;
    /// <summary>
    /// When null, Change passes no Journal to the helpers, so no reverse ops are collected.
    /// </summary>
    private readonly UndoHistory? _history = history;

    /// Quota against which collections are counted before creating one; null: no quota to check.
    /// Set by the host; CreateCollection is the only guarded path.
    public PlanLimits? Limits { get; set; }

    /// <summary>
    /// Reads the whole catalog on a fresh connection, outside any transaction.
    /// </summary>
    public SchemaModel LoadSchema()
    {
        using var c = _db.Open();
        return LoadSchema(c, null);
    }

    /// <summary>
    /// Builds the model in three passes. First come collections keyed by id, in position and then
    /// creation order. Next, fields are appended to their collection in position order. Last come
    /// the relations. Taking tx lets a caller read the catalog as its own uncommitted changes have
    /// left it.
    /// </summary>
    internal static SchemaModel LoadSchema(SqliteConnection c, SqliteTransaction? tx)
    {
        var m = new SchemaModel();
        using (var cmd = Sql.Cmd(c, "SELECT id, name, icon FROM _collections ORDER BY position, created_at", tx))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                m.Collections[r.GetString(0)] = new Collection { Id = r.GetString(0), Name = r.GetString(1), Icon = r.GetString(2) };

        using (var cmd = Sql.Cmd(c, """
            SELECT id, collection_id, name, type_key, config_json, position, column_name, is_title, is_reverse
            FROM _fields ORDER BY position
            """, tx))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var f = new Field
                {
                    Id = r.GetString(0),
                    CollectionId = r.GetString(1),
                    Name = r.GetString(2),
                    TypeKey = r.GetString(3),
                    ConfigJson = Sql.Str(r, 4),
                    Position = r.GetInt32(5),
                    ColumnName = Sql.Str(r, 6),
                    IsTitle = r.GetInt32(7) == 1,
                    IsReverse = r.GetInt32(8) == 1
                };
                // A field whose collection_id matches no collection row is skipped rather than
                // failing the load.
                if (m.Collections.TryGetValue(f.CollectionId, out var col)) col.Fields.Add(f);
            }

        // Any cardinality text other than "many_to_one" is read as ManyToMany.
        using (var cmd = Sql.Cmd(c, """
            SELECT id, from_collection_id, to_collection_id, cardinality, fk_column, junction_table, from_field_id, to_field_id
            FROM _relations
            """, tx))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                m.Relations.Add(new Relation
                {
                    Id = r.GetString(0),
                    FromCollectionId = r.GetString(1),
                    ToCollectionId = r.GetString(2),
                    Cardinality = r.GetString(3) == "many_to_one" ? Cardinality.ManyToOne : Cardinality.ManyToMany,
                    FkColumn = Sql.Str(r, 4),
                    JunctionTable = Sql.Str(r, 5),
                    FromFieldId = r.GetString(6),
                    ToFieldId = r.GetString(7)
                });
        return m;
    }

    // ---- public operations: one transaction each, and an undo entry if there is history ----

    public Collection CreateCollection(string name, string icon = "▦", string? titleFieldName = null)
    {
        // Trims first, so "  Tasks  " is stored as "Tasks". An empty name, or one over 80
        // characters after trimming, throws before any connection is opened.
        name = ValidName(name, CollectionNameProblem);
        titleFieldName ??= Loc.T("Nombre");
        Collection? created = null;
        // The lambda assigns created because Change only returns the label and scope. The name
        // test ignores case, so "tasks" collides with an existing "Tasks".
        Change((c, tx, j) =>
        {
            if (Sql.Exists(c, "SELECT 1 FROM _collections WHERE name = @n COLLATE NOCASE", tx, ("@n", name)))
                throw new InvalidOperationException(Loc.T("Ya existe una colección con ese nombre."));
            // Only the count: fields, rows and links are allowed to be over the limit.
            var limits = Limits;
            // The quota is read once into a local. Only when it applies is the current number of
            // collections counted inside this transaction and handed to CheckCollections, before
            // anything is written.
            if (limits is { Applies: true })
            {
                using var cmd = Sql.Cmd(c, "SELECT COUNT(*) FROM _collections", tx);
                limits.CheckCollections(Convert.ToInt32(cmd.ExecuteScalar()), 1);
            }
            var id = Naming.NewId();
            created = CreateCollectionCore(c, tx, id, name, icon, true, j);
            // Every new collection starts with a text field marked as title. The journal thus
            // holds the DeleteCollectionOp from CreateCollectionCore followed by the DeleteFieldOp
            // for this field.
            created.Fields.Add(AddFieldCore(c, tx, Naming.NewId(), id, titleFieldName, "text", null, true, true, j));
            // The first element labels the step in the undo history; the collection id is its
            // scope.
            return (Loc.F("crear la colección «{0}»", name), id);
        });
        return created!;
    }

    /// <summary>
    /// A name already used in the collection is not rejected: UniqueFieldName suffixes it. The
    /// returned Field carries the name actually stored.
    /// </summary>
    public Field AddField(string collectionId, string name, string typeKey, string? configJson = null)
    {
        name = ValidName(name, FieldNameProblem);
        Field? created = null;
        Change((c, tx, j) =>
        {
            created = AddFieldCore(c, tx, Naming.NewId(), collectionId, name, typeKey, configJson, false, true, j);
            return (Loc.F("agregar el campo «{0}»", created.Name), collectionId);
        });
        return created!;
    }

    /// Creates a computed field: the type and the config come from the formula, never from the caller.
    public Field AddComputedField(string collectionId, string name, string formula)
    {
        name = ValidName(name, FieldNameProblem);
        // The formula is checked against a schema read outside the write transaction, before
        // Change opens one. A failing check throws with the checker's own message and writes
        // nothing.
        var model = LoadSchema();
        if (!model.Collections.TryGetValue(collectionId, out var col))
            throw new InvalidOperationException(Loc.T("La colección ya no existe."));
        var check = Formula.Check(formula, col, model);
        if (!check.Ok) throw new InvalidOperationException(check.Error!);
        Field? created = null;
        Change((c, tx, j) =>
        {
            // If check.ConfigJson reads as a formula, AddFieldCore gives the field no physical
            // column.
            created = AddFieldCore(c, tx, Naming.NewId(), collectionId, name, check.TypeKey!,
                check.ConfigJson, false, true, j);
            return (Loc.F("agregar el campo «{0}»", created.Name), collectionId);
        });
        return created!;
    }

    /// Replaces the formula of a computed field: the current type is checked against the new one
    /// before anything is written, so an incompatible formula can never reach the catalog.
    public void SetFormula(string fieldId, string formula)
    {
        // The field is searched for in every collection. Passing selfId tells the checker which
        // field the formula belongs to.
        var model = LoadSchema();
        var f = model.Collections.Values.SelectMany(c => c.Fields).FirstOrDefault(f => f.Id == fieldId)
                ?? throw new InvalidOperationException(Loc.T("El campo ya no existe."));
        if (!f.IsComputed)
            throw new InvalidOperationException(Loc.F("«{0}» se carga a mano: no tiene fórmula.", f.Name));
        var check = Formula.Check(formula, model.Collections[f.CollectionId], model, selfId: fieldId);
        if (!check.Ok) throw new InvalidOperationException($"«{f.Name}»: {check.Error}");
        // SetFormulaCore itself ignores a field that has a column or is a link, and a config that
        // does not read as a formula. The IsComputed test above reports the stored-field case to
        // the user instead of letting it pass silently.
        Change((c, tx, j) =>
        {
            SetFormulaCore(c, tx, fieldId, check.TypeKey!, check.ConfigJson, true, j);
            return (Loc.F("cambiar la fórmula de «{0}»", f.Name), f.CollectionId);
        });
    }

    public Relation LinkCollections(string fromCollectionId, string toCollectionId, Cardinality cardinality,
        string? fromFieldName = null, string? toFieldName = null)
    {
        Relation? rel = null;
        Change((c, tx, j) =>
        {
            // The relation and both link fields get fresh ids here. These ids travel in the
            // outbox, so other clients create rows with the same ids. Collection names for the
            // label are read after the link is made.
            rel = LinkCore(c, tx, Naming.NewId(), fromCollectionId, toCollectionId, cardinality,
                Naming.NewId(), Naming.NewId(), fromFieldName, toFieldName, true, j);
            return (Loc.F("vincular «{0}» con «{1}»",
                CollectionName(c, tx, fromCollectionId), CollectionName(c, tx, toCollectionId)), fromCollectionId);
        });
        return rel!;
    }

    public void RenameCollection(string collectionId, string name)
    {
        name = ValidName(name, CollectionNameProblem);
        Change((c, tx, j) =>
        {
            // The old name is read before the rename, so the history label shows the name the user
            // knew.
            var old = CollectionName(c, tx, collectionId);
            RenameCollectionCore(c, tx, collectionId, name, true, j);
            return (Loc.F("cambiar el nombre de «{0}»", old), collectionId);
        });
    }

    public void DeleteCollection(string collectionId)
    {
        Change((c, tx, j) =>
        {
            var name = CollectionName(c, tx, collectionId);
            DeleteCollectionCore(c, tx, collectionId, true, j);
            return (Loc.F("eliminar la colección «{0}»", name), collectionId);
        });
    }

    public void RenameField(string fieldId, string name)
    {
        name = ValidName(name, FieldNameProblem);
        Change((c, tx, j) =>
        {
            // For a field that is gone, FieldInfo yields empty strings and RenameFieldCore returns
            // without writing.
            var (colId, oldName) = FieldInfo(c, tx, fieldId);
            RenameFieldCore(c, tx, fieldId, name, true, j);
            return (Loc.F("cambiar el nombre de «{0}»", oldName), colId);
        });
    }

    public void DeleteField(string fieldId)
    {
        Change((c, tx, j) =>
        {
            // For a link field, the helper removes the whole relation, including the paired link
            // field in the other collection.
            var (colId, name) = FieldInfo(c, tx, fieldId);
            DeleteFieldCore(c, tx, fieldId, true, j);
            return (Loc.F("quitar el campo «{0}»", name), colId);
        });
    }

    public void SetTitleField(string fieldId)
    {
        Change((c, tx, j) =>
        {
            var (colId, name) = FieldInfo(c, tx, fieldId);
            // A link field cannot become the title: SetTitleCore finds no row for it and changes
            // nothing.
            SetTitleCore(c, tx, fieldId, true, j);
            return (Loc.F("usar «{0}» como título", name), colId);
        });
    }

    public void SetChoiceOptions(string fieldId, IReadOnlyList<string> options)
    {
        // Options are trimmed, blanks are dropped, and duplicates are removed ignoring case,
        // keeping the first spelling. For example, [" Red", "red ", "", "Blue"] becomes ["Red",
        // "Blue"].
        var clean = options.Select(o => o.Trim()).Where(o => o.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // At least one option must survive cleaning; a list such as ["  ", ""] throws before any
        // write.
        if (clean.Count < 1)
            throw new ArgumentException(Loc.T("Una lista necesita al menos una opción."));
        Change((c, tx, j) =>
        {
            var (colId, name) = FieldInfo(c, tx, fieldId);
            SetOptionsCore(c, tx, fieldId, clean, true, j);
            return (Loc.F("cambiar las opciones de «{0}»", name), colId);
        });
    }

    /// Changes a field's type without losing its data: every stored value is converted to the
    /// new type. What cannot be converted is emptied, and it is the user who is asked first
    /// (PreviewTypeChange). The whole change is one undo step, like renaming.
    public void ChangeFieldType(string fieldId, string typeKey, string? config = null)
    {
        // A type key missing from DataTypeRegistry.Catalog is rejected before any transaction is
        // opened.
        Selectable(typeKey);
        Change((c, tx, j) =>
        {
            // The schema is read inside the transaction, so Followers can compare this state with
            // the one after the change.
            var schema = LoadSchema(c, tx);
            var f = Retypable(schema, fieldId);
            // Reassigning the captured parameter replaces a null config with TypeConfig's default
            // for the target type, for example a choice built from the stored values.
            config = TypeConfig(c, tx, f, typeKey, config);
            // With the same type and the same config, nothing is written and the journal stays
            // empty.
            if (f.TypeKey == typeKey && f.ConfigJson == config)
                return ("", f.CollectionId);
            // Each type change gets a new physical column named from the field id plus eight
            // characters of a fresh id, so old and new columns coexist while values are copied.
            // The schema is reloaded afterwards so Followers sees the retyped field.
            ChangeTypeCore(c, tx, fieldId, typeKey, config,
                Naming.Column(fieldId, Naming.NewId()[..8]), true, j);
            // A computed field that reads this one follows its new type.
            foreach (var (follower, check) in Followers(schema, LoadSchema(c, tx)).Moves)
                SetFormulaCore(c, tx, follower.Id, check.TypeKey!, check.ConfigJson, true, j);
            return (Loc.F("cambiar el tipo de «{0}»", f.Name), f.CollectionId);
        });
    }

    /// What changing this field's type would do to its data, without touching anything.
    public TypeChangePreview PreviewTypeChange(string fieldId, string typeKey, string? config = null)
    {
        Selectable(typeKey);
        using var c = _db.Open();
        // The transaction only provides a consistent read. It is disposed without Commit, which
        // rolls it back, so nothing computed here is kept.
        using var tx = c.BeginTransaction();
        var schema = LoadSchema(c, tx);
        var field = Retypable(schema, fieldId);
        config = TypeConfig(c, tx, field, typeKey, config);
        var newType = DataTypeRegistry.Create(typeKey, config);

        // filled counts non-deleted rows with non-blank text. unconvertible counts those the
        // conversion rejects. lost keeps at most three distinct examples of them.
        int filled = 0, unconvertible = 0;
        var lost = new List<string>();
        (string From, string To)? sample = null;
        foreach (var v in UndoData.ReadColumn(c, tx, field.CollectionId, field.ColumnName))
        {
            if (v.Deleted) continue;
            // Blankness is judged on the value's text under the current type, so a value that
            // renders as spaces is neither filled nor lost.
            var raw = TypeConversion.Text(v.Value, field.Type).Trim();
            if (raw.Length == 0) continue;
            filled++;
            // sample keeps the first converted value whose formatted text differs from its
            // original. While the kept pair reads the same on both sides, for example ("5", "5"),
            // a later value replaces it. A null result is never taken.
            var got = TypeConversion.Convert(v.Value, field.Type, newType);
            if (!got.Ok)
            {
                unconvertible++;
                // A 40-character value is shown as its first 29 characters plus an ellipsis, 30 in
                // all. The duplicate test on lost ignores case under the current culture.
                var shown = raw.Length > 30 ? raw[..29] + "…" : raw;
                if (lost.Count < 3 && !lost.Contains(shown, StringComparer.CurrentCultureIgnoreCase))
                    lost.Add(shown);
            }
            else if (got.Value != null && (sample == null || sample.Value.From == sample.Value.To))
                sample = (raw, newType.Format(got.Value));
        }

        // Everything computed over this column, in the whole project, if the type moves.
        var after = LoadSchema(c, tx);
        // A second load is patched in memory by swapping the field for a retyped copy that keeps
        // its column. Followers then sees the schema as it would stand, without anything being
        // written.
        var col = after.Collections[field.CollectionId];
        col.Fields[col.Fields.FindIndex(f => f.Id == fieldId)] = Retyped(field, typeKey, config, field.ColumnName);
        // Only the names of computed fields that would no longer fit the schema are reported.
        var affected = Followers(schema, after).Changed.Select(f => f.Name).ToList();

        return new TypeChangePreview(filled, unconvertible, lost, sample, affected);
    }

    /// The distinct values stored in a field, exactly as they are written, in order.
    public IReadOnlyList<string> DistinctValues(string fieldId)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // Resolving through Retypable means computed and link fields throw instead of returning
        // values.
        var field = Retypable(LoadSchema(c, tx), fieldId);
        return DistinctValues(c, tx, field);
    }

    public void ReorderFields(string collectionId, IReadOnlyList<string> fieldIds)
    {
        Change((c, tx, j) =>
        {
            // The label reads the collection name after the reorder. A collection with no fields
            // gets no reorder, but the step is still committed.
            ReorderFieldsCore(c, tx, collectionId, fieldIds, true, j);
            return (Loc.F("ordenar los campos de «{0}»", CollectionName(c, tx, collectionId)), collectionId);
        });
    }

    /// Applies what other devices pushed, in the order it came: schema ops here, record ops
    /// through RecordRepository.ApplyRemote against the schema as it stands by then.
    public void ApplyRemoteChanges(IEnumerable<AppliedChange> changes)
    {
        var records = new RecordRepository(_db);
        // Cached between record ops and dropped after each schema op. A record op is thus applied
        // against the schema that every earlier change produced. It is loaded only when a record
        // op needs it.
        SchemaModel? schema = null;
        foreach (var change in changes)
        {
            // Changes whose entity is neither "schema" nor "record" are skipped.
            if (change.Entity == "schema")
            {
                ApplyRemoteSchema(change.Op, change.Payload);
                schema = null;
            }
            else if (change.Entity == "record")
                records.ApplyRemote(schema ??= LoadSchema(), change.Op, change.CollectionId, change.Payload);
        }
    }

    /// Applies a schema op that came from another client through the outbox, replaying it by id.
    /// Does not log to the outbox, it arrived from there.
    public void ApplyRemoteSchema(string op, JsonElement p)
    {
        // One transaction per op. log is false and no journal is passed, so the replay writes no
        // outbox entry and adds nothing to undo.
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // An op name not listed matches no case, and the empty transaction is still committed.
        switch (op)
        {
            case "collection.create":
                // A missing or non-string icon falls back to the same default that
                // CreateCollection uses.
                CreateCollectionCore(c, tx, Str(p, "id"), Str(p, "name"), Str(p, "icon") ?? "▦", false);
                break;
            case "collection.rename":
                RenameCollectionCore(c, tx, Str(p, "id"), Str(p, "name"), false);
                break;
            case "collection.delete":
                DeleteCollectionCore(c, tx, Str(p, "id"), false);
                break;
            case "field.add":
                // The sender's column name is reused, so both clients address the same physical
                // column. isTitle must be present as a JSON boolean, or GetProperty/GetBoolean
                // throws.
                AddFieldCore(c, tx, Str(p, "id"), Str(p, "collectionId"), Str(p, "name"), Str(p, "typeKey"),
                    Str(p, "config"), p.GetProperty("isTitle").GetBoolean(), false, column: Str(p, "column"));
                break;
            case "field.type":
                // Replays with the column generated on the sending client. ChangeTypeCore returns
                // false when that column is already the field's own.
                ChangeTypeCore(c, tx, Str(p, "id"), Str(p, "typeKey"), Str(p, "config"), Str(p, "column")!, false);
                break;
            case "field.rename":
                RenameFieldCore(c, tx, Str(p, "id"), Str(p, "name"), false);
                break;
            case "field.delete":
                DeleteFieldCore(c, tx, Str(p, "id"), false);
                break;
            case "field.title":
                SetTitleCore(c, tx, Str(p, "id"), false);
                break;
            case "field.options":
                SetOptionsCore(c, tx, Str(p, "id"),
                    [.. p.GetProperty("options").EnumerateArray().Select(e => e.GetString()!)], false);
                break;
            case "field.formula":
                SetFormulaCore(c, tx, Str(p, "id"), Str(p, "typeKey"), Str(p, "config"), false);
                break;
            case "field.order":
                ReorderFieldsCore(c, tx, Str(p, "collectionId"),
                    [.. p.GetProperty("fieldIds").EnumerateArray().Select(e => e.GetString()!)], false);
                break;
            case "relation.link":
                // Cardinality arrives as the enum's name, written by cardinality.ToString() on the
                // sender, and is parsed back. The link names are the ones the sender actually
                // stored.
                LinkCore(c, tx, Str(p, "id"), Str(p, "fromId"), Str(p, "toId"),
                    Enum.Parse<Cardinality>(Str(p, "cardinality")!), Str(p, "fromFieldId"), Str(p, "toFieldId"),
                    Str(p, "fromName"), Str(p, "toName"), false);
                break;
        }
        tx.Commit();
    }

    // ---- atomic operations: open the transaction and commit ----

    private void Change(Func<SqliteConnection, SqliteTransaction, Journal?, (string Label, string Scope)> work)
    {
        // Order matters: the work runs and the transaction commits before the history sees the
        // journal. An exception inside work disposes the transaction uncommitted, which rolls it
        // back, and nothing reaches the history.
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // A journal exists exactly when a history does, so j! is non-null whenever _history is.
        var j = _history == null ? null : new Journal();
        var (label, scope) = work(c, tx, j);
        tx.Commit();
        _history?.Commit(j!, label, scope);
    }

    /// Name of a collection, for the activity label.
    private static string CollectionName(SqliteConnection c, SqliteTransaction tx, string id) =>
        Sql.Scalar(c, "SELECT name FROM _collections WHERE id = @id", tx, ("@id", id)) ?? "";

    /// Collection and current name of a field.
    private static (string Collection, string Name) FieldInfo(SqliteConnection c, SqliteTransaction tx, string fieldId)
    {
        // A missing field yields two empty strings rather than an exception; callers test the
        // collection id's length.
        using var cmd = Sql.Cmd(c, "SELECT collection_id, name FROM _fields WHERE id = @id", tx, ("@id", fieldId));
        using var r = cmd.ExecuteReader();
        return r.Read() ? (r.GetString(0), r.GetString(1)) : ("", "");
    }

    // ---- atomic helpers: assume an open transaction. `log` = write to the outbox so other clients see it ----

    internal static void RenameCollectionCore(SqliteConnection c, SqliteTransaction tx, string id, string name,
        bool log, Journal? j = null)
    {
        // If the collection is gone, the rename does nothing.
        var old = Sql.Scalar(c, "SELECT name FROM _collections WHERE id = @id", tx, ("@id", id));
        if (old == null) return;
        // The case-insensitive duplicate test runs only for local renames. A replayed rename is
        // written as sent.
        if (log && Sql.Exists(c, "SELECT 1 FROM _collections WHERE name = @n COLLATE NOCASE AND id <> @id", tx, ("@n", name), ("@id", id)))
            throw new InvalidOperationException(Loc.T("Ya existe otra colección con ese nombre."));
        Sql.Run(c, "UPDATE _collections SET name = @n WHERE id = @id", tx, ("@n", name), ("@id", id));
        if (log) Sql.Outbox(c, tx, "schema", "collection.rename", id, null, new { id, name });
        // The reverse op is journaled only when the name really changed.
        if (old != name) j?.Add(new RenameCollectionOp(id, old));
    }

    internal static void DeleteCollectionCore(SqliteConnection c, SqliteTransaction tx, string id,
        bool log, Journal? j = null)
    {
        // Links are removed first, both those leaving this collection and those arriving at it.
        // Each relation's fields, columns and junction table are then journaled and cleared before
        // the table goes.
        if (!Sql.Exists(c, "SELECT 1 FROM _collections WHERE id = @id", tx, ("@id", id))) return;
        var rels = new List<string>();
        using (var cmd = Sql.Cmd(c, "SELECT id FROM _relations WHERE from_collection_id = @id OR to_collection_id = @id", tx, ("@id", id)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) rels.Add(r.GetString(0));
        foreach (var r in rels) DeleteRelationCore(c, tx, r, j);

        // What the engine cannot rebuild is saved first: the collection's own data
        // (its links were captured above).
        if (j != null)
            j.Add(CaptureCollection(c, tx, id));

        var table = Naming.Table(id);
        // If another table still references this one, it is emptied instead of dropped.
        bool referenced = Sql.Exists(c,
            "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name <> @t AND sql LIKE @ref", tx,
            ("@t", table), ("@ref", "%REFERENCES " + Naming.Quote(table) + "%"));
        // The LIKE test above matches any other table whose CREATE statement contains REFERENCES
        // followed by this table's quoted name.
        Sql.Run(c, referenced ? "DELETE FROM " + Naming.Quote(table) : "DROP TABLE IF EXISTS " + Naming.Quote(table), tx);
        Sql.Run(c, "DELETE FROM _collections WHERE id = @id", tx, ("@id", id));
        if (log) Sql.Outbox(c, tx, "schema", "collection.delete", id, null, new { id });
    }

    internal static void RenameFieldCore(SqliteConnection c, SqliteTransaction tx, string fieldId, string name,
        bool log, Journal? j = null)
    {
        // The requested name may come back suffixed if another field in the collection has it, for
        // example "Price" becoming "Price (2)". The outbox then carries the suffixed name.
        var (colId, old) = FieldInfo(c, tx, fieldId);
        if (colId.Length == 0) return;
        name = UniqueFieldName(c, tx, colId, name, fieldId);
        Sql.Run(c, "UPDATE _fields SET name = @n WHERE id = @id", tx, ("@n", name), ("@id", fieldId));
        if (log) Sql.Outbox(c, tx, "schema", "field.rename", colId, null, new { id = fieldId, name });
        if (old != name) j?.Add(new RenameFieldOp(fieldId, colId, old));
    }

    internal static void DeleteFieldCore(SqliteConnection c, SqliteTransaction tx, string fieldId,
        bool log, Journal? j = null)
    {
        string? colId = null, name = null, typeKey = null, config = null, column = null;
        bool isTitle = false;
        using (var cmd = Sql.Cmd(c, "SELECT collection_id, name, type_key, config_json, column_name, is_title FROM _fields WHERE id = @id", tx, ("@id", fieldId)))
        using (var r = cmd.ExecuteReader())
            if (r.Read()) { colId = r.GetString(0); name = r.GetString(1); typeKey = r.GetString(2); config = Sql.Str(r, 3); column = Sql.Str(r, 4); isTitle = r.GetInt32(5) == 1; }
        if (colId == null) return;
        // A link field is deleted through its relation, whose id comes from the field's config.
        // This also removes the paired link field on the other side.
        if (typeKey == "link")
            DeleteRelationCore(c, tx, ((LinkType)DataTypeRegistry.Create("link", config)).RelationId, j);
        else
        {
            // stored is false for a computed field with no column, or for a column missing from
            // the table; no values are read then.
            bool stored = column != null && ColumnExists(c, tx, Naming.Table(colId), column);
            // The restore op keeps the field's catalog state, the collection's field order and the
            // column's values. All are read before the column is emptied.
            j?.Add(new RestoreFieldOp(colId,
                new FieldState(fieldId, name!, typeKey!, config, isTitle, column),
                UndoData.FieldOrder(c, tx, colId),
                stored ? UndoData.ReadColumn(c, tx, colId, column!) : []));
            // The column stays in the table, emptied: the history kept its values.
            if (stored) Sql.Run(c, $"UPDATE {Naming.Quote(Naming.Table(colId))} SET {Naming.Quote(column!)} = NULL", tx);
            Sql.Run(c, "DELETE FROM _fields WHERE id = @id", tx, ("@id", fieldId));
        }
        // The outbox entry is written for link and stored fields alike.
        if (log) Sql.Outbox(c, tx, "schema", "field.delete", colId!, null, new { id = fieldId });
    }

    internal static void SetTitleCore(SqliteConnection c, SqliteTransaction tx, string fieldId, bool log, Journal? j = null)
    {
        // Link fields are excluded by the query, so they never become the title.
        var colId = Sql.Scalar(c, "SELECT collection_id FROM _fields WHERE id = @id AND type_key <> 'link'", tx, ("@id", fieldId));
        if (colId == null) return;
        var previous = Sql.Scalar(c, "SELECT id FROM _fields WHERE collection_id = @c AND is_title = 1", tx, ("@c", colId));
        // One statement sets the flag on this field and clears it on every other field of the
        // collection, leaving this field as its only title.
        Sql.Run(c, "UPDATE _fields SET is_title = CASE WHEN id = @id THEN 1 ELSE 0 END WHERE collection_id = @c", tx, ("@id", fieldId), ("@c", colId));
        if (log) Sql.Outbox(c, tx, "schema", "field.title", colId, null, new { id = fieldId });
        // The undo op names the previous title. Nothing is journaled when there was none or when
        // it was this field.
        if (previous != null && previous != fieldId) j?.Add(new SetTitleOp(previous, colId));
    }

    internal static void SetOptionsCore(SqliteConnection c, SqliteTransaction tx, string fieldId,
        IReadOnlyList<string> options, bool log, Journal? j = null)
    {
        string? colId = null, config = null;
        // Only a choice field is found; any other type leaves its config unchanged.
        using (var cmd = Sql.Cmd(c, "SELECT collection_id, config_json FROM _fields WHERE id = @id AND type_key = 'choice'", tx, ("@id", fieldId)))
        using (var r = cmd.ExecuteReader())
            if (r.Read()) { colId = r.GetString(0); config = Sql.Str(r, 1); }
        if (colId == null) return;
        // The whole config is replaced. With ["Red", "Blue"] it becomes
        // {"options":["Red","Blue"]}.
        Sql.Run(c, "UPDATE _fields SET config_json = @cfg WHERE id = @id", tx,
            ("@cfg", JsonSerializer.Serialize(new { options })), ("@id", fieldId));
        if (log) Sql.Outbox(c, tx, "schema", "field.options", colId, null, new { id = fieldId, options });
        // Old options are parsed from the previous config. A change in order alone counts, since
        // SequenceEqual compares position by position.
        var before = DataTypeRegistry.Create("choice", config).Options;
        if (!before.SequenceEqual(options)) j?.Add(new SetOptionsOp(fieldId, colId, [.. before]));
    }

    /// Stores the type and formula of a computed field. `log` = entry in the outbox,
    /// written inside this same transaction.
    internal static void SetFormulaCore(SqliteConnection c, SqliteTransaction tx, string fieldId,
        string typeKey, string? config, bool log, Journal? j = null)
    {
        string? colId = null, oldType = null, oldConfig = null;
        using (var cmd = Sql.Cmd(c, "SELECT collection_id, type_key, config_json FROM _fields WHERE id = @id AND column_name IS NULL AND type_key <> 'link'", tx, ("@id", fieldId)))
        using (var r = cmd.ExecuteReader())
            if (r.Read()) { colId = r.GetString(0); oldType = r.GetString(1); oldConfig = Sql.Str(r, 2); }
        // A stored or link field, or a config that does not read as a formula, is left untouched.
        if (colId == null || Formula.Read(config) == null) return;
        Sql.Run(c, "UPDATE _fields SET type_key = @t, config_json = @cfg WHERE id = @id", tx,
            ("@t", typeKey), ("@cfg", config), ("@id", fieldId));
        if (log) Sql.Outbox(c, tx, "schema", "field.formula", colId, null, new { id = fieldId, typeKey, config });
        // Nothing is journaled when the field had no config or when neither type nor config
        // changed.
        if (oldConfig != null && (oldConfig != config || oldType != typeKey))
            j?.Add(new SetFormulaOp(fieldId, colId, oldType!, oldConfig));
    }

    /// Moves a stored field to another type in a new physical column, converting what it
    /// can and emptying the rest. Returns false if there is nothing to change — a computed
    /// field, a link, or one already moved to `column`.
    ///
    /// `column` is generated by the caller and travels in the outbox, so every client ends up
    /// with the same physical name.
    internal static bool ChangeTypeCore(SqliteConnection c, SqliteTransaction tx, string fieldId,
        string typeKey, string? config, string column, bool log, Journal? j = null)
    {
        string? colId = null, oldType = null, oldConfig = null, oldColumn = null;
        using (var cmd = Sql.Cmd(c,
            "SELECT collection_id, type_key, config_json, column_name FROM _fields WHERE id = @id AND column_name IS NOT NULL AND type_key <> 'link'",
            tx, ("@id", fieldId)))
        using (var r = cmd.ExecuteReader())
            if (r.Read()) { colId = r.GetString(0); oldType = r.GetString(1); oldConfig = Sql.Str(r, 2); oldColumn = r.GetString(3); }
        // When oldColumn equals column, this op has already moved the field there, so a repeat
        // returns false without writing.
        if (colId == null || oldColumn == column) return false;

        // Both types are built before any DDL, so an unknown key or a bad config throws while the
        // table is still untouched.
        var oldTypeInstance = DataTypeRegistry.Create(oldType!, oldConfig);
        var newType = DataTypeRegistry.Create(typeKey, config);
        // A link and a formula are not stored values: neither is reached by this path.
        if (newType is LinkType || Formula.Read(config) != null)
            throw new InvalidOperationException(Loc.T("Un campo no puede pasar a ser un vínculo ni una fórmula."));

        var table = Naming.Table(colId);
        // A column that already exists is emptied instead of added again.
        if (ColumnExists(c, tx, table, column))
            Sql.Run(c, $"UPDATE {Naming.Quote(table)} SET {Naming.Quote(column)} = NULL", tx);
        else Sql.Run(c, DdlBuilder.AddColumn(colId, column, newType), tx);

        // Old values are read first and converted by the types, not by the database.
        var old = ColumnExists(c, tx, table, oldColumn!)
            ? UndoData.ReadColumn(c, tx, colId, oldColumn!)
            : new List<ColumnValue>();
        // One prepared UPDATE is reused, with its two parameters reset for each row. Rows whose
        // conversion fails or yields null are skipped, which leaves the new column NULL for them.
        using (var upd = Sql.Cmd(c, $"UPDATE {Naming.Quote(table)} SET {Naming.Quote(column)} = @v WHERE id = @id", tx,
            ("@v", null), ("@id", null)))
        {
            foreach (var v in old)
            {
                var got = TypeConversion.Convert(v.Value, oldTypeInstance, newType);
                if (got.Ok && got.Value != null)
                {
                    upd.Parameters["@v"].Value = got.Value;
                    upd.Parameters["@id"].Value = v.RecordId;
                    upd.ExecuteNonQuery();
                }
            }
        }
        // The old column is not left stale behind: with another type it would only weigh the
        // table down and confound a read that goes through the catalog.
        if (old.Count > 0) Sql.Run(c, $"UPDATE {Naming.Quote(table)} SET {Naming.Quote(oldColumn!)} = NULL", tx);

        // The catalog is repointed to the new column last. The journal keeps the old type, config,
        // column and every old value, which the emptied old column no longer holds.
        Sql.Run(c, "UPDATE _fields SET type_key = @t, config_json = @cfg, column_name = @col WHERE id = @id", tx,
            ("@t", typeKey), ("@cfg", config), ("@col", column), ("@id", fieldId));
        if (log) Sql.Outbox(c, tx, "schema", "field.type", colId, null, new { id = fieldId, typeKey, config, column });
        j?.Add(new ChangeTypeOp(fieldId, colId, oldType!, oldConfig, oldColumn!, old));
        return true;
    }

    internal static void ReorderFieldsCore(SqliteConnection c, SqliteTransaction tx, string collectionId,
        IReadOnlyList<string> fieldIds, bool log, Journal? j = null)
    {
        // Ignore the ids that do not belong to the collection or do not exist, and append the
        // ones left over at the end: a half-sent list does not lose fields.
        var old = UndoData.FieldOrder(c, tx, collectionId);
        // A collection with no fields has nothing to order; the op is dropped without an outbox
        // entry.
        if (old.Count == 0) return;
        // Example: stored [a, b, c, d] and fieldIds [c, x, a, c]. The list gives [c, a], since x
        // is unknown and the second c is a duplicate. Then b and d follow in their old order, so
        // positions become c=1, a=2, b=3, d=4.
        var order = fieldIds.Where(old.Contains).Distinct().Concat(old.Where(id => !fieldIds.Contains(id))).ToList();
        for (var i = 0; i < order.Count; i++)
            Sql.Run(c, "UPDATE _fields SET position = @p WHERE id = @id", tx, ("@p", i + 1), ("@id", order[i]));
        // The outbox carries the normalized order, not the list as it was received.
        if (log) Sql.Outbox(c, tx, "schema", "field.order", collectionId, null, new { collectionId, fieldIds = order });
        if (!order.SequenceEqual(old)) j?.Add(new ReorderOp(collectionId, old));
    }

    private static void DeleteRelationCore(SqliteConnection c, SqliteTransaction tx, string relationId, Journal? j = null)
    {
        string? from = null, to = null, fk = null, junction = null, fromField = null, toField = null;
        var card = Cardinality.ManyToOne;
        using (var cmd = Sql.Cmd(c, "SELECT from_collection_id, fk_column, junction_table, from_field_id, to_field_id, to_collection_id, cardinality FROM _relations WHERE id = @id", tx, ("@id", relationId)))
        using (var r = cmd.ExecuteReader())
        {
            // An unknown relation id does nothing.
            if (!r.Read()) return;
            from = r.GetString(0); fk = Sql.Str(r, 1); junction = Sql.Str(r, 2);
            fromField = r.GetString(3); toField = r.GetString(4); to = r.GetString(5);
            card = r.GetString(6) == "many_to_one" ? Cardinality.ManyToOne : Cardinality.ManyToMany;
        }
        // Before anything is removed, the journal captures the relation row, the foreign-key
        // values of the source table, every junction pair, both link field names and both
        // collections' field order.
        if (j != null)
        {
            var rel = new Relation { Id = relationId, FromCollectionId = from!, ToCollectionId = to!,
                Cardinality = card, FkColumn = fk, JunctionTable = junction, FromFieldId = fromField!, ToFieldId = toField! };
            var fkValues = fk != null && ColumnExists(c, tx, Naming.Table(from!), fk)
                ? UndoData.ReadColumn(c, tx, from!, fk!) : new List<ColumnValue>();
            var pairs = new List<(string Source, string Target)>();
            if (junction != null && Sql.Exists(c, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @t", tx, ("@t", junction)))
                using (var cmd = Sql.Cmd(c, "SELECT from_id, to_id FROM " + Naming.Quote(junction), tx))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) pairs.Add((r.GetString(0), r.GetString(1)));
            // The undo puts both link fields back with their names.
            j.Add(new RestoreRelationOp(rel,
                FieldInfo(c, tx, fromField!).Name, FieldInfo(c, tx, toField!).Name,
                UndoData.FieldOrder(c, tx, from!), UndoData.FieldOrder(c, tx, to!), fkValues, pairs));
        }
        // The junction table goes entirely; a foreign-key column is only emptied.
        if (junction != null) Sql.Run(c, "DROP TABLE IF EXISTS " + Naming.Quote(junction), tx);
        // The foreign key column stays in the table, emptied.
        if (fk != null && ColumnExists(c, tx, Naming.Table(from!), fk))
            Sql.Run(c, $"UPDATE {Naming.Quote(Naming.Table(from!))} SET {Naming.Quote(fk)} = NULL", tx);
        // Both link fields, forward and reverse, are deleted in one statement, then the relation
        // row.
        Sql.Run(c, "DELETE FROM _fields WHERE id IN (@a, @b)", tx, ("@a", fromField), ("@b", toField));
        Sql.Run(c, "DELETE FROM _relations WHERE id = @id", tx, ("@id", relationId));
    }

    internal static Collection CreateCollectionCore(SqliteConnection c, SqliteTransaction tx, string id,
        string name, string icon, bool log, Journal? j = null, int? position = null)
    {
        // The table DDL runs before the catalog row is inserted.
        Sql.Run(c, DdlBuilder.CreateCollectionTable(id), tx);
        // An explicit position wins. Otherwise the new row goes one past the highest: existing
        // positions 1, 2 and 5 give 6, and an empty catalog gives 1. INSERT OR IGNORE turns an id
        // already in the catalog into zero rows added.
        int added = Sql.Run(c, """
            INSERT OR IGNORE INTO _collections(id, name, icon, position)
            VALUES(@id, @n, @i, COALESCE(@p, (SELECT COALESCE(MAX(position), 0) + 1 FROM _collections)))
            """, tx, ("@id", id), ("@n", name), ("@i", icon), ("@p", position));
        if (log) Sql.Outbox(c, tx, "schema", "collection.create", id, null, new { id, name, icon });
        // The undo op is journaled only when a row was actually inserted.
        if (added > 0) j?.Add(new DeleteCollectionOp(id));
        // The returned Collection carries no fields; CreateCollection adds the title field to it.
        return new Collection { Id = id, Name = name, Icon = icon };
    }

    /// Everything the engine cannot rebuild on its own once this collection disappears.
    /// Called once its links are gone and before its table is.
    private static RestoreCollectionOp CaptureCollection(SqliteConnection c, SqliteTransaction tx, string id)
    {
        // These defaults stand if the collection row is missing.
        string name = "", icon = "▦";
        int position = 0;
        using (var cmd = Sql.Cmd(c, "SELECT name, icon, position FROM _collections WHERE id = @id", tx, ("@id", id)))
        using (var r = cmd.ExecuteReader())
            if (r.Read()) { name = r.GetString(0); icon = r.GetString(1); position = r.GetInt32(2); }

        var fields = new List<FieldState>();
        var columns = new List<(string FieldId, string Column)>();
        var table = Naming.Table(id);
        // Link fields are left out here; the relation ops journaled before this call restore them.
        using (var cmd = Sql.Cmd(c, """
            SELECT id, name, type_key, config_json, column_name, is_title
            FROM _fields WHERE collection_id = @id AND type_key <> 'link' ORDER BY position
            """, tx, ("@id", id)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                string? col = Sql.Str(r, 4);
                fields.Add(new FieldState(r.GetString(0), r.GetString(1), r.GetString(2), Sql.Str(r, 3),
                    r.GetInt32(5) == 1, col));
                if (col != null) columns.Add((r.GetString(0), col));
            }

        // Stored values via their physical columns: every collection table has the same layout.
        columns.RemoveAll(col => !ColumnExists(c, tx, table, col.Column));
        var rows = new List<RowState>();
        // Each remaining quoted column is appended after the three fixed columns, so reader index
        // i + 3 matches columns[i].
        var cols = string.Join("", columns.Select(col => ", " + Naming.Quote(col.Column)));
        using (var cmd = Sql.Cmd(c, $"SELECT id, _created_at, _deleted{cols} FROM {Naming.Quote(table)} ORDER BY rowid", tx))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var values = new Dictionary<string, object>();
                // NULL cells are left out of the dictionary, so a restored row only sets what was
                // there.
                for (var i = 0; i < columns.Count; i++)
                    if (!r.IsDBNull(i + 3)) values[columns[i].FieldId] = r.GetValue(i + 3);
                // _deleted is read as an integer, and only 1 counts as deleted.
                rows.Add(new RowState(r.GetString(0), r.GetString(1), r.GetInt64(2) == 1, values));
            }

        return new RestoreCollectionOp(id, name, icon, position, fields, rows);
    }

    internal static Field AddFieldCore(SqliteConnection c, SqliteTransaction tx, string id, string collectionId,
        string name, string typeKey, string? config, bool isTitle, bool log, Journal? j = null, string? column = null)
    {
        // Building the type first rejects an unknown key, a bad config or a link type before any
        // DDL runs.
        var type = DataTypeRegistry.Create(typeKey, config);
        if (type is LinkType) throw new InvalidOperationException("Los vínculos se crean con LinkCollections().");
        if (!Sql.Exists(c, "SELECT 1 FROM _collections WHERE id = @id", tx, ("@id", collectionId)))
            throw new InvalidOperationException(Loc.T("La colección ya no existe."));
        name = UniqueFieldName(c, tx, collectionId, name, id);
        var computed = Formula.Read(config) != null;
        // A computed field never gets a column. A stored field keeps the column passed in, as on a
        // replay, or gets one derived from its id.
        column = computed ? null : column ?? Naming.Column(id);
        // After the type is validated, so a rejected config creates no column.
        if (column != null && !ColumnExists(c, tx, Naming.Table(collectionId), column))
            Sql.Run(c, DdlBuilder.AddColumn(collectionId, column, type), tx);
        // ON CONFLICT(id) DO NOTHING turns an id already present into zero rows added. A new field
        // goes one past the collection's highest position.
        int added = Sql.Run(c, """
            INSERT INTO _fields(id, collection_id, name, type_key, config_json, position, column_name, is_title)
            VALUES(@id, @c, @n, @t, @cfg, (SELECT COALESCE(MAX(position), 0) + 1 FROM _fields WHERE collection_id = @c), @col, @title)
            ON CONFLICT(id) DO NOTHING
            """, tx, ("@id", id), ("@c", collectionId), ("@n", name), ("@t", typeKey), ("@cfg", config), ("@col", column), ("@title", isTitle ? 1 : 0));
        // The previous title is looked up before the others are cleared, so the undo can give the
        // title back to it.
        var prevTitle = isTitle ? Sql.Scalar(c, "SELECT id FROM _fields WHERE collection_id = @c AND is_title = 1 AND id <> @id", tx, ("@c", collectionId), ("@id", id)) : null;
        if (isTitle) Sql.Run(c, "UPDATE _fields SET is_title = 0 WHERE collection_id = @c AND id <> @id", tx, ("@c", collectionId), ("@id", id));
        if (log) Sql.Outbox(c, tx, "schema", "field.add", collectionId, null, new { id, collectionId, name, typeKey, config, isTitle, column });
        if (prevTitle != null) j?.Add(new SetTitleOp(prevTitle, collectionId));
        // The journal holds the title restore first, then the field deletion, and the second only
        // when the row was new.
        if (added > 0) j?.Add(new DeleteFieldOp(id, collectionId));
        return new Field { Id = id, CollectionId = collectionId, Name = name, TypeKey = typeKey, ConfigJson = config, ColumnName = column, IsTitle = isTitle };
    }

    internal static Relation LinkCore(SqliteConnection c, SqliteTransaction tx, string relationId,
        string fromId, string toId, Cardinality cardinality, string fromFieldId, string toFieldId,
        string? fromName, string? toName, bool log, Journal? j = null)
    {
        var fromCol = Sql.Scalar(c, "SELECT name FROM _collections WHERE id = @id", tx, ("@id", fromId))
                      ?? throw new InvalidOperationException(Loc.T("La colección de origen ya no existe."));
        var toCol = Sql.Scalar(c, "SELECT name FROM _collections WHERE id = @id", tx, ("@id", toId))
                    ?? throw new InvalidOperationException(Loc.T("La colección de destino ya no existe."));

        string? fk = null, junction = null;
        // Both collection names are required; a missing one throws before any DDL runs.
        if (cardinality == Cardinality.ManyToOne) // "Varios a uno": a FK column hangs off `from`.
        {
            // The FK column name derives from the relation id, so a column already present is
            // found and its DDL skipped.
            fk = Naming.FkColumn(relationId);
            if (!ColumnExists(c, tx, Naming.Table(fromId), fk))
                Sql.Run(c, DdlBuilder.AddForeignKey(fromId, toId, relationId), tx);
        }
        else // "Varios a varios": a join table.
        {
            junction = Naming.Junction(relationId);
            Sql.Run(c, DdlBuilder.CreateJunction(relationId, fromId, toId), tx);
        }

        bool many = cardinality == Cardinality.ManyToMany;
        // The forward field's many flag follows the cardinality. The reverse field on the target
        // is always many, and both configs carry the relation id and the other collection's id.
        var fromConfig = JsonSerializer.Serialize(new { relationId, targetCollectionId = toId, many, reverse = false });
        // Default names are the other collection's name, for example a link from Tasks to People
        // named "People". UniqueFieldName may suffix it, and the names actually used are what the
        // outbox sends.
        var fromFieldName = InsertLinkField(c, tx, fromFieldId, fromId, fromName ?? toCol, fromConfig, fk, false);
        var toConfig = JsonSerializer.Serialize(new { relationId, targetCollectionId = fromId, many = true, reverse = true });
        var toFieldName = InsertLinkField(c, tx, toFieldId, toId, toName ?? fromCol, toConfig, null, true);

        // The relation row is inserted last and ignored if its id exists. The undo entry is added
        // only when it was inserted.
        if (Sql.Run(c, """
            INSERT OR IGNORE INTO _relations(id, from_collection_id, to_collection_id, cardinality, fk_column, junction_table, from_field_id, to_field_id)
            VALUES(@id, @f, @t, @card, @fk, @j, @ff, @tf)
            """, tx, ("@id", relationId), ("@f", fromId), ("@t", toId),
            ("@card", cardinality == Cardinality.ManyToOne ? "many_to_one" : "many_to_many"),
            ("@fk", fk), ("@j", junction), ("@ff", fromFieldId), ("@tf", toFieldId)) > 0)
            j?.Add(new DeleteFieldOp(fromFieldId, fromId));

        if (log)
            Sql.Outbox(c, tx, "schema", "relation.link", fromId, null,
                new { id = relationId, fromId, toId, cardinality = cardinality.ToString(),
                      fromFieldId, toFieldId, fromName = fromFieldName, toName = toFieldName });
        return new Relation { Id = relationId, FromCollectionId = fromId, ToCollectionId = toId,
            Cardinality = cardinality, FkColumn = fk, JunctionTable = junction,
            FromFieldId = fromFieldId, ToFieldId = toFieldId };
    }

    /// Creates a `_fields` row of type link pointing to a relation. Returns the field name actually used.
    private static string InsertLinkField(SqliteConnection c, SqliteTransaction tx, string fieldId, string collectionId,
        string name, string configJson, string? column, bool reverse)
    {
        // The link field is appended after the collection's last position and is never the title.
        // column is the FK column for a forward many-to-one field and null otherwise.
        name = UniqueFieldName(c, tx, collectionId, name, fieldId);
        Sql.Run(c, """
            INSERT INTO _fields(id, collection_id, name, type_key, config_json, position, column_name, is_title, is_reverse)
            VALUES(@id, @c, @n, 'link', @cfg, (SELECT COALESCE(MAX(position), 0) + 1 FROM _fields WHERE collection_id = @c), @col, 0, @rev)
            ON CONFLICT(id) DO NOTHING
            """, tx, ("@id", fieldId), ("@c", collectionId), ("@n", name), ("@cfg", configJson), ("@col", column), ("@rev", reverse ? 1 : 0));
        return name;
    }

    // ---- validation ----

    private static string CollectionNameProblem => Loc.T("La colección necesita un nombre de entre 1 y 80 caracteres.");
    private static string FieldNameProblem => Loc.T("El campo necesita un nombre de entre 1 y 80 caracteres.");

    internal static string ValidName(string? name, string problem)
    {
        var n = name?.Trim() ?? "";
        // Null becomes empty and throws. The range is checked on the trimmed text, so 80
        // characters plus surrounding spaces pass.
        return n.Length is < 1 or > 80 ? throw new ArgumentException(problem) : n;
    }

    /// <summary>
    /// The comparison ignores case and skips the field's own row, so renaming a field to its
    /// current name keeps it. If "Price" and "Price (2)" are both taken, the loop tries "Price (2)"
    /// and then returns "Price (3)".
    /// </summary>
    private static string UniqueFieldName(SqliteConnection c, SqliteTransaction tx, string collectionId, string name, string ownId)
    {
        var candidate = name;
        int n = 2;
        while (Sql.Exists(c, "SELECT 1 FROM _fields WHERE collection_id = @c AND name = @n COLLATE NOCASE AND id <> @id", tx,
            ("@c", collectionId), ("@n", candidate), ("@id", ownId)))
            candidate = $"{name} ({n++})";
        return candidate;
    }

    private static void Selectable(string typeKey)
    {
        // Only keys listed in the registry's catalog are accepted as target types.
        if (!DataTypeRegistry.Catalog.Any(t => t.Key == typeKey))
            throw new ArgumentException(Loc.T("Un campo no puede pasar a ese tipo."));
    }

    private static Field Retypable(SchemaModel schema, string fieldId)
    {
        // The checks run in order: missing field, computed field, then link or column-less field,
        // each with its own message.
        var f = schema.Collections.Values.SelectMany(c => c.Fields).FirstOrDefault(f => f.Id == fieldId)
                ?? throw new InvalidOperationException(Loc.T("El campo ya no existe."));
        if (f.IsComputed)
            throw new InvalidOperationException(Loc.F("«{0}» se calcula solo: su tipo sale de la fórmula.", f.Name));
        if (f.Link != null || !f.HasColumn)
            throw new InvalidOperationException(Loc.F("«{0}» es un vínculo: no se le puede cambiar el tipo.", f.Name));
        return f;
    }

    /// The schema exactly as it would be once this field's type changed: the check and the
    /// preview run against it before anything is written.
    private static Field Retyped(Field f, string typeKey, string? config, string? column) => new()
    {
        Id = f.Id, CollectionId = f.CollectionId, Name = f.Name, TypeKey = typeKey,
        ConfigJson = config, Position = f.Position, ColumnName = column,
        IsTitle = f.IsTitle, IsReverse = f.IsReverse
    };

    /// What the target type needs in order to be usable at all — and nothing more.
    /// A text whose longest value exceeds 120 characters records that length.
    /// A choice takes the distinct values already stored; a field without any gets
    /// Yes/No, never an empty list that would reject every value.
    private static string? TypeConfig(SqliteConnection c, SqliteTransaction tx, Field f, string typeKey, string? config)
    {
        // A config supplied by the caller is used unchanged, with no check against the stored
        // data.
        if (config != null) return config;
        switch (typeKey)
        {
            case "text":
                // Lengths come from each value's trimmed text under the current type; an empty
                // column gives 0.
                int longest = UndoData.ReadColumn(c, tx, f.CollectionId, f.ColumnName!)
                    .Select(v => TypeConversion.Text(v.Value, f.Type).Trim().Length).DefaultIfEmpty(0).Max();
                // With a longest value of 150 characters the config becomes {"max":150}. At
                // 120 or less the config is null.
                return longest <= 120 ? null : JsonSerializer.Serialize(new { max = longest });
            case "choice":
                // Deleted rows and blanks are left out of the offered options.
                var offered = DistinctValues(c, tx, f);
                return JsonSerializer.Serialize(new {
                    options = offered.Count > 0 ? (IReadOnlyList<string>)offered : [Loc.T("Sí"), Loc.T("No")] });
            default:
                return null;
        }
    }

    private static List<string> DistinctValues(SqliteConnection c, SqliteTransaction tx, Field f)
    {
        // Duplicates are found with a culture-aware, case-insensitive comparer. If "Red" and then
        // "red" are read, only "Red" is kept: the first spelling in read order wins.
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var values = new List<string>();
        foreach (var v in UndoData.ReadColumn(c, tx, f.CollectionId, f.ColumnName!))
        {
            var text = TypeConversion.Text(v.Value, f.Type).Trim();
            if (!v.Deleted && text.Length > 0 && seen.Add(text)) values.Add(text);
        }
        return values;
    }

    /// The computed fields a type change moves along with the one it changed. `after` is
    /// the schema with the change already applied; `before`, without it. Whatever cannot be
    /// computed — a formula that already broke somewhere before — stays where it is.
    private static (List<(Field Follower, FormulaCheck Check)> Moves, List<Field> Changed)
        Followers(SchemaModel before, SchemaModel after)
    {
        // was maps each computed field that is sound in the before schema to the type its formula
        // produced there.
        var was = new Dictionary<string, string>();
        foreach (var col in before.Collections.Values)
            foreach (var f in col.Fields.Where(f => f.IsComputed
                     && Ixvivik.Core.Formulas.FieldSql.Problem(f, col, before) == null))
            {
                var check = Ixvivik.Core.Formulas.Formula.Check(f.Formula, col, before, selfId: f.Id);
                if (check.Ok) was[f.Id] = check.TypeKey!;
            }

        var moves = new List<(Field, FormulaCheck)>();
        var moved = new HashSet<string>();
        bool again = true;
        // Each retyped follower is written back into after, so a formula that reads it is checked
        // against its new type on the next pass. A field moves at most once, and the loop ends
        // after a pass that moves nothing.
        while (again)  // a formula that builds on another, built on the same type
        {
            again = false;
            foreach (var col in after.Collections.Values)
                for (int i = 0; i < col.Fields.Count; i++)
                {
                    var f = col.Fields[i];
                    // Only fields that were sound before, and have not yet moved, are considered.
                    if (!was.TryGetValue(f.Id, out var prev) || moved.Contains(f.Id)) continue;
                    var check = Ixvivik.Core.Formulas.Formula.Check(f.Formula, col, after, selfId: f.Id);
                    // There is no move when the formula fails now or still yields the type the
                    // field already has.
                    if (!check.Ok || check.TypeKey == f.TypeKey) continue;
                    bool coherent = Ixvivik.Core.Formulas.FieldSql.Problem(f, col, after) == null;
                    // A formula moves along while its type is still the one its formula gave,
                    // or while it no longer fits the schema as it is.
                    if (f.TypeKey != prev && coherent) continue;
                    // Example: a formula that gave number, on a field still typed number, now
                    // gives text, so it moves. A field whose stored type was set apart from its
                    // formula's type and still fits stays put. The copy has no column, as a
                    // computed field needs none.
                    col.Fields[i] = Retyped(f, check.TypeKey!, check.ConfigJson, null);
                    moves.Add((f, check));
                    moved.Add(f.Id);
                    again = true;
                }
        }

        // changed lists every formula field that was sound before and no longer fits after,
        // judging moved fields in their retyped form; this is what the preview reports.
        var changed = after.Collections.Values
            .SelectMany(col => col.Fields.Where(f => was.ContainsKey(f.Id)
                && Ixvivik.Core.Formulas.FieldSql.Problem(f, col, after) != null)).ToList();
        return (moves, changed);
    }

    internal static bool ColumnExists(SqliteConnection c, SqliteTransaction tx, string table, string column) =>
        Sql.Exists(c, "SELECT 1 FROM pragma_table_info(@t) WHERE name = @n", tx, ("@t", table), ("@n", column));

    /// <summary>
    /// Returns null for an absent property, or for one that is not a JSON string such as a number
    /// or null.
    /// </summary>
    private static string? Str(JsonElement p, string name) =>
        p.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
