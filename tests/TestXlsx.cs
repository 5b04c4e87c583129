/*
 * Builds a minimal xlsx package on disk from rows of plain values, so import tests can supply
 * exact cell kinds and merged ranges. It first writes the four package parts that lead from the
 * content types to the workbook and its one sheet. It then writes the sheet's cells row by row,
 * followed by any merge ranges.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Ixvivik.Tests;

/// <summary>
/// Writes the smallest xlsx a spreadsheet program would: one sheet, text as inline strings,
/// numbers, Excel errors, and formulas as ("=A2*B2", cached value). A "A1:A2" entry in merges merges those cells.
/// </summary>
internal static class TestXlsx
{
    public static string Write(object?[][] rows, params string[] merges)
    {
        var path = Path.Combine(Path.GetTempPath(), "ixvivik-tests", Guid.NewGuid().ToString("N") + ".xlsx");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The archive is written out when it is disposed as the method returns, so the file is
        // complete before the caller opens it.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Entry(string name, string xml)
        {
            // Each entry is written without a byte-order mark and closed when its writer is
            // disposed, because a zip in create mode allows only one open entry at a time.
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
        const string ns = "http://schemas.openxmlformats.org/";
        Entry("[Content_Types].xml", $"<Types xmlns=\"{ns}package/2006/content-types\">"
            + $"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + $"<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + $"<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + $"<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Entry("_rels/.rels", $"<Relationships xmlns=\"{ns}package/2006/relationships\">"
            + $"<Relationship Id=\"rId1\" Type=\"{ns}officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Entry("xl/workbook.xml", $"<workbook xmlns=\"{ns}spreadsheetml/2006/main\" xmlns:r=\"{ns}officeDocument/2006/relationships\">"
            + "<sheets><sheet name=\"Hoja1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Entry("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{ns}package/2006/relationships\">"
            + $"<Relationship Id=\"rId1\" Type=\"{ns}officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        var data = new StringBuilder();
        for (var r = 0; r < rows.Length; r++)
        {
            data.Append($"<row r=\"{r + 1}\">");
            for (var c = 0; c < rows[r].Length; c++)
            {
                // Column letters come from a single character, so only columns A to Z are
                // addressed: row 0, column 2 gives C1.
                var at = $"{(char)('A' + c)}{r + 1}";
                // A null leaves the cell out, which a reader sees as blank. A formula tuple drops
                // its leading '=', and other values use invariant formatting, so 2.0 becomes "2".
                data.Append(rows[r][c] switch
                {
                    null => "",
                    Ixvivik.Core.Import.ExcelError e => $"<c r=\"{at}\" t=\"e\"><v>{SecurityElement.Escape(e.Code)}</v></c>",
                    string s => $"<c r=\"{at}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(s)}</t></is></c>",
                    ValueTuple<string, double> f => $"<c r=\"{at}\"><f>{SecurityElement.Escape(f.Item1[1..])}</f><v>{f.Item2.ToString(CultureInfo.InvariantCulture)}</v></c>",
                    var n => $"<c r=\"{at}\"><v>{Convert.ToString(n, CultureInfo.InvariantCulture)}</v></c>",
                });
            }
            data.Append("</row>");
        }
        // mergeCells follows sheetData, the order the worksheet schema sets, and is left out when
        // there are no merges.
        var merged = merges.Length == 0 ? "" : $"<mergeCells count=\"{merges.Length}\">"
            + string.Concat(merges.Select(m => $"<mergeCell ref=\"{m}\"/>")) + "</mergeCells>";
        Entry("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{ns}spreadsheetml/2006/main\"><sheetData>{data}</sheetData>{merged}</worksheet>");
        return path;
    }
}
