using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Import;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Data;

/// <summary>
/// Writes mapped spreadsheet sheets into the database as new collections: one per sheet, with a field
/// per value column, links to other sheets and to collections extracted from a column, the records
/// themselves and one outbox event per record.
/// <para>
/// Formula columns are rewritten to point at the fields' ids before any field exists, and afterwards
/// every value computed inside SQLite is compared with the one Excel saved; each computed field that
/// differs is reported by name.
/// </para></summary>
public sealed class ImportService(Database db, UndoHistory? history = null)
{
    /// <summary>The limits an import is checked against. Null while there is nothing to enforce.</summary>
    public PlanLimits? Limits { get; set; }

    /// <summary>The key of one spreadsheet column across every sheet of an import:
    /// <c>«sheet key»:«column index»</c>.</summary>
    public static string ColumnRef(string sheetKey, int sourceIndex) =>
        sheetKey + ":" + sourceIndex.ToString(CultureInfo.InvariantCulture);

    public ImportOutcome Import(string collectionName, IReadOnlyList<ImportColumn> columns,
        IReadOnlyList<SheetRow> rows) =>
        Import([new ImportSheet("1", collectionName, columns, rows)]);

    public ImportOutcome Import(IReadOnlyList<ImportSheet> sheets, IProgress<double>? progress = null,
        string? label = null)
    {
        if (sheets.Count == 0)
            throw new InvalidOperationException(Loc.T("Elige al menos una hoja para importar."));
        // Sheet names are compared ignoring case under the current culture, so "Clientes" and
        // "clientes" count as a clash. The same comparer is used below against the existing
        // collections.
        var aliases = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var sheet in sheets)
        {
            var named = RelationalEngine.ValidName(sheet.CollectionName,
                Loc.F("La hoja «{0}» necesita un nombre de entre 1 y 80 caracteres.", sheet.Key));
            if (sheet.Columns.Count == 0)
                throw new InvalidOperationException(Loc.F("Elige al menos una columna de «{0}» para importar.", named));
            if (!aliases.Add(named))
                throw new InvalidOperationException(Loc.F(
                    "Dos hojas no pueden llamarse igual («{0}»). Cámbiale el nombre a una.", named));
        }
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        // Links between the new collections may point at records inserted later in this transaction:
        // the foreign keys are checked when it commits.
        Sql.Run(c, "PRAGMA defer_foreign_keys = ON;", tx);
        var journal = history is null ? null : new Journal();

