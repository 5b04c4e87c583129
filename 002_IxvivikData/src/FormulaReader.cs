using System.IO.Compression;
using System.Xml;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Import;

namespace Ixvivik.Data;

/// <summary>
/// Ixvivik <see href="why">recalcula</see>: toma lo que la hoja tenía y le pone al lado como salió.
/// ExcelDataReader da los valores, pero salta de largo la celda con fórmula, así que cuando busco
/// un número y la hoja supo el resultado me dice «no encontré nada», que es peor que no buscar.
/// Por eso abro el archivo otra vez acá embajo, solo con las fórmulas: no sé leer un cálculo y
/// nunca pienso armarlo, lo que pido es lo que escribió quien lo hizo. Leer las dos lecturas por
/// separado no es elegancia, es que si las junto en una pasada se me olvida alguna, o un formato
/// nuevo, o un árbol y se pierde un dato y nadie se entera; por eso están en archivos aparte.
/// </summary>
internal static class FormulaReader
{
    /// <summary>
    /// Todas las fórmulas del archivo, por hoja y por celda. Vacío si no se pudo —archivo roto,
    /// encriptado o un .xls— y por ahí no va el problema: el import tiene que poder seguir igual,
    /// los valores y el formato ya están. Solo se pierde la parte en la que reemplazaba una celda
    /// que no traía resultado, que es para lo que es el extra.
    /// </summary>
    public static Dictionary<string, Dictionary<int, Dictionary<int, FormulaNode>>> Read(string path)
    {
        // Maps sheet name to row (1-based, from the cell reference) to column (0-based) to
        // formula. Sheet names compare ordinally, so two sheets whose names differ only in case
        // stay apart.
        var result = new Dictionary<string, Dictionary<int, Dictionary<int, FormulaNode>>>(StringComparer.Ordinal);
        try
        {
            // FileShare.ReadWrite lets the file be read while another program still has it open
            // for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            var relationships = ReadRelationships(zip);
            foreach (var (name, relationId) in ReadSheets(zip))
            {
                // A sheet is kept only if its relationship id resolves to an entry in the package
                // and it has at least one formula. Sheets with nothing to offer get no key at all.
                if (relationships.TryGetValue(relationId, out var target) && zip.GetEntry(target) is { } entry)
                    if (ReadSheet(entry) is { Count: > 0 } formulas)
                        result[name] = formulas;
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException or IOException)
        {
            // una pena; a seguir calculando con lo que sí tenemos
        }
        // On any of the caught failures, whatever sheets were read before the failure stay in the
        // result.
        return result;
    }

    /// <summary>
    /// Los nombres de las hojas en el ixvivik del libro, con el id de la relación para poder
    /// seguirlas hasta el archivo que son; "name" es el único atributo con la misma escritura
    /// en todas las versiones del estándar, así que gracias.
    /// </summary>
    private static List<(string Name, string RelationId)> ReadSheets(ZipArchive zip)
    {
        var result = new List<(string, string)>();
        var entry = zip.GetEntry("xl/workbook.xml");
        if (entry is null) return result;

        // Each element of this enumeration is one sheet, listed in workbook order.
        using var reader = XmlReader.Create(entry.Open(), Settings);
        while (reader.Read())
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet" && IsMain(reader.NamespaceURI)
                && reader.GetAttribute("name") is { } name
                // En el workbook las hojas y las relaciones de hoja se reconocen por el prefijo,
                // porque en el estándar estricto el espacio de nombres del elemento y el del atributo
                // no coinciden ni cambian a la vez.
                && (reader.GetAttribute("id", Relationships) ?? reader.GetAttribute("id", StrictRelationships)) is { } relation)
                result.Add((name, relation));
        return result;
    }

    /// <summary>De id de relación a la ruta del archivo dentro del paquete.</summary>
    private static Dictionary<string, string> ReadRelationships(ZipArchive zip)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var entry = zip.GetEntry("xl/_rels/workbook.xml.rels");
        if (entry is null) return result;

