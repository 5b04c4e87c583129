using System.Data;
using ExcelDataReader;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Import;

namespace Ixvivik.Data;

/// <summary>
/// Lee una planilla de Excel o un CSV y la devuelve como filas crudas: los números que se ven,
/// no lo que guardan. 0.15 que en pantalla dice 15 % son 15; una celda con error es su texto.
/// Además se clasifica CADA COLUMNA por formato —plata o porcentaje— según lo que usa la mayoría
/// de sus celdas con número, no por celdas sueltas.
/// </summary>
public static class SpreadsheetReader
{
    static SpreadsheetReader()
    {
        // En .NET el Windows-1252 vive en un paquete aparte que ExcelDataReader necesita para
        // leer muchos de los CSV.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    public static IReadOnlyList<SheetData> Read(string path)
    {
        // ExcelDataReader no da la fórmula, da el resultado. Para tener la fórmula se abre el
        // archivo también por otro lado, solo en xlsx y xlsm.
        var formulas = Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                    || Path.GetExtension(path).Equals(".xlsm", StringComparison.OrdinalIgnoreCase)
            ? FormulaReader.Read(path)
            : new Dictionary<string, Dictionary<int, Dictionary<int, FormulaNode>>>();

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // El CSV guarda texto: ningún número tiene que «parecer» un número, eso lo decido yo.
        var csv = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase)
               || Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase);
        using var reader = csv
            ? ExcelReaderFactory.CreateCsvReader(stream)
            : ExcelReaderFactory.CreateReader(stream);

        var result = new List<SheetData>();
        do
        {
            var rows = new List<SheetRow>();
            var rowNumber = 0;
            var blankRun = 0;
            var formats = new FormatCounter();
            // Formulas are looked up by the sheet name ExcelDataReader reports. A null name looks
            // up the empty key.
            formulas.TryGetValue(reader.Name ?? "", out var sheetFormulas);
            while (reader.Read())
            {
                // rowNumber counts every row the reader yields, blank ones included. That makes it
                // match the 1-based r row used by FormulaReader.
                rowNumber++;
                var cells = new object?[reader.FieldCount];
                var lastFilled = -1;
                var rowFormulas = sheetFormulas?.GetValueOrDefault(rowNumber);
                for (var i = 0; i < cells.Length; i++)
                {
                    var raw = reader.GetValue(i);
                    // CSV cells are only stripped of DBNull. They are never classified and never
                    // counted in formats.
                    cells[i] = csv ? Clean(raw) : Cell(reader, i, raw, formats);
                    if (!CellConverter.IsEmpty(cells[i])) lastFilled = i;
                    else if (rowFormulas?.ContainsKey(i) == true)
                        // Una celda con fórmula pero sin valor igual cuenta para el formato de
                        // su columna.
                        formats.Add(i, FormatCounter.Classify(reader.GetNumberFormatString(i)));
                }
                // A row is dropped when none of its cells holds a value, even if it has formulas.
                // The numbering of the rows that follow stays intact.
                if (lastFilled < 0)
                {
                    // Hay hojas con formato hasta la última fila, pero cortar en la primera fila
                    // vacía perdía reportes con líneas sueltas: se corta después de 500 seguidas.
                    if (++blankRun >= 500) break;
                    continue;
                }
                blankRun = 0;
                rows.Add(new SheetRow(rowNumber, cells) { Formulas = sheetFormulas?.GetValueOrDefault(rowNumber) });
            }

            // MergeCells solo lo rellena en xlsx; en CSV no existe.
            if (!csv) FillMergedDown(reader, rows);

            // A sheet with no filled rows is left out of the result entirely. Inside do/while,
            // continue still evaluates NextResult.
            if (rows.Count == 0) continue;
            // The width is the widest last filled cell across all rows, not FieldCount. Trailing
            // empty columns are cut off.
            var width = rows.Max(r => LastFilled(r.Cells) + 1);
            var name = string.IsNullOrWhiteSpace(reader.Name)
                ? Path.GetFileNameWithoutExtension(path)
                : reader.Name;
            // El CSV no guarda formato: los tipos se deducen de lo que muestran las celdas, con
            // la cultura actual.
            var hints = csv ? CsvTyping.Apply(rows, width, System.Globalization.CultureInfo.CurrentCulture) : formats.Hints(width);
            result.Add(new SheetData(name, rows, width) { Hidden = !csv && reader.VisibleState is "hidden" or "veryhidden", Formats = hints });
        } while (reader.NextResult());

