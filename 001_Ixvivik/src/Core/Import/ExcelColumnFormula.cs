using Ixvivik.Core.Formulas;

namespace Ixvivik.Core.Import;

/// <summary>
/// A column that an Excel workbook built out of formulas: the formula read off one of its rows,
/// how many rows the column has, and how many of them differ from that formula or hold a value
/// typed by hand.
/// </summary>
public sealed record ExcelColumnFormula(FormulaNode Node, int Row, int Rows, int Different, int Manual)
{
    /// <summary>That every other filled cell agreed with it.</summary>
    public bool Consistent => Different == 0 && Manual == 0;

    /// <summary>
    /// The formula printed in Excel syntax, with the leading equals sign a cell formula starts
    /// with.
    /// </summary>
    public string Text => "=" + FormulaPrinter.Excel(Node);
}
