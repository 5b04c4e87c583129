/*
 * Unit tests of the core pieces: formulas stored by field id and shown by name, parsing,
 * formatting and conversion of data types under two cultures, report block pipelines, spreadsheet
 * import analysis, record text and search, and the service helpers for proxy configuration, path
 * choice and the local settings store. Tests that need stored data open their own catalog through
 * TestCatalog. Expected strings such as "$37.50" depend on the en-US culture set in the
 * constructor.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Ixvivik.Core.Blocks;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Import;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;
using Ixvivik.Data;
using Ixvivik.Services;

namespace Ixvivik.Tests;

public class CoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this sets the culture again before every test,
    /// including after a test that switched it.
    /// </summary>
    public CoreTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

    [Fact]
    public void Formula_IsStoredById_ShownByName_AndComputedInListsAndLiveEdits()
    {
        var (_, engine, records) = TestCatalog.Open();
        var col = engine.CreateCollection("Ventas");
        var qty = engine.AddField(col.Id, "Cantidad", "integer");
        var price = engine.AddField(col.Id, "Precio unitario", "currency");
        var schema = engine.LoadSchema();
        var check = Formula.Check("[Cantidad] * [Precio unitario]", schema.Collections[col.Id], schema);
        Assert.True(check.Ok, check.Error);
        // The stored form names each field by "#" plus its id, so renaming a field does not break
        // the formula; Display turns the ids back into names.
        Assert.Contains("#" + qty.Id, check.Stored);
        Assert.Equal("[Cantidad] * [Precio unitario]", Formula.Display(check.Stored!, schema.Collections[col.Id], schema));

        var total = engine.AddComputedField(col.Id, "Total", "[Cantidad] * [Precio unitario]");
        schema = engine.LoadSchema();
        var ventas = schema.Collections[col.Id];
        var row = new RecordRow();
        row.Values[qty.Id] = 3L;
        // Currency is stored as a whole number of cents: 1250 is 12.50, so 3 × 12.50 lists as
        // $37.50.
        row.Values[price.Id] = 1250L;
        records.Save(ventas, row);
        Assert.Equal("$37.50", records.List(schema, ventas).Single().Display[total.Id]);
        // Calculate evaluates the computed fields over values that were never saved, here 4 ×
        // 12.50 = $50.00.
        Assert.Equal("$50.00", records.Calculate(schema, ventas, new Dictionary<string, object?> { [qty.Id] = 4L, [price.Id] = 1250L })[total.Id]);
    }

    [Fact]
    public void DataTypes_ParseFormatAndConvert()
    {
        var money = DataTypeRegistry.Create("currency", """{"symbol":"€"}""");
        // Parsing rounds to whole cents, so 12.345 becomes 1235. The configured symbol is accepted
        // after the number and is printed before it when formatting.
        Assert.Equal(1235L, money.Parse("12.345 €").Value);
        Assert.Equal("€12.35", money.Format(1235L));
        // Under en-US, 3/5/2024 is read month first and stored as ISO text for 5 March.
        Assert.Equal("2024-03-05", DataTypeRegistry.Create("date").Parse("3/5/2024").Value);
        Assert.Equal("14:30", DataTypeRegistry.Create("time").Parse("2:30pm").Value);
        // A mark such as x parses as true, stored as 1L.
        Assert.Equal(1L, DataTypeRegistry.Create("boolean").Parse("x").Value);
        // A text field with max 3 rejects a four-character value; it does not cut it short.
        Assert.False(DataTypeRegistry.Create("text", """{"max":3}""").Parse("abcd").Ok);

        // Conversions round to the nearest whole number: 1235 cents is 12.35 and gives 12, while
        // the text "12.5" gives 13. A decimal 12.5 becomes 1250 cents, and true becomes the text
        // Sí.
        Assert.Equal(12L, TypeConversion.Convert(1235L, money, new IntegerType()).Value);
        Assert.Equal(1250L, TypeConversion.Convert(12.5, new DecimalType(), new CurrencyType()).Value);
        Assert.Equal("Sí", TypeConversion.Convert(1L, new BooleanType(), new ShortTextType()).Value);
        Assert.Equal(13L, TypeConversion.Convert("12.5", new ShortTextType(), new IntegerType()).Value);

        // Midnight, and a dot where the culture groups thousands with it.
        Assert.Equal("00:00", DataTypeRegistry.Create("time").Parse("12 am").Value);
        // In es-ES, decimal and currency fields still read 12.5 as twelve and a half, while an
        // integer field reads 1.500 as 1500 and rejects 12.5.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("es-ES");
        Assert.Equal(12.5, new DecimalType().Parse("12.5").Value);
        Assert.Equal(1250L, new CurrencyType().Parse("12.5").Value);
        Assert.Equal(1500L, new IntegerType().Parse("1.500").Value);
        Assert.False(new IntegerType().Parse("12.5").Ok);
        // This restores the culture only for the rest of this test; the next test gets it from the
        // constructor anyway.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
    }

    [Fact]
    public void BlockPipeline_SavesReloadsAndCompiles_WithUserFacingErrors()
    {
        var (db, _, _, schema, orders) = TestCatalog.Demo("Pedidos");
        string Id(string name) => orders.Fields.Single(f => f.Name == name).Id;
        var pipeline = new BlockPipeline
        {
            CollectionId = orders.Id,
            Blocks =
            {
                new AggregateBlock { Function = AggregateFunction.Sum, FieldId = Id("Monto") },
                new FilterBlock { FieldId = Id("Pagado"), Operator = FilterOperator.EqualTo, Value = "Sí" },
                new GroupByBlock { FieldId = Id("Estado") },
            },
        };
        // The blocks are listed out of stage order, aggregate first. The JSON round trip keeps
        // that order, and Compile still accepts it, as the valid query below shows.
        var reloaded = BlockPipeline.FromJson(pipeline.ToJson());
        Assert.Equal(["aggregate", "filter", "group"], reloaded.Blocks.Select(b => b.Stage switch
        {
            BlockStage.Aggregate => "aggregate", BlockStage.Filter => "filter", _ => "group",
        }));
        var query = reloaded.Compile(schema);
        Assert.True(query.IsValid, string.Join(" ", query.Errors));
        // Only paid orders are summed, grouped by status, and each sum is formatted as currency;
        // the groups come back in label order.
        Assert.Equal([("En curso", "$38,450.00"), ("Entregado", "$204,200.00"), ("Pendiente", "$27,800.00")],
            new BlockRunner(db).Run(query).Select(r => (r.Label, r.Value)));

        var noResult = new BlockPipeline { CollectionId = orders.Id, Blocks = { new GroupByBlock { FieldId = Id("Estado") } } };
        // A pipeline without an aggregate block does not compile, and the error is a sentence for
        // the user that names the five result blocks.
        Assert.Equal(["Arrastra un bloque de resultado para empezar: Sumar, Promediar, Contar, Mínimo o Máximo."],
            noResult.Compile(schema).Errors);
        var gone = new BlockPipeline { CollectionId = orders.Id, Blocks = { new AggregateBlock { Function = AggregateFunction.Sum, FieldId = "nope" } } };
        // A field id missing from the collection is reported under the block's display name,
        // Sumar.
        Assert.Equal(["Sumar: ese campo ya no existe en esta colección."], gone.Compile(schema).Errors);
    }

    [Fact]
    public void ImportAnalysis_FindsHeader_ClassifiesRows_AndInfersTypes()
    {
        // The sheet mixes a title row, the header, section rows with a single filled cell, data
        // rows, a totals row and a note. DetectHeaderRow answers with the 0-based index 1.
        var sheet = Sheet(
            ["Ventas de marzo", null, null],
            ["Fecha", "Cliente", "Importe"],
            ["NORTE", null, null],
            [new DateTime(2024, 3, 1), "Ana", 1200.5],
            [new DateTime(2024, 3, 2), "Bruno", 300.0],
            ["SUR", null, null],
            [new DateTime(2024, 3, 3), "Camila", 80.0],
            [new DateTime(2024, 3, 4), "Dario", 95.0],
            [null, "Total", 1675.5],
            ["Nota: precios con IVA incluido", null, null]);
        var header = ImportAnalyzer.DetectHeaderRow(sheet);
        Assert.Equal(1, header);
        var layout = ImportAnalyzer.ClassifyRows(sheet.Rows, header);
        // Eight rows follow the header and only four of them are data. The two section rows become
        // names in title case (NORTE becomes Norte), one row counts as a total and one as a note.
        Assert.Equal(4, layout.Rows.Count);
        Assert.Equal((1, 1), (layout.Totals, layout.Notes));
        Assert.Equal(["Norte", "Sur"], layout.SectionNames);
        // Each type is inferred from the cleaned header and that column's data cells only, so the
        // section, total and note rows do not affect it.
        Assert.Equal(["date", "text", "currency"], Enumerable.Range(0, 3).Select(i =>
            ImportAnalyzer.Infer(ImportAnalyzer.CleanHeader(sheet.Rows[header].Cells[i]), layout.Rows.Select(r => r.Cells[i]).ToList()).TypeKey));
    }

    [Fact]
    public void ImportAnalysis_SplitsSideBySide_CombinesSameColumns_TypesCsv_AndReadsClipboard()
    {
        var sheet = Sheet(
            ["Producto", "Precio", null, "Proveedor", "Ciudad"],
            ["Mesa", 10.0, null, "Maderas Sur", "Rosario"],
            ["Silla", 5.0, null, null, null],
            ["Banco", 7.0, null, null, null],
            ["Lámpara", 3.0, null, null, null]);
        // The all-empty third column splits the sheet into two tables side by side. The left one
        // keeps the sheet name and the right one is named Proveedores.
        var parts = ImportAnalyzer.SplitSideBySide(sheet);
        Assert.Equal(["Hoja", "Proveedores"], parts.Select(p => p.Name));

        var enero = Sheet(["Producto", "Precio"], ["Mesa", 10.0]) with { Name = "Enero" };
        var febrero = Sheet(["Precio", "Producto"], [12.0, "Silla"]) with { Name = "Febrero" };
        // Two sheets with the same headers in a different order form a single group holding
        // indexes 0 and 1.
        Assert.Equal([[0, 1]], ImportAnalyzer.FindSameColumnGroups([enero, febrero]).Select(g => g.ToArray()));
        var origin = ImportAnalyzer.OriginColumnName(["Enero", "Febrero"]);
        var combined = ImportAnalyzer.Combine([enero, febrero], "Ventas", origin);
        // Combine puts the origin column first, under the name OriginColumnName gave for these
        // sheet names. It maps each sheet's cells by header, so Febrero's swapped columns come out
        // as Silla, 12.0.
        Assert.Equal(["Mes", "Producto", "Precio"], combined.Rows[0].Cells);
        Assert.Equal(["Febrero", "Silla", 12.0], combined.Rows[^1].Cells);

        var csv = new List<SheetRow> { new(1, ["$1,234.50", "03/15/2024"]), new(2, ["$20", "04/01/2024"]) };
        // CsvTyping replaces text cells in place with numbers and dates read in the given culture,
        // and returns one hint per column; the dollar sign marks column 0 as currency.
        var hints = CsvTyping.Apply(csv, 2, CultureInfo.GetCultureInfo("en-US"));
        Assert.Equal(1234.5, csv[0].Cells[0]);
        Assert.Equal(new DateTime(2024, 3, 15), csv[0].Cells[1]);
        Assert.Equal(NumberFormatHint.Currency, hints[0]);

        // Tabs separate cells and CRLF ends a row, and a quoted cell may contain a tab. The short
        // row "d" is padded with empty text to the width of the widest row.
        Assert.Equal([["a", "b\tc"], ["d", ""]], ClipboardTable.Parse("a\t\"b\tc\"\r\nd\r\n"));
    }

    [Fact]
    public void ExcelFormula_IsTranslatedToTheNewTablesFields()
    {
        var rows = new List<SheetRow>
        {
            new(2, [3.0, 4.0, 12.0]) { Formulas = new Dictionary<int, FormulaNode> { [2] = FormulaParser.ParseExcel("A2*B2") } },
            new(3, [5.0, 2.0, 10.0]) { Formulas = new Dictionary<int, FormulaNode> { [2] = FormulaParser.ParseExcel("A3*B3") } },
        };
        // Each row carries its cached result and its formula. Find checks that column 2 follows
        // one pattern, where every row multiplies its own A and B cells.
        var found = ExcelFormulas.Find(rows, 2);
        Assert.True(found.Consistent);
        var node = ExcelFormulas.Translate(found, new FormulaTranslation
        {
            Column = 2,
            ColumnAt = i => new FormulaColumn("c" + i, "Columna " + i, true, false),
        });
        // The row-relative references A2 and B2 become the new fields c0 and c1, and the same
        // translation serves every row.
        Assert.Equal("[#c0] * [#c1]", FormulaPrinter.Display(node, f => f.Key));
        // Whole-row references with $ still parse as one range argument of the call.
        Assert.IsType<RangeNode>(Assert.IsType<CallNode>(FormulaParser.ParseExcel("SUM($2:$3)")).Args[0]);
    }

    [Fact]
    public void RecordText_TitleSummary_AndAccentBlindSearch()
    {
        var (_, _, records, schema, orders) = TestCatalog.Demo("Pedidos");
        // The title, summary and search text all come from a seeded order; the summary joins the
        // client, the amount and more with a middle dot.
        var lamp = records.List(schema, orders).Single(r => RecordText.Title(orders, r) == "Lámpara de bronce");
        Assert.StartsWith("Camila Ruiz  ·  $27,800.00  ·  ", RecordText.Summary(orders, lamp));
        // Terms ignore case and accents, so LAMPARA matches Lámpara, and camila matches through
        // the linked client's name.
        var terms = TextSearch.Terms("LAMPARA camila");
        Assert.True(TextSearch.Contains(RecordText.SearchText(lamp), terms));
        Assert.False(TextSearch.Contains(RecordText.SearchText(lamp), TextSearch.Terms("ana")));
        // A row with no title value gets the Untitled placeholder.
        Assert.Equal(RecordText.Untitled, RecordText.Title(orders, new RecordRow()));
    }

    [Fact]
    public void Services_ConfigTransforms_PathArbitration_AndLocalStore()
    {
        // The configuration holds two tagged outbounds and a group that lists them. DropNodes
        // takes the short name de1, removes the outbound tagged Ixvivik-de1 and also removes it
        // from the group's list.
        var config = """{"outbounds":[{"type":"vless","tag":"Ixvivik-de1"},{"type":"vless","tag":"Ixvivik-fr2"},{"type":"urltest","tag":"auto","outbounds":["Ixvivik-de1","Ixvivik-fr2"]}],"route":{"rules":[]}}""";
        var dropped = JsonNode.Parse(SingBoxConfig.DropNodes(config, new HashSet<string> { "de1" })!)!;
        Assert.Equal(["Ixvivik-fr2", "auto"], dropped["outbounds"]!.AsArray().Select(o => (string)o!["tag"]!));
        Assert.Equal(["Ixvivik-fr2"], dropped["outbounds"]![1]!["outbounds"]!.AsArray().Select(o => (string)o!));
        var root = JsonNode.Parse(config)!.AsObject();
        // Whitelist routing sends the listed apps to proxy and makes direct the final route for
        // all other traffic.
        SingBoxConfig.ApplyRouting(root, new RoutingPrefs { Mode = RoutingMode.Whitelist, Apps = ["game.exe"] });
        Assert.Equal("proxy", (string)root["route"]!["rules"]![0]!["outbound"]!);
        Assert.Equal("direct", (string)root["route"]!["final"]!);

        // Only a and c have verdicts. Pick chooses c; Order puts c first, then the paths without a
        // verdict, b and d, and a last.
        var verdicts = new Dictionary<string, PathArbiter.Verdict> { ["a"] = new(9000, false), ["c"] = new(9500, true) };
        Assert.Equal("c", PathArbiter.Pick(verdicts, 10000, 3000));
        Assert.Equal(["c", "b", "d", "a"], PathArbiter.Order(["a", "b", "c", "d"], verdicts, 10000, 3000));

        // The store lives under the user's local data folder: a test's own one here.
        var local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ixvivik-tests", Guid.NewGuid().ToString("N")));
        // XDG_DATA_HOME moves the store's folder under a fresh temporary directory, as the last
        // assertion checks, so the test writes nothing into the user's real data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local.FullName);
        // Code and Routing read back what was written, and setting Code to null clears it.
        IxvivikStore.Code = "ABC-123";
        IxvivikStore.Routing = new RoutingPrefs { Mode = RoutingMode.Direct, Apps = ["x.exe"] };
        Assert.Equal("ABC-123", IxvivikStore.Code);
        Assert.Equal(RoutingMode.Direct, IxvivikStore.Routing.Mode);
        IxvivikStore.Code = null;
        Assert.Null(IxvivikStore.Code);
        Assert.StartsWith(local.FullName, IxvivikStore.DataDir);
    }

    /// <summary>
    /// Builds a sheet named Hoja whose rows are numbered from 1 and whose width is that of its
    /// longest row.
    /// </summary>
    private static SheetData Sheet(params object?[][] rows) =>
        new("Hoja", rows.Select((cells, i) => new SheetRow(i + 1, cells)).ToList(), rows.Max(r => r.Length));
}