        var existing = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        using (var cmd = Sql.Cmd(c, "SELECT name FROM _collections", tx))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) existing.Add(r.GetString(0));

        foreach (var sheet in sheets)
        {
            var named = sheet.CollectionName.Trim();
            if (existing.Contains(named))
                throw new InvalidOperationException(Loc.F(
                    "Ya existe una colección «{0}». Cámbiale el nombre para importarla.", named));
        }

        // Las colecciones nuevas son estas hojas más las que se extraen de una columna.
        var limits = Limits;
        // The count passed to CheckCollections includes one collection for each NewCollection
        // column, because each of those columns is turned into a collection of its own.
        if (limits is { Applies: true })
        {
            limits.CheckCollections(existing.Count,
                sheets.Count + sheets.Sum(s => s.Columns.Count(col => col.Kind == ImportColumnKind.NewCollection)));
            foreach (var sheet in sheets)
                limits.CheckImport(sheet.CollectionName.Trim(), sheet.Rows.Count);
        }

        // One id per spreadsheet column for the whole import, assigned before anything else, because a
        // formula may point at a column that is only turned into a field further down and at a column
        // of another sheet.
        var ids = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var sheet in sheets)
            foreach (var column in sheet.Columns)
                ids[ColumnRef(sheet.Key, column.SourceIndex)] = Naming.NewId();
        string FormulaId(ImportSheet sheet, ImportColumn column) => ids[ColumnRef(sheet.Key, column.SourceIndex)];
        int blanked = 0;
        var examples = new List<string>();
        void Blank(SheetRow row, string field, object? cell, string? error)
        {
            blanked++;
            if (examples.Count < 8)
                examples.Add($"{row.Where}, {field}: «{Shorten(CellConverter.ToText(cell))}» {error}");
        }

        // Columns made into collections of their own: each gets a collection named by the plural of
        // the column, created in pass 2.
        var extracted = new List<Target>();

        // Pass 1: one collection per sheet and its value fields. Formulas are rewritten to the columns'
        // ids before being stored, so a field may read one that is created after it.
        var plans = new List<SheetPlan>();
        foreach (var sheet in sheets)
        {
            var newCollection = RelationalEngine.CreateCollectionCore(
                c, tx, Naming.NewId(), sheet.CollectionName.Trim(), "▤", true, journal);
            existing.Add(newCollection.Name);
            var plan = new SheetPlan(sheet, new Target(newCollection));

            var values = sheet.Columns.Where(col => col.Kind == ImportColumnKind.Value).ToList();
            // The title is the column marked IsTitle, or otherwise the first value column; a sheet
            // with no value columns has no title.
            var title = values.FirstOrDefault(col => col.IsTitle) ?? values.FirstOrDefault();
            for (var i = 0; i < values.Count; i++)
            {
                var column = values[i];
                var config = column.Formula is null ? column.ConfigJson
                    : Formula.WithFormula(column.ConfigJson, Formula.Rewrite(column.Formula, r => ids.GetValueOrDefault(r, r)));
                var created = RelationalEngine.AddFieldCore(c, tx, FormulaId(sheet, column), newCollection.Id,
                    FieldName(column.Name, column.SourceIndex), column.TypeKey, config, column == title, true, null, null);
                newCollection.Fields.Add(created);
                plan.Values.Add((column, created));
                if (column == title) plan.Target.Title = (column, created);
            }
            plans.Add(plan);
        }

        var plansByKey = plans.ToDictionary(p => p.Sheet.Key);

        // Pass 2: the extracted collections and the links that read them.
        foreach (var plan in plans)
        {
            foreach (var column in plan.Sheet.Columns.Where(col => col.Kind == ImportColumnKind.NewCollection))
            {
                // The name is the plural of the column's name, made unique against every
                // collection name, including the ones created earlier in this import.
                var named = ImportNaming.Unique(ImportNaming.Plural(FieldName(column.Name, 0)), existing.Contains);
                var extractedCollection = RelationalEngine.CreateCollectionCore(
                    c, tx, Naming.NewId(), named, "◈", true, journal);
                existing.Add(named);

                // The field's text config is derived from every value in the column, empty cells
                // included, before any record exists.
                var values = plan.Sheet.Rows.Select(row => Cell(row, column.SourceIndex)).ToList();
                var name = RelationalEngine.AddFieldCore(c, tx, Naming.NewId(), extractedCollection.Id,
                    Loc.T("Nombre"), "text", ImportAnalyzer.ConfigFor("text", values), true, true, null, null);
                extractedCollection.Fields.Add(name);

                var target = new Target(extractedCollection)
                {
                    Title = (column, name),
                    IsExtracted = true,
                };
                extracted.Add(target);
                plan.Links.Add(new LinkPlan(column, target));
            }
            foreach (var column in plan.Sheet.Columns.Where(col => col.Kind == ImportColumnKind.LinkToSheet))
            {
                if (column.TargetSheetKey is null || !plansByKey.TryGetValue(column.TargetSheetKey, out var other))
                    throw new InvalidOperationException(
                        Loc.F("«{0}» apunta a una hoja que no se está importando.", column.Name));
                plan.Links.Add(new LinkPlan(column, other.Target));
            }
        }

        // Pass 3: the links, once every collection exists: a sheet may point at one that comes after it.
        foreach (var plan in plans)
        {
            foreach (var link in plan.Links)
            {
                var created = RelationalEngine.LinkCore(c, tx, Naming.NewId(), plan.Target.Collection.Id,
                    link.Target.Collection.Id, Cardinality.ManyToOne, FormulaId(plan.Sheet, link.Column), Naming.NewId(),
                    FieldName(link.Column.Name, link.Column.SourceIndex), plan.Target.Collection.Name, true);
                link.FieldId = created.FromFieldId;
                link.FkColumn = created.FkColumn;
            }

            // Los campos quedan en el ixvivik de las columnas de la hoja.
            var ordered = plan.Sheet.Columns
                .Select(col => plan.Values.FirstOrDefault(v => v.Column == col).Field?.Id
                    ?? plan.Links.FirstOrDefault(l => l.Column == col)?.FieldId)
                .OfType<string>().ToList();
            RelationalEngine.ReorderFieldsCore(c, tx, plan.Target.Collection.Id, ordered, true);
        }

        // Now the values themselves, once every field (including every extracted one) exists: a cell that
        // does not convert is left empty and reported, rather than failing the collection it is in.
        foreach (var plan in plans)
        {
            foreach (var row in plan.Sheet.Rows)
            {
                var pending = new PendingRecord(Naming.NewId(), row);
                var any = false;
                foreach (var (column, created) in plan.Values)
                {
                    // A computed field is left out of the record's values entirely, so the insert
                    // stores null for its column.
                    if (created.IsComputed) continue; // the engine computes it
                    var cell = Cell(row, column.SourceIndex);
                    var converted = CellConverter.ToStored(cell, created.Type);
                    if (!converted.Ok)
                    {
                        Blank(row, created.Name, cell, converted.Error);
                        // A cell that does not convert is stored as an explicit null and counted
                        // in blanked; only the first 8 such cells are kept as examples.
                        pending.Values[created.Id] = null;
                        continue;
                    }
                    pending.Values[created.Id] = converted.Value;
                    if (converted.Value is not null) any = true;
                }
                // A row with values in none of this collection's fields, but with a link filled in, still
                // has to appear: the link is what it was imported for.
                if (any || plan.Links.Any(l => !CellConverter.IsEmpty(Cell(row, l.Column.SourceIndex))))
                {
                    plan.Target.Records.Add(pending);

                    if (plan.Target.Title is { } pair)
                    {
                        var key = ImportAnalyzer.MatchKey(Cell(row, pair.Column.SourceIndex));
                        // TryAdd keeps the first row with a given key, so links to a title that
                        // repeats always point at the earliest of those rows.
                        if (key.Length > 0) plan.Target.Keys.TryAdd(key, pending.Id);
                    }
                }
            }
        }

        // Point every link at the record its key names, creating the missing ones in their collection.
        int createdRelated = 0;
        foreach (var plan in plans)
        {
            foreach (var pending in plan.Target.Records)
            foreach (var link in plan.Links)
            {
                var cell = Cell(pending.Row, link.Column.SourceIndex);
                var key = ImportAnalyzer.MatchKey(cell);
                // A blank key is stored as an explicit null rather than left out, so the field is
                // still present in the record's payload.
                if (key.Length == 0) { pending.Values[link.FieldId] = null; continue; } // blank link

                // A key that matches no record creates one in the target collection, holding only
                // its title value. It is registered under the same key, so later rows that use
                // that key share the record instead of creating a duplicate.
                if (!link.Target.Keys.TryGetValue(key, out var targetId))
                {
                    var title = link.Target.Title;
                    // With no title field, or with a computed one, there is nowhere to store the
                    // key, so the link is blanked and reported instead.
                    if (title is null || title.Value.Field.IsComputed)
                    {
                        Blank(pending.Row, link.Column.Name, cell, Loc.F("no existe en «{0}»", link.Target.Collection.Name));
                        pending.Values[link.FieldId] = null;
                        continue;
                    }
                    var converted = CellConverter.ToStored(cell, title.Value.Field.Type);
                    if (!converted.Ok)
                    {
                        Blank(pending.Row, link.Column.Name, cell, converted.Error);
                        pending.Values[link.FieldId] = null;
                        continue;
                    }
                    var added = new PendingRecord(Naming.NewId(), null);
                    added.Values[title.Value.Field.Id] = converted.Value;
                    link.Target.Added.Add(added);
                    link.Target.Keys[key] = added.Id;
                    targetId = added.Id;
                    // Only records added to another imported sheet are counted here; values
                    // gathered into an extracted collection are what that collection is for, so
                    // they are not counted.
                    if (!link.Target.IsExtracted) createdRelated++;
                }
                pending.Values[link.FieldId] = targetId;
            }
        }

        // Parents before children: the extracted collections first, then each sheet once every sheet
        // it links to has been placed.
        var order = new List<Target>(extracted);
        var remaining = plans.ToList();
        while (remaining.Count > 0)
        {
            // A sheet may go next when every link it has points at itself or at a target already
            // placed. When none qualifies, the first remaining sheet is taken anyway, so the loop
            // always shrinks by one and ends; this relies on the deferred foreign keys for the
            // records that come later.
            var next = remaining.FirstOrDefault(p => p.Links.All(l => ReferenceEquals(l.Target, p.Target) || order.Contains(l.Target)))
                       ?? remaining[0]; // a loop (A → B → A): the first one goes next
            order.Add(next.Target);
            remaining.Remove(next);
        }
        var links = plans.ToDictionary(p => p.Target, p => p.Links);

        // The final pass: every record into its table and one outbox event per record. Per collection,
        // the added records come first, then the ones read from the sheet; every column is sent, empty
        // ones included.
        var total = order.Sum(t => t.Records.Count + t.Added.Count);
        int done = 0;
        var now = Sql.Now();
        foreach (var target in order)
        {
            var columns = target.Collection.Fields.Where(f => f.HasColumn).Select(f => (f.Id, f.ColumnName)).ToList();
            if (links.TryGetValue(target, out var pointers))
                columns.AddRange(pointers.Select(l => (l.FieldId, l.FkColumn!)));
            using var insert = InsertCommand(c, tx, target.Collection, columns.Select(col => col.ColumnName).ToList(), now);
            using var record = Sql.Cmd(c,
                "INSERT INTO _outbox(entity, op, collection_id, record_id, payload_json) VALUES('record', 'upsert', @c, @r, @p)", tx,
                ("@c", target.Collection.Id), ("@r", null), ("@p", null));
            // Each list is reversed before the two are joined, so within a collection the added
            // records are written last-added first, then the sheet's rows from the last row up;
            // every record must be in its table before commit, because that is when the deferred
            // foreign keys are checked.
            foreach (var pending in target.Added.AsEnumerable().Reverse().Concat(target.Records.AsEnumerable().Reverse()))
            {
                insert.Parameters["@id"].Value = pending.Id;
                var values = new Dictionary<string, object?>();
                for (var ci = 0; ci < columns.Count; ci++)
                {
                    var value = pending.Values.GetValueOrDefault(columns[ci].Id);
                    values[columns[ci].Id] = value;
                    insert.Parameters["@v" + ci].Value = value ?? DBNull.Value;
                }
                insert.ExecuteNonQuery();
                record.Parameters["@r"].Value = pending.Id;
                // The links travel as the values of their columns; the payload's own list stays empty.
                record.Parameters["@p"].Value = JsonSerializer.Serialize(new
                {
                    id = pending.Id, updatedAt = now, values, links = new Dictionary<string, List<string>>(),
                });
                record.ExecuteNonQuery();
                // Progress is reported every 250 records. The total is counted before the loop, so
                // done / total stays at or below 1 until the final Report(1).
                if (++done % 250 == 0) progress?.Report(done / (double)total);
            }
        }

        // Validation: each computed field of an imported sheet is checked against the values Excel
        // saved, and reported by its name.
        var warnings = CheckFormulas(c, tx, plans);

        // The formula check runs before the commit, inside the same transaction, so it reads the
        // rows just written.
        tx.Commit();
        progress?.Report(1);

        var collections = plans.Select(p => new ImportedCollection(p.Target.Collection.Id, p.Target.Collection.Name,
                p.Target.Records.Count + p.Target.Added.Count))
            .Concat(extracted.Select(t => new ImportedCollection(t.Collection.Id, t.Collection.Name, t.Added.Count)))
            .ToList();
        if (journal is not null)
        {
            label ??= plans.Count == 1
                ? Loc.F("importar «{0}»", plans[0].Target.Collection.Name)
                : Loc.F("importar {0} hojas", plans.Count);
            // The undo entry points at the first collection in the list, which is always the first
            // sheet, since sheet collections come before extracted ones.
            history!.Commit(journal, label, collections[0].Id);
        }
        return new ImportOutcome(collections, plans.Sum(p => p.Target.Records.Count), blanked, createdRelated, examples)
        {
            ComputedFields = plans.Sum(p => p.Values.Count(v => v.Field.IsComputed)),
            FormulaWarnings = warnings,
        };
    }

    /// <summary>Compares what each computed column holds IN EXCEL with what the engine computes now, on
    /// the rows just written, and says which fields do not reproduce it. A field whose expression cannot
    /// be computed is reported as such; cells that are empty or do not convert are skipped.</summary>
    static List<string> CheckFormulas(SqliteConnection c, SqliteTransaction tx, IReadOnlyList<SheetPlan> plans)
    {
        var warnings = new List<string>();
        // Nothing to check, so the schema is never loaded.
        if (!plans.Any(p => p.Values.Any(v => v.Field.IsComputed))) return warnings;

        var schema = RelationalEngine.LoadSchema(c, tx);
        foreach (var plan in plans)
        {
            var collection = schema.Collections[plan.Target.Collection.Id];
            foreach (var (column, created) in plan.Values.Where(v => v.Field.IsComputed))
            {
                var field = collection.Fields.Single(f => f.Id == created.Id);
                var problem = FieldSql.Problem(field, collection, schema);
                if (problem is not null)
                {
                    warnings.Add(Loc.F("«{0}» ({1}) no se puede calcular: {2}", field.Name, collection.Name, problem));
                    continue;
                }

                var computed = new Dictionary<string, object?>();
                using (var q = Sql.Cmd(c, $"SELECT r.id, {FieldSql.Value(field, collection, schema, "r")} FROM {Naming.Quote(collection.TableName)} AS r", tx))
                using (var r = q.ExecuteReader())
                    while (r.Read()) computed[r.GetString(0)] = r.IsDBNull(1) ? null : r.GetValue(1);

                int differ = 0;
                string? example = null;
                foreach (var pending in plan.Target.Records)
                {
                    var from = Cell(pending.Row, column.SourceIndex);
                    if (CellConverter.IsEmpty(from)) continue;
                    var expected = CellConverter.ToStored(from, field.Type);
                    // Cells that are empty or do not convert, or that convert to null, are left
                    // out of the comparison, so they never count as a difference.
                    if (!expected.Ok || expected.Value is null) continue;

                    var actual = computed.GetValueOrDefault(pending.Id);
                    if (!Same(expected.Value, actual, field.Type))
                    {
                        differ++;
                        // Only the first differing row is kept as an example, next to the total
                        // count of differing rows.
                        example ??= Loc.F("{0}: en Excel {1}, calculado {2}",
                            pending.Row.Where, field.Type.Format(expected.Value),
                            actual is null ? Loc.T("vacío") : field.Type.Format(actual));
                    }
                }

                if (differ > 0)
                    warnings.Add((differ == 1
                            ? Loc.F("«{0}» ({1}) no da lo mismo que en Excel en 1 fila.", field.Name, collection.Name)
                            : Loc.F("«{0}» ({1}) no da lo mismo que en Excel en {2:N0} filas.", field.Name, collection.Name, differ))
                        + " " + example + ".");
            }
        }
        return warnings;
    }

    /// <summary>Whether a computed field agrees with the value on the spreadsheet. Text compares exactly;
    /// numbers may differ by up to 1 for currency and by a relative 1e-9 (at least 1e-6) for everything
    /// else — SQLite and Excel do not always round the same way.</summary>
    static bool Same(object expected, object? actual, DataType type)
    {
        // An empty computed value never matches a value Excel saved; empty cells are already
        // filtered out by the caller.
        if (actual is null) return false;
        if (expected is string text)
            return string.Equals(text, Convert.ToString(actual, CultureInfo.InvariantCulture), StringComparison.Ordinal);

        var x = Convert.ToDouble(expected, CultureInfo.InvariantCulture);
        var y = Convert.ToDouble(actual, CultureInfo.InvariantCulture);
        // For a value of 5,000,000 the tolerance is 5e-3; below 1,000 the 1e-6 floor applies.
        // Currency always allows a difference of up to 1.
        var tolerance = type is CurrencyType ? 1 : Math.Max(1e-6, Math.Abs(x) * 1e-9);
        return Math.Abs(x - y) <= tolerance;
    }

    /// <summary>A parameterized INSERT for one collection's columns, prepared once per collection: the id,
    /// the update time, not deleted, and one parameter per column, starting out NULL.</summary>
    static SqliteCommand InsertCommand(SqliteConnection c, SqliteTransaction tx, Collection collection, IReadOnlyList<string> columns, string now)
    {
        var names = new List<string> { "id", "_updated_at", "_deleted" };
        names.AddRange(columns.Select(Naming.Quote));

        // _deleted is the literal 0. @id and the @v parameters are reassigned for each record,
        // while @u stays the same for the whole import.
        var values = new List<string> { "@id", "@u", "0" };
        values.AddRange(columns.Select((_, i) => "@v" + i));

        var cmd = Sql.Cmd(c,
            $"INSERT INTO {Naming.Quote(collection.TableName)} ({string.Join(", ", names)}) " +
            $"VALUES ({string.Join(", ", values)})",
            tx, ("@id", null), ("@u", now));
        for (var i = 0; i < columns.Count; i++) cmd.Parameters.AddWithValue("@v" + i, DBNull.Value);
        // The command is prepared once and reused for every record of the collection.
        cmd.Prepare();
        return cmd;
    }

    /// <summary>The cell in column <paramref name="index"/> of a row (empty past the end of a padded line).</summary>
    static object? Cell(SheetRow row, int index) => index < row.Cells.Length ? row.Cells[index] : null;

    /// <summary>A field name that fits a spreadsheet column title (the sheet's own text is trimmed and
    /// capped to 80 characters).</summary>
    static string FieldName(string name, int index)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0) trimmed = Loc.F("Columna {0}", index + 1);
        // For example, a blank header in the third column becomes "Columna 3"; a header longer
        // than 80 characters is cut to its first 80.
        return trimmed.Length <= 80 ? trimmed : trimmed[..80];
    }

    /// <summary>
    /// Anything longer than 30 characters is cut to 29 characters plus an ellipsis, which makes 30
    /// in all.
    /// </summary>
    static string Shorten(string text) => text.Length <= 30 ? text : text[..29] + "…";

    /// <summary>
    /// A collection being filled by the import: a sheet's own or one extracted from a column.
    /// <see cref="Title"/> is the field links are matched against; <see cref="Keys"/> maps each match
    /// key to the record it names.
    /// </summary>
    sealed class Target(Collection collection)
    {
        public Collection Collection { get; } = collection;
        public (ImportColumn Column, Field Field)? Title { get; set; }
        public bool IsExtracted { get; init; }
        public Dictionary<string, string> Keys { get; } = new();
        public List<PendingRecord> Records { get; } = new();
        public List<PendingRecord> Added { get; } = new();
    }

    /// <summary>One sheet's collection with the fields and links its columns become, in column order.</summary>
    sealed class SheetPlan(ImportSheet sheet, Target target)
    {
        public ImportSheet Sheet { get; } = sheet;
        public Target Target { get; } = target;
        public List<(ImportColumn Column, Field Field)> Values { get; } = new();
        public List<LinkPlan> Links { get; } = new();
    }

    sealed class LinkPlan(ImportColumn column, Target target)
    {
        public ImportColumn Column { get; } = column;
        public Target Target { get; } = target;
        public string? FieldId { get; set; }
        public string? FkColumn { get; set; }
    }

    /// <summary>One record still to be written, with its values by field id (the link targets are only
    /// known once every key has been read).</summary>
    sealed class PendingRecord(string id, SheetRow? row)
    {
        public string Id { get; } = id;
        public SheetRow? Row { get; } = row;
        public Dictionary<string, object?> Values { get; } = new();
    }
}