        using var reader = XmlReader.Create(entry.Open(), Settings);
        while (reader.Read())
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Relationship"
                // En el estándar estricto los rels viven en otro espacio de nombres; este es el
                // de los de siempre. Sin mirarlo, un archivo del 2020 me deja todas las hojas
                // con target vacío y les digo que se quedaron sin fórmulas.
                && reader.NamespaceURI == PackageRelationships
                && reader.GetAttribute("Id") is { } id
                && reader.GetAttribute("Target") is { } target)
                result[id] = target.StartsWith('/') ? target[1..] : Normalize("xl/" + target);
        return result;
    }

    /// <summary>
    /// Sobre la marcha, aplicando los "..".
    /// </summary>
    private static string Normalize(string path)
    {
        // Here "xl/../sheet.xml" becomes "sheet.xml". A ".." at the root is dropped rather than
        // climbing out of the package, and empty or "." segments vanish.
        var segments = new List<string>();
        foreach (var segment in path.Split('/'))
            if (segment == "..")
            {
                if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
            }
            else if (segment is not ("" or "."))
                segments.Add(segment);
        return string.Join('/', segments);
    }

    /// <summary>
    /// Las fórmulas de una hoja, por fila y por columna.
    /// </summary>
    private static Dictionary<int, Dictionary<int, FormulaNode>> ReadSheet(ZipArchiveEntry entry)
    {
        var result = new Dictionary<int, Dictionary<int, FormulaNode>>();
        // Shared formulas are keyed by their si index. Each one holds the parsed leader formula
        // and the cell where it was written, so followers can be shifted from that origin.
        var shared = new Dictionary<string, (FormulaNode Base, int Row, int Column)>(StringComparer.Ordinal);

        using var reader = XmlReader.Create(entry.Open(), Settings);
        // This holds the r of the last c element seen. An f element is matched to that cell, so a
        // c without r leaves the previous reference in place.
        string? reference = null;
        while (reader.Read())
        {
            // Only elements in the main namespace count. Elements from extension namespaces with
            // the same local name are ignored.
            if (reader.NodeType != XmlNodeType.Element || !IsMain(reader.NamespaceURI)) continue;

            // La celda donde estamos. El lugar viene del atributo r, no del contador de filas del
            // archivo: una hoja puede saltarse filas y la fórmula es de la que está escrita.
            if (reader.LocalName == "c")
                reference = reader.GetAttribute("r");
            else if (reader.LocalName == "f"
                && reference is not null && TryParseCell(reference, out var row, out var column))
            {
                var kind = reader.GetAttribute("t");
                var sharedIndex = reader.GetAttribute("si");
                // Una celda «t=dataTable» es la que guarda cada resultado de una tabla de datos.
                // Esas no se leen.
                var text = reader.IsEmptyElement ? "" : reader.ReadElementContentAsString();
                if (kind == "dataTable") continue;

                FormulaNode node;
                if (kind == "shared" && text.Length == 0)
                {
                    // A follower whose leader has not appeared yet, or that has no si, is skipped.
                    // Leaders come first in document order.
                    if (sharedIndex is null || !shared.TryGetValue(sharedIndex, out var leader)) continue;
                    // The leader is shifted by the row and column offset. A leader at B2 with a
                    // follower at B5 gives a shift of 3 rows and 0 columns.
                    node = ExcelFormulas.Shift(leader.Base, row - leader.Row, column - leader.Column);
                }
                else
                {
                    node = Parse(text);
                    // A shared cell with text is the leader. A later leader with the same si
                    // replaces the earlier one.
                    if (kind == "shared" && sharedIndex is not null)
                        shared[sharedIndex] = (node, row, column);
                }

                if (!result.TryGetValue(row, out var cells)) result[row] = cells = new();
                cells[column] = node;
            }
        }
        return result;
    }

    /// <summary>Lo que no sé leer queda como nodo ilegible, con el texto y el motivo.</summary>
    private static FormulaNode Parse(string text)
    {
        try
        {
            return FormulaParser.ParseExcel(text);
        }
        catch (FormulaException exception)
        {
            // The exception message is lowercased at its first letter and any trailing period is
            // trimmed. For example, "Unexpected token." becomes "unexpected token". An empty
            // message would throw here.
            return new UnreadableNode(text, char.ToLowerInvariant(exception.Message[0]) + exception.Message[1..].TrimEnd('.'));
        }
    }

    /// <summary>«C17» → fila 17 y columna C (la columna en base cero).</summary>
    private static bool TryParseCell(string reference, out int row, out int column)
    {
        row = 0;
        column = 0;
        var i = 0;
        // Column letters are read as bijective base 26: "C" gives 3 and "AA" gives 27. After
        // subtracting one, the column is zero-based.
        for (; i < reference.Length && char.IsAsciiLetter(reference[i]); i++)
            column = column * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
        column -= 1;
        // The reference fails if it has no letters, if the digits do not parse, or if the row is
        // zero or negative. Trailing characters after the digits make the parse fail.
        return i > 0 && int.TryParse(reference.AsSpan(i), out row) && row > 0;
    }

    /// <summary>
    /// DTDs are prohibited and no resolver is used, so package XML cannot pull in external
    /// entities. Disposing a reader closes the entry's stream.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreWhitespace = true,
        CloseInput = true,
    };

    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string StrictMain = "http://purl.oclc.org/ooxml/spreadsheetml/main";

    /// <summary>Los ids de las hojas, que son de otro espacio de nombres y en cada caso el suyo.</summary>
    private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string StrictRelationships = "http://purl.oclc.org/ooxml/officeDocument/relationships";

    /// <summary>Dónde viven los relationships: no es «spreadsheet», el paquete entero.</summary>
    private const string PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    private static bool IsMain(string ns) => ns is Main or StrictMain;
}
