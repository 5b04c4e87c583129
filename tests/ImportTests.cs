/*
 * Edge cases of import and type change. A 150-character text cell survives an xlsx import whole, a
 * CSV whose first row is not taken as a header is imported entirely as data, and an empty file
 * yields no outcome at all. A long choice value also survives a change to text.
 */
using Ixvivik.Data;
using Ixvivik.Example;

namespace Ixvivik.Tests;

public class ImportTests
{
    [Fact]
    public void LongTextCell_IsImportedWhole()
    {
        var nota = new string('n', 150);
        var path = TestXlsx.Write([["Nombre", "Nota"], ["Ana", nota], ["Bruno", "corta"]]);
        var (db, engine, records) = TestCatalog.Open();
        var outcome = TestImport.File(new ImportService(db), "Notas", path);

        var schema = engine.LoadSchema();
        var notas = schema.Collections[outcome.FirstCollectionId!];
        var field = notas.Fields.Single(f => f.Name == "Nota");
        Assert.Contains(records.List(schema, notas), r => (string?)r.Values[field.Id] == nota);
    }

    [Fact]
    public void SheetWithNoHeaderRow_IsAllData_AndAnEmptyOne_ImportsNothing()
    {
        var (db, engine, _) = TestCatalog.Open();
        var import = new ImportService(db);
        // The first row is imported as data, giving four rows, and the title column gets the
        // generic name Columna 1.
        var outcome = TestImport.Csv(import, "Repetidas", "Cliente,Cantidad,,Cantidad,Notas\nAna,3,,4,urgente\nBruno,5,,6,\nCamila,7,,8,nada\n");
        Assert.Equal(4, outcome.RowsImported);
        Assert.Equal("Columna 1", engine.LoadSchema().Collections[outcome.FirstCollectionId!].TitleField!.Name);
        // An empty CSV leaves SheetImport without a filled sheet, so it returns null.
        Assert.Null(SheetImport.Run(import, TestImport.Write(".csv", ""), "Vacía"));
    }

    [Fact]
    public void ChoiceWithLongValue_ChangedToText_KeepsIt()
    {
        var (db, engine, records) = TestCatalog.Open();
        var col = engine.CreateCollection("Notas");
        // The 150-character option is saved as the record's value and must come through unchanged
        // when the field becomes text.
        var value = new string('x', 150);
        var choice = engine.AddField(col.Id, "Tipo", "choice", System.Text.Json.JsonSerializer.Serialize(new { options = new[] { value } }));
        var row = new Ixvivik.Core.Schema.RecordRow();
        row.Values[choice.Id] = value;
        records.Save(engine.LoadSchema().Collections[col.Id], row);

        engine.ChangeFieldType(choice.Id, "text");
        var schema = engine.LoadSchema();
        var field = schema.Collections[col.Id].Fields.Single(f => f.Id == choice.Id);
        Assert.Equal("text", field.TypeKey);
        Assert.Equal(value, records.List(schema, schema.Collections[col.Id]).Single().Values[field.Id]);
    }
}