        return result;
    }

    /// <summary>
    /// Qué estilo le pone la hoja a una celda, por lo que VE. El cálculo se lee como 8.45 y se
    /// muestra como $8,45: esa celda no es un número para poner al lado sino plata, y el
    /// único que sabe eso es el que la hizo, con esto. Se cuenta antes de escribir ningún plan
    /// para que la decisión sea de la propia hoja: si tres filas de una columna usan formato de
    /// plata y veinte formato de número, no está haciendo énfasis en nada.
    /// </summary>
    private sealed class FormatCounter
    {
        private readonly List<int> _numbers = [];
        private readonly List<int> _currency = [];
        private readonly List<int> _percent = [];

        public void Add(int column, NumberFormatHint hint)
        {
            while (_numbers.Count <= column)
            { _numbers.Add(0); _currency.Add(0); _percent.Add(0); }
            _numbers[column]++;
            if (hint == NumberFormatHint.Currency) _currency[column]++;
            if (hint == NumberFormatHint.Percent) _percent[column]++;
        }

        public IReadOnlyList<NumberFormatHint> Hints(int width)
        {
            var hints = new NumberFormatHint[width];
            // Columns beyond the last counted one stay None. So do columns beyond width.
            for (var i = 0; i < Math.Min(width, _numbers.Count); i++)
                // Más de la mitad de las celdas con número. Por debajo lo que hay es el formato
                // que hereda la tabla entera.
                if (_currency[i] * 2 > _numbers[i]) hints[i] = NumberFormatHint.Currency;
                else if (_percent[i] * 2 > _numbers[i]) hints[i] = NumberFormatHint.Percent;
            return hints;
        }

        public static NumberFormatHint Classify(string? format)
        {
            if (string.IsNullOrEmpty(format) || format.Equals("General", StringComparison.OrdinalIgnoreCase))
                return NumberFormatHint.None;
            // Splitting on the quote character puts quoted literals at odd indices. In "$"#,##0,
            // for example, the $ is quoted text.
            var quoted = format.Contains('"')
                ? string.Concat(format.Split('"').Where((_, i) => i % 2 == 1))
                : "";
            var outside = format.Contains('"')
                ? string.Concat(format.Split('"').Where((_, i) => i % 2 == 0))
                : format;
            // A % outside quotes means the value is scaled, so percent takes precedence over any
            // currency sign.
            if (outside.Contains('%'))
                return NumberFormatHint.Percent;
            if (outside.Contains('$') || outside.Contains('€') || outside.Contains('£')
                || outside.Contains("[$", StringComparison.Ordinal)
                || quoted.Contains('$') || quoted.Contains('€')
                || quoted.Contains("USD", StringComparison.OrdinalIgnoreCase)
                || quoted.Contains("ARS", StringComparison.OrdinalIgnoreCase))
                return NumberFormatHint.Currency;
            return NumberFormatHint.None;
        }
    }

    /// <summary>DBNull nunca me importó; a partir de acá <c>null</c> es una celda vacía.</summary>
    private static object? Clean(object? value) => value is DBNull ? null : value;

    /// <summary>
    /// La celda tal como se ve: un número con formato de porcentaje queda como el número que
    /// muestra, y una celda con error queda como su texto y no como vacía.
    /// </summary>
    private static object? Cell(IExcelDataReader reader, int column, object? value, FormatCounter formats)
    {
        switch (value)
        {
            case null or DBNull:
                // An empty value can still carry an error. It is turned into its text so the cell
                // does not read as blank.
                return reader.GetCellError(column) is { } error ? new ExcelError(ErrorText(error)) : null;
            // Una fecha anterior a 1900 es una hora sola guardada sobre el día cero: queda la hora.
            case DateTime date when date.Year < 1900:
                return date.TimeOfDay;
            // El formato de la celda dice si es plata o porcentaje; el porcentaje queda como se ve.
            case double number:
                var hint = FormatCounter.Classify(reader.GetNumberFormatString(column));
                formats.Add(column, hint);
                // The value is multiplied by 100 and rounded to 10 decimals. This removes float
                // noise, so 0.15 becomes 15 rather than 15.000000000000002.
                return hint == NumberFormatHint.Percent ? Math.Round(number * 100, 10) : number;

            default:
                return value;
        }
    }

    /// <summary>Los errores de Excel son texto: <c>#DIV/0!</c> se ve y no está perdido.</summary>
    private static string ErrorText(CellError error) => error switch
    {
        CellError.NULL => "#NULL!",
        CellError.DIV0 => "#DIV/0!",
        CellError.REF => "#REF!",
        CellError.VALUE => "#VALUE!",
        CellError.NAME => "#NAME?",
        CellError.NUM => "#NUM!",
        CellError.NA => "#N/A",
        _ => "#ERROR",
    };

    /// <summary>
    /// Fusionar una celda en Excel es escribir el valor en la de arriba y dejar el resto en
    /// blanco, pero el blanco quiere decir «seguir igual que arriba»: el valor se copia hacia
    /// abajo en las celdas vacías de la fusión.
    /// </summary>
    private static void FillMergedDown(IExcelDataReader reader, List<SheetRow> rows)
    {
        if (reader.MergeCells is not { Length: > 0 } merges) return;
        var byNumber = rows.ToDictionary(r => r.Number);
        foreach (var merge in merges)
        {
            // MergeCells rows and columns are zero-based, while SheetRow.Number is one-based,
            // hence the +1. A single-row merge, or a top row that was dropped, is skipped.
            if (merge.ToRow <= merge.FromRow || !byNumber.TryGetValue(merge.FromRow + 1, out var source)) continue;
            if (merge.FromColumn >= source.Cells.Length) continue;
            var value = source.Cells[merge.FromColumn];
            if (CellConverter.IsEmpty(value)) continue;
            // Only cells that are still empty get the value. Rows dropped as blank are not
            // recreated.
            for (var row = merge.FromRow + 1; row <= merge.ToRow; row++)
                if (byNumber.TryGetValue(row + 1, out var below)
                    && merge.FromColumn < below.Cells.Length
                    && CellConverter.IsEmpty(below.Cells[merge.FromColumn]))
                    below.Cells[merge.FromColumn] = value;
        }
    }

    private static int LastFilled(object?[] cells)
    {
        for (var i = cells.Length - 1; i >= 0; i--)
            if (!CellConverter.IsEmpty(cells[i])) return i;
        return -1;
    }
}
