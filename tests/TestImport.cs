using Ixvivik.Core.Import;
using Ixvivik.Data;

namespace Ixvivik.Tests;

/// <summary>A spreadsheet read as the host does: header row and column types from ImportAnalyzer.</summary>
internal static class TestImport
{
    public static ImportOutcome Csv(ImportService import, string name, string content) =>
        File(import, name, Write(".csv", content));

    public static string Write(string extension, string content)
    {
        var path = Path.Combine(Path.GetTempPath(), "ixvivik-tests", Guid.NewGuid().ToString("N") + extension);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    public static ImportOutcome File(ImportService import, string name, string path)
    {
        var sheet = SpreadsheetReader.Read(path)[0];
        var header = ImportAnalyzer.DetectHeaderRow(sheet);
        var rows = sheet.Rows.Skip(header + 1).ToList();
        var columns = Enumerable.Range(0, sheet.Width).Select(i =>
        {
            var title = ImportAnalyzer.CleanHeader(sheet.Rows[header].Cells[i]);
            var type = ImportAnalyzer.Infer(title, rows.Select(r => i < r.Cells.Length ? r.Cells[i] : null).ToList(), sheet.FormatOf(i));
            return new ImportColumn(title, type.TypeKey, type.ConfigJson, i == 0, i);
        }).ToList();
        return import.Import(name, columns, rows);
    }
}
