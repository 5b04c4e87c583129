/*
 * Tests of the data layer over a real catalog file: SQL functions used through formulas, schema
 * editing, type changes with a preview of what is lost, batch saves of records, undo and redo,
 * spreadsheet import with formulas, the free plan's limits, and the sync store's outbox and
 * account link. The constructor fixes en-US so that formatted values are stable.
 */
using System.Globalization;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Import;
using Ixvivik.Core.Schema;
using Ixvivik.Data;

namespace Ixvivik.Tests;

public class DataTests
{
    public DataTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

    [Fact]
    public void Catalog_SqlFunctions_WorkThroughFormulas()
    {
        var (_, engine, records) = TestCatalog.Open();
        var col = engine.CreateCollection("Gente");
        // A new collection comes with a title field named Nombre, which the formula below refers
        // to.
        var title = engine.LoadSchema().Collections[col.Id].TitleField!;
        // ESPACIOS trims the outer spaces and collapses the inner runs to one, and MAYUSC then
        // upper-cases the result.
        var upper = engine.AddComputedField(col.Id, "Mayúsculas", "MAYUSC(ESPACIOS([Nombre]))");
        var schema = engine.LoadSchema();
        var row = new RecordRow();
        row.Values[title.Id] = "  ana   torres ";
        records.Save(schema.Collections[col.Id], row);
        Assert.Equal("ANA TORRES", records.List(schema, schema.Collections[col.Id]).Single().Display[upper.Id]);
    }

    [Fact]
    public void SchemaEditing_CollectionsFieldsLinksTitleAndOptions()
    {
        var (_, engine, _) = TestCatalog.Open();
        var clients = engine.CreateCollection("Clientes");
        var orders = engine.CreateCollection("Pedidos");
        engine.RenameCollection(orders.Id, "Órdenes");
        var city = engine.AddField(clients.Id, "Ciudad", "text");
        var phone = engine.AddField(clients.Id, "Teléfono", "text");
        engine.RenameField(city.Id, "Localidad");
        engine.DeleteField(phone.Id);
        var state = engine.AddField(orders.Id, "Estado", "choice", """{"options":["Nuevo"]}""");
        // The blank option is dropped, so the stored list is Nuevo, Hecho.
        engine.SetChoiceOptions(state.Id, ["Nuevo", "Hecho", " "]);
        engine.SetTitleField(city.Id);
        // The link adds a Cliente field to Órdenes and an Órdenes field to Clientes, as the field
        // lists below show.
        engine.LinkCollections(orders.Id, clients.Id, Cardinality.ManyToOne, "Cliente", "Órdenes");
        var total = engine.AddComputedField(orders.Id, "Resumen", "[Estado] & \"!\"");
        var schema = engine.LoadSchema();
        var o = schema.Collections[orders.Id];
        // ReorderFields takes every field id in the new order; reversing the list puts the
        // computed field first.
        engine.ReorderFields(orders.Id, o.Fields.Select(f => f.Id).Reverse().ToList());

        schema = engine.LoadSchema();
        Assert.Equal(["Clientes", "Órdenes"], schema.Collections.Values.Select(c => c.Name));
        Assert.Equal(["Nombre", "Localidad", "Órdenes"], schema.Collections[clients.Id].Fields.Select(f => f.Name));
        Assert.Equal(city.Id, schema.Collections[clients.Id].TitleField!.Id);
        Assert.Equal(["Resumen", "Cliente", "Estado", "Nombre"], schema.Collections[orders.Id].Fields.Select(f => f.Name));
        Assert.Equal(["Nuevo", "Hecho"], schema.Collections[orders.Id].Fields.Single(f => f.Id == state.Id).Type.Options);
        Assert.True(schema.Collections[orders.Id].Fields.Single(f => f.Id == total.Id).IsComputed);

        // Deleting Clientes also removes the link field on the other side, which leaves Órdenes
        // with three fields.
        engine.DeleteCollection(clients.Id);
        Assert.Equal(["Resumen", "Estado", "Nombre"], engine.LoadSchema().Collections[orders.Id].Fields.Select(f => f.Name));
    }

    [Fact]
    public void TypeChange_PreviewDescribesLosses_ThenConverts()
    {
        var (_, engine, records) = TestCatalog.Open();
        var col = engine.CreateCollection("Notas");
        var pages = engine.AddField(col.Id, "Páginas", "text");
        var c = engine.LoadSchema().Collections[col.Id];
        // "7" is saved twice, so the distinct list and the preview count differ.
        foreach (var v in new[] { "12", "7", "muchas", "7" })
        {
            var row = new RecordRow();
            row.Values[pages.Id] = v;
            records.Save(c, row);
        }
        // DistinctValues returns each value once; the second 7 does not appear again.
        Assert.Equal(["12", "7", "muchas"], engine.DistinctValues(pages.Id));
        var preview = engine.PreviewTypeChange(pages.Id, "integer");
        // The preview counts all four values, the repeat included, and one value that cannot
        // become an integer.
        Assert.Equal((4, 1), (preview.Values, preview.Lost));
        Assert.Equal("1 de 4 valores no se puede pasar a Número entero y va a quedar vacío: «muchas».",
            preview.Describe("Número entero"));

        engine.ChangeFieldType(pages.Id, "integer");
        var schema = engine.LoadSchema();
        // After the change the value that could not convert is null and the others are longs;
        // ordering puts the null first.
        Assert.Equal([null, 7L, 7L, 12L], records.List(schema, schema.Collections[col.Id]).Select(r => r.Values[pages.Id]).OrderBy(v => v));
    }

