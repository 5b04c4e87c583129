/*
 * Imports a spreadsheet file the way the example host does, and writes CSV text to a unique temp
 * file for that purpose.
 */
using Ixvivik.Data;
using Ixvivik.Example;

namespace Ixvivik.Tests;

/// <summary>A spreadsheet file imported the way the example host does it.</summary>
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

    /// <summary>
    /// The outcome of SheetImport.Run is taken as non-null.
    /// </summary>
    public static ImportOutcome File(ImportService import, string name, string path) => SheetImport.Run(import, path, name)!;
}
