/*
 * Checks the core engine's rules one at a time on fresh catalogs. It covers free-plan caps,
 * formula errors and how formulas treat empty fields, and filter validation. It also covers the
 * preview of a field type change, undo and redo of schema and batch edits, spreadsheet import of
 * awkward cells, and how a failing sync pass is reported. Most tests build their collections
 * through the engine, read results back through the record repository, and reload the schema after
 * each schema change.
 */
using System.Globalization;
using Ixvivik.Core.Blocks;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Import;
using Ixvivik.Core.Schema;
using Ixvivik.Data;
using Ixvivik.Sync;

namespace Ixvivik.Tests;

public class RulesTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test runs under en-US. The filter test's
    /// "3/1/2024" and the preview's "2.50" both depend on that.
    /// </summary>
    public RulesTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

    [Fact]
    public void PlanLimits_AtTheCap_OnePast_AndOnlyWhileTheyApply()
    {
        // A delegate that returns true puts the free-plan caps in force; the paid instance below
        // returns false, and every check on it passes.
        var limits = new PlanLimits(() => true);
        limits.CheckCollections(2);
        // 290 existing records plus 10 new ones land exactly on the cap and pass. 290 plus 11
        // throws with the room left (10), and 300 plus 1 throws the message for a full collection.
        limits.CheckRecords("Clientes", 290, 10);
        limits.CheckImport("Clientes", PlanLimits.MaxRecords);
        Assert.Equal("El plan gratuito llega hasta 300 registros por colección: en «Clientes» entran 10 más. Con Forja Pro no hay límites.",
            Assert.Throws<PlanLimitException>(() => limits.CheckRecords("Clientes", 290, 11)).Message);
        Assert.Equal("«Clientes» llegó a 300 registros, el máximo del plan gratuito. Con Forja Pro no hay límites.",
            Assert.Throws<PlanLimitException>(() => limits.CheckRecords("Clientes", 300, 1)).Message);
        Assert.Throws<PlanLimitException>(() => limits.CheckImport("Clientes", PlanLimits.MaxRecords + 1));

        var paid = new PlanLimits(() => false);
        paid.CheckCollections(10);
        paid.CheckRecords("Clientes", 300, 50);
    }

    [Fact]
    public void FormulaErrors_UnknownField_Cycle_AndDateWithText()
    {
        var (_, engine, _) = TestCatalog.Open();
        var col = engine.CreateCollection("Tareas");
        engine.AddField(col.Id, "Entrega", "date");
        var a = engine.AddComputedField(col.Id, "A", "1 + 1");
        engine.AddComputedField(col.Id, "B", "[A] * 2");
        var schema = engine.LoadSchema();
        var tareas = schema.Collections[col.Id];

        Assert.StartsWith("No hay ningún campo «Nada» en «Tareas».", Formula.Check("[Nada] + 1", tareas, schema).Error);
        Assert.Contains("No se puede sumar", Formula.Check("[Entrega] + [Nombre]", tareas, schema).Error);
        // B already reads A, so making A read B closes a loop, and SetFormula throws.
        var cycle = Assert.Throws<InvalidOperationException>(() => engine.SetFormula(a.Id, "[B] + 1"));
        Assert.Contains("se usa a sí mismo", cycle.Message);
        // A formula that multiplies a date is refused when the field is added, with an exception
        // rather than an Error result.
        Assert.Throws<InvalidOperationException>(() => engine.AddComputedField(col.Id, "C", "[Entrega] * 2"));
    }

    [Fact]
    public void Formula_OnEmptyFields_OnlyAnEmptyTestAnswers()
    {
        var (_, engine, records) = TestCatalog.Open();
        var col = engine.CreateCollection("Compras");
        var date = engine.AddField(col.Id, "Fecha de compra", "date");
        var qty = engine.AddField(col.Id, "Cantidad", "integer");
        // The formulas separate arguments with semicolons. ESBLANCO and the = "" comparison both
        // test emptiness, while Total multiplies an integer field that no row fills.
        var blank = engine.AddComputedField(col.Id, "Sin fecha", "ESBLANCO([Fecha de compra])");
        var label = engine.AddComputedField(col.Id, "Estado", "SI([Fecha de compra] = \"\"; \"sin fecha\"; \"con fecha\")");
        var product = engine.AddComputedField(col.Id, "Total", "[Cantidad] * [Cantidad]");
        var schema = engine.LoadSchema();
        var compras = schema.Collections[col.Id];
        records.Save(compras, new RecordRow());
        var row = new RecordRow();
        row.Values[date.Id] = "2026-12-01";
        records.Save(compras, row);

        var shown = records.List(schema, compras).Select(r => (r.Display[blank.Id], r.Display[label.Id], r.Display[product.Id])).OrderBy(t => t.Item1).ToList();
        // Arithmetic on an empty quantity shows an empty Total, not zero, in both rows.
        Assert.Equal([("No", "con fecha", ""), ("Sí", "sin fecha", "")], shown);
        // Calculate evaluates the formulas for values that are not saved; a null quantity and no
        // date give the same answers as the empty stored row.
        var live = records.Calculate(schema, compras, new Dictionary<string, object?> { [qty.Id] = null });
        Assert.Equal(("Sí", "sin fecha", ""), (live[blank.Id], live[label.Id], live[product.Id]));
    }

    [Fact]
    public void Filter_RefusesOperatorsTheTypeLacks_AndValuesItCannotParse()
    {
        var (_, engine, _) = TestCatalog.Open();
        var col = engine.CreateCollection("Tareas");
        var due = engine.AddField(col.Id, "Entrega", "date");
        var schema = engine.LoadSchema();
        var name = schema.Collections[col.Id].TitleField!;
        // Compiles a pipeline of the given blocks followed by an AggregateBlock and returns only
        // its error texts.
        string[] Errors(params Block[] blocks)
        {
            var pipeline = new BlockPipeline { CollectionId = col.Id, Blocks = [.. blocks, new AggregateBlock()] };
            return [.. pipeline.Compile(schema).Errors];
        }

        Assert.Equal(["Filtro: «es mayor que» no aplica a «Nombre»."],
            Errors(new FilterBlock { FieldId = name.Id, Operator = FilterOperator.GreaterThan, Value = "b" }));
        // Under en-US the first bound parses as a date and the second does not, which gives
        // exactly one error for the block.
        Assert.Equal(["Filtro: Escribe una fecha válida."],
            Errors(new FilterBlock { FieldId = due.Id, Operator = FilterOperator.Between, Value = "3/1/2024", Value2 = "pronto" }));
        Assert.Equal(["Filtro: escribe un valor."],
            Errors(new FilterBlock { FieldId = due.Id, Operator = FilterOperator.EqualTo }));
        // A value of only spaces counts as no search text, while "50%" below is accepted as it
        // stands.
        Assert.Equal(["Filtro: escribe el texto que quieres buscar."],
            Errors(new FilterBlock { FieldId = name.Id, Operator = FilterOperator.Contains, Value = "  " }));
        Assert.Empty(Errors(new FilterBlock { FieldId = name.Id, Operator = FilterOperator.Contains, Value = "50%" }));
    }

    [Fact]
    public void TypeChangePreview_SaysWhatIsLost_WhatIsRewritten_AndWhichFormulasBreak()
    {
        var (_, engine, records) = TestCatalog.Open();
        var col = engine.CreateCollection("Notas");
        var note = engine.AddField(col.Id, "Nota", "text");
        var price = engine.AddField(col.Id, "Precio", "decimal");
        engine.AddComputedField(col.Id, "Doble", "[Precio] * 2");
        var c = engine.LoadSchema().Collections[col.Id];
        var row = new RecordRow();
        row.Values[note.Id] = "sin fecha";
        row.Values[price.Id] = 2.5;
        records.Save(c, row);

        // The stored text cannot become a date, so the preview warns that the field will be
        // emptied.
        Assert.Equal("El valor que tiene no se puede pasar a Fecha: el campo va a quedar vacío.",
            engine.PreviewTypeChange(note.Id, "date").Describe("Fecha"));
        var toInteger = engine.PreviewTypeChange(price.Id, "integer");
        Assert.False(toInteger.IsWarning);
        // Nothing is lost going to integer, so this is not a warning; the example shows 2.5
        // formatted with two decimals and rounded to 3.
        Assert.Equal("El valor que tiene pasa a Número entero. Por ejemplo, «2.50» queda «3».", toInteger.Describe("Número entero"));
        var toText = engine.PreviewTypeChange(price.Id, "text");
        // Broken names the computed fields whose formulas would stop working; Doble multiplies
        // Precio, which a text field cannot do.
        Assert.Equal(["Doble"], toText.Broken);
        Assert.EndsWith("La fórmula de «Doble» deja de funcionar.", toText.Describe("Texto corto"));

        engine.ChangeFieldType(note.Id, "date");
        var schema = engine.LoadSchema();
        Assert.Null(records.List(schema, schema.Collections[col.Id]).Single().Values[note.Id]);
    }

    [Fact]
    public void Undo_AndRedo_FieldDeletion_TypeChange_AndBatchSave()
    {
        // Built by hand so that the engine and the repository share one UndoHistory and each undo
        // step covers both.
        var db = new Database(TestCatalog.NewPath());
        db.Initialize();
        var history = new UndoHistory(db);
        var (_, engine, records) = (db, new RelationalEngine(db, history), new RecordRepository(db, history));
        var col = engine.CreateCollection("Tareas");
        var hours = engine.AddField(col.Id, "Horas", "decimal");
        var c = engine.LoadSchema().Collections[col.Id];
        records.SaveChanges(c,
        [
            new RecordChange("a", new Dictionary<string, object> { [c.TitleField!.Id] = "Lijar", [hours.Id] = 1.5 }),
            new RecordChange("b", new Dictionary<string, object> { [c.TitleField!.Id] = "Pintar", [hours.Id] = 2.5 }),
        ], "pegar");
        // Reloads the schema on every call because type changes and deletion alter it. It returns
        // "(sin campo)" when the field is gone and null when the record is gone.
        object? Hours(string id)
        {
            var schema = engine.LoadSchema();
            var f = schema.Collections[col.Id].Fields.SingleOrDefault(f => f.Id == hours.Id);
            return f is null ? "(sin campo)" : records.Get(schema, schema.Collections[col.Id], id)?.Values[f.Id];
        }

        // Rounding to integer turns 1.5 into 2 and, after Redo, 2.5 into 3, so halves go up rather
        // than to the even neighbour; the values come back as long.
        engine.ChangeFieldType(hours.Id, "integer");
        Assert.Equal(2L, Hours("a"));
        history.Undo();
        Assert.Equal(1.5, Hours("a"));
        history.Redo();
        Assert.Equal(3L, Hours("b"));
        history.Undo();

        engine.DeleteField(hours.Id);
        Assert.Equal("(sin campo)", Hours("a"));
        history.Undo();
        Assert.Equal(2.5, Hours("b"));
        history.Redo();
        Assert.Equal("(sin campo)", Hours("b"));
        history.Undo();

        // With the type change and the deletion both undone, the batch save is the next step on
        // the stack.
        Assert.Equal("pegar", history.UndoLabel);
        history.Undo();
        Assert.Null(Hours("a"));
        Assert.Null(Hours("b"));
        history.Redo();
        Assert.Equal(1.5, Hours("a"));
    }

    [Fact]
    public void Import_BlankInvalidAndMergedCells()
    {
        // A header plus thirteen data rows: an error cell, two empty cells, the word "dos" in a
        // number column, and nine whole numbers.
        object?[][] rows =
        [
            ["Producto", "Zona", "Cantidad"],
            ["Mesa", "Norte", 2.0],
            ["Silla", null, new ExcelError("#N/A")],
            ["Banco", "Sur", null],
            ["Lámpara", "Sur", "dos"],
            .. Enumerable.Range(1, 9).Select(i => new object?[] { "Caja " + i, "Sur", (double)i }),
        ];
        var (db, engine, records) = TestCatalog.Open();
        // Merging B2:B3 spreads Mesa's zone over Silla's empty cell, which is why Silla reads
        // Norte below.
        var outcome = TestImport.File(new ImportService(db), "Stock", TestXlsx.Write(rows, "B2:B3"));
        Assert.Equal(13, outcome.RowsImported);
        // Only the text that is not a number counts as a blanked cell; the error and the empty
        // cell are not counted, and the single example names «dos».
        Assert.Equal(1, outcome.CellsBlanked);
        Assert.Contains("«dos»", outcome.Examples.Single());

        var schema = engine.LoadSchema();
        var stock = schema.Collections[outcome.FirstCollectionId!];
        var read = records.List(schema, stock).ToDictionary(r => RecordText.Title(stock, r));
        var zone = stock.Fields.Single(f => f.Name == "Zona");
        var qty = stock.Fields.Single(f => f.Name == "Cantidad");
        // Every number in the column is whole, so the column is typed integer and 2.0 reads back
        // as 2L.
        Assert.Equal("integer", qty.TypeKey);
        Assert.Equal("Norte", read["Silla"].Values[zone.Id]);
        Assert.Equal([null, null, null, 2L], new[] { "Silla", "Banco", "Lámpara", "Mesa" }.Select(t => read[t].Values[qty.Id]));
    }

    /// <summary>
    /// Throws the given exception from both push and pull, so every sync pass fails.
    /// </summary>
    private sealed class FailingTransport(Exception error) : ISyncTransport
    {
        public Task PushAsync(PushRequest request, CancellationToken ct) => throw error;
        public Task<PullResponse> PullAsync(string deviceId, long since, CancellationToken ct) => throw error;
    }

    /// <summary>
    /// A network failure (HttpRequestException) should read as offline, and anything else as an
    /// error that carries the exception's message.
    /// </summary>
    [Theory]
    [InlineData(true, SyncState.Offline, "Sin conexión · se reintentará")]
    [InlineData(false, SyncState.Error, "Error al sincronizar: la cuenta ya no existe")]
    public async Task FailedSyncPass_ReportsOfflineOrError_AndKeepsTheOutbox(bool network, SyncState state, string text)
    {
        var (db, engine, records) = TestCatalog.Open();
        var store = new SyncStore(db);
        store.LinkAccount("acc", "ana@example.com", upload: false);
        engine.CreateCollection("Notas");
        var pending = store.PendingCount();
        Exception error = network ? new HttpRequestException("sin red") : new InvalidOperationException("la cuenta ya no existe");
        var sync = new SyncService(store, engine, records, new FailingTransport(error));
        var seen = new List<(SyncState, string)>();
        sync.StatusChanged += (s, t) => seen.Add((s, t));

        Assert.False(await sync.RunOnceAsync(default));
        Assert.Equal([(SyncState.Syncing, "Sincronizando…"), (state, text)], seen);
        Assert.Equal(pending, store.PendingCount());
    }
}