    [Fact]
    public void Records_SaveBatchListGetCountOptionsAndDelete()
    {
        var (_, _, records, schema, clients) = TestCatalog.Demo("Clientes");
        var city = clients.Fields.Single(f => f.Name == "Ciudad");
        var rows = records.List(schema, clients);
        // One call updates a record that already exists and creates a record for the unknown id
        // "nuevo". It runs under the text "pegar" and returns 2 for the two records changed.
        var changed = records.SaveChanges(clients,
        [
            new RecordChange(rows[0].Id, new Dictionary<string, object> { [city.Id] = "Paraná" }),
            new RecordChange("nuevo", new Dictionary<string, object> { [clients.TitleField!.Id] = "Diego Paz" }),
        ], "pegar");
        Assert.Equal(2, changed);
        Assert.Equal("Paraná", records.Get(schema, clients, rows[0].Id)!.Display[city.Id]);
        // ListOptions gives the titles of the three seeded clients plus the new one.
        Assert.Equal(["Ana Torres", "Bruno Díaz", "Camila Ruiz", "Diego Paz"], records.ListOptions(clients).Select(o => o.Title));

        records.Delete(clients, "nuevo");
        Assert.Null(records.Get(schema, clients, "nuevo"));
        // CountAll maps each collection id to its record count: three after the delete.
        Assert.Equal(3, records.CountAll(schema.Collections.Values)[clients.Id]);
    }

    [Fact]
    public void Undo_RedoesAndGroups_SchemaRecordAndImportChanges()
    {
        // The objects are wired by hand so that the test holds the UndoHistory shared by the
        // engine, the repository and the import service.
        var db = new Database(TestCatalog.NewPath());
        db.Initialize();
        var history = new UndoHistory(db);
        var engine = new RelationalEngine(db, history);
        var records = new RecordRepository(db, history);
        var col = engine.CreateCollection("Tareas");
        var c = engine.LoadSchema().Collections[col.Id];
        var row = new RecordRow();
        row.Values[c.TitleField!.Id] = "Lijar";
        records.Save(c, row);
        // Saving a record adds an undo step labelled with the record's title.
        Assert.Equal("agregar «Lijar»", history.UndoLabel);
        history.Undo();
        Assert.Empty(records.List(engine.LoadSchema(), c));
        history.Redo();
        Assert.Single(records.List(engine.LoadSchema(), c));

        // Inside Group both field additions form one step under its label, so a single Undo
        // removes both and leaves only the title field.
        using (history.Group("dos campos", col.Id))
        {
            engine.AddField(col.Id, "Horas", "integer");
            engine.AddField(col.Id, "Hecha", "boolean");
        }
        Assert.Equal("dos campos", history.UndoLabel);
        history.Undo();
        Assert.Single(engine.LoadSchema().Collections[col.Id].Fields);

        // An import is one undo step too: Undo removes the whole new collection.
        TestImport.Csv(new ImportService(db, history), "Compras", "Cosa,Precio\nLija,100\n");
        Assert.Equal(2, engine.LoadSchema().Collections.Count);
        history.Undo();
        Assert.Single(engine.LoadSchema().Collections);
    }

