using Ixvivik.Core.Import;
using Ixvivik.Data;

namespace Ixvivik.Example;

/// <summary>The host's part of an import: the file's first sheet, its header row and column types
/// as ImportAnalyzer sees them, the first column as the title, into ImportService. With no header
/// row every row is data; with no filled sheet there is nothing to import, and the answer is null.</summary>
public static class SheetImport
{
    public static ImportOutcome? Run(ImportService import, string path, string collectionName)
    {
        if (SpreadsheetReader.Read(path) is not [var sheet, ..])
            return null;
        var header = ImportAnalyzer.DetectHeaderRow(sheet);
        var rows = sheet.Rows.Skip(header + 1).ToList();
        var columns = Enumerable.Range(0, sheet.Width).Select(i =>
        {
            var name = ImportAnalyzer.CleanHeader(header >= 0 && i < sheet.Rows[header].Cells.Length ? sheet.Rows[header].Cells[i] : null);
            var type = ImportAnalyzer.Infer(name, rows.Select(r => i < r.Cells.Length ? r.Cells[i] : null).ToList(), sheet.FormatOf(i));
            return new ImportColumn(name, type.TypeKey, type.ConfigJson, i == 0, i);
        }).ToList();
        return import.Import(collectionName, columns, rows);
    }
}