    [Fact]
    public void SpreadsheetImport_ReadsXlsxWithFormulas_AndComputesThem()
    {
        // Each formula cell is written together with its cached value, 20 in both rows.
        var path = TestXlsx.Write(
        [
            ["Producto", "Cantidad", "Precio", "Total"],
            ["Mesa", 2.0, 10.0, ("=B2*C2", 20.0)],
            ["Silla", 4.0, 5.0, ("=B3*C3", 20.0)],
        ]);
        var sheet = SpreadsheetReader.Read(path).Single();
        var rows = sheet.Rows.Skip(1).ToList();
        var columns = new List<ImportColumn>();
        // Only the first three columns are typed from their data; Total is added afterwards as a
        // computed column.
        for (var i = 0; i < 3; i++)
        {
            var type = ImportAnalyzer.Infer((string)sheet.Rows[0].Cells[i]!, rows.Select(r => r.Cells[i]).ToList());
            columns.Add(new ImportColumn((string)sheet.Rows[0].Cells[i]!, type.TypeKey, type.ConfigJson, i == 0, i));
        }
        // ColumnAt hands the translation the ref that ImportService.ColumnRef gives each column,
        // so the stored formula points at the fields this import will create.
        var formula = ExcelFormulas.Translate(ExcelFormulas.Find(rows, 3), new FormulaTranslation
        {
            Column = 3,
            ColumnAt = i => new FormulaColumn(ImportService.ColumnRef("1", i), (string)sheet.Rows[0].Cells[i]!, true, false),
        });
        // The Total column carries a stored formula in place of values, so the import makes it
        // computed, and it shows 20.00 in decimal format.
        columns.Add(new ImportColumn("Total", "decimal", null!, false, 3) { Formula = FormulaPrinter.Stored(formula) });

        var (db, engine, records) = TestCatalog.Open();
        var outcome = new ImportService(db).Import("Ventas", columns, rows);
        Assert.Equal(1, outcome.ComputedFields);
        Assert.Empty(outcome.FormulaWarnings);
        var schema = engine.LoadSchema();
        var ventas = schema.Collections[outcome.FirstCollectionId!];
        var total = ventas.Fields.Single(f => f.Name == "Total");
        Assert.True(total.IsComputed);
        Assert.Equal(["20.00", "20.00"], records.List(schema, ventas).Select(r => r.Display[total.Id]));
    }

    [Fact]
    public void FreePlan_LimitsTheEngineRecordsAndImport()
    {
        var (db, engine, records) = TestCatalog.Open();
        // A callback that answers true keeps the limits in force, as under the free plan in
        // Program.cs.
        var limits = new PlanLimits(() => true);
        var import = new ImportService(db) { Limits = limits };
        engine.Limits = records.Limits = limits;
        var first = engine.CreateCollection("Uno");
        engine.CreateCollection("Dos");
        engine.CreateCollection("Tres");
        // Three collections are allowed, so the fourth is refused.
        Assert.Throws<PlanLimitException>(() => engine.CreateCollection("Cuatro"));

        var c = engine.LoadSchema().Collections[first.Id];
        // Filling the collection to exactly MaxRecords in one batch is allowed. After that one
        // more new record is refused, but an edit to an existing record still saves.
        records.SaveChanges(c, Enumerable.Range(0, PlanLimits.MaxRecords)
            .Select(i => new RecordChange("r" + i, new Dictionary<string, object> { [c.TitleField!.Id] = "n" + i })).ToList(), "pegar");
        Assert.Throws<PlanLimitException>(() => records.Save(c, new RecordRow()));
        var existing = records.Get(engine.LoadSchema(), c, "r0")!;
        existing.Values[c.TitleField!.Id] = "cambiado";
        records.Save(c, existing);

        // A header plus MaxRecords + 1 rows is more than a new collection may hold, so the import
        // throws.
        var csv = "Nombre\n" + string.Concat(Enumerable.Range(0, PlanLimits.MaxRecords + 1).Select(i => $"fila {i}\n"));
        Assert.Throws<PlanLimitException>(() => TestImport.Csv(import, "Muchas", csv));
    }

    [Fact]
    public void SyncStore_OutboxDeviceLinkClearAndSummary()
    {
        var (db, engine, records) = TestCatalog.Open();
        var store = new SyncStore(db);
        DemoSeeder.SeedIfEmpty(engine, records);
        // Seeding has already queued outbox entries, though no account is linked yet.
        Assert.True(store.PendingCount() > 0);
        Assert.Null(store.Connection());
        var device = store.GetOrCreateDeviceId();
        Assert.Equal(device, store.GetOrCreateDeviceId());

        // Linking with upload: false drops the queued entries. Linking again with upload: true
        // queues the whole catalog: both collection creations and entries for all nine records.
        store.LinkAccount("acc", "ana@example.com", upload: false);
        Assert.Equal(0, store.PendingCount());
        Assert.Equal(new SyncConnection(device, SyncRole.Writer), store.Connection());
        // The summary counts two collections and nine records, three clients and six orders.
        Assert.Equal("2 colecciones · 9 registros", store.Summary().Text);
        store.LinkAccount("acc", "ana@example.com", upload: true);
        var snapshot = store.PendingOutbox(int.MaxValue);
        Assert.Equal(2, snapshot.Count(e => e.Op == "collection.create"));
        Assert.Equal(9, snapshot.Where(e => e.Entity == "record").Select(e => e.RecordId).Distinct().Count());
        // MarkSent takes the given sequence numbers out of the pending count.
        store.MarkSent(snapshot.Take(3).Select(e => e.Seq));
        Assert.Equal(snapshot.Count - 3, store.PendingCount());

        // Unlinking ends the connection, and ClearData then empties both the catalog and the
        // outbox.
        store.UnlinkAccount();
        Assert.Null(store.Connection());
        store.ClearData();
        Assert.Equal("0 colecciones · 0 registros", store.Summary().Text);
        Assert.Equal(0, store.PendingCount());
    }
}
