/*
 * Turns a formula tree back into text in one of four styles: stored and Excel text use invariant
 * formatting and raw field keys, display text uses a culture with localized names and spaced
 * operators, and shape text writes cells as R/C coordinates with relative rows as offsets. Each
 * public entry point builds a Style and hands it to Print, which recurses through Write. Write
 * switches on the node type and passes down a parent precedence that decides where parentheses are
 * needed.
 */
using System;
using System.Globalization;
using System.Text;

namespace Ixvivik.Core.Formulas;

// AST -> text.
public static class FormulaPrinter
{
    public static string Stored(FormulaNode node) =>
        Print(node, new Style(null, CultureInfo.InvariantCulture, false, 0, false));

    public static string Excel(FormulaNode node) =>
        Print(node, new Style(null, CultureInfo.InvariantCulture, false, 0, false) { Comma = true });

    public static string Display(FormulaNode node, Func<FieldNode, string> name, CultureInfo? culture = null) =>
        Print(node, new Style(name, culture ?? CultureInfo.CurrentCulture, true, 0, false));

    // relative rows are written as offsets from the given row
    public static string Shape(FormulaNode node, int row) =>
        Print(node, new Style(null, CultureInfo.InvariantCulture, false, row, true));

    /// <summary>
    /// A null Name writes each field's Key as it is, and Row is read only when ShapeMode is set.
    /// </summary>
    private sealed record Style(
        Func<FieldNode, string>? Name, CultureInfo Culture, bool Local, int Row, bool ShapeMode) {
        public bool Comma { get; init; }
        /// <summary>
        /// Local takes priority over Comma, so Display always separates arguments with "; " and
        /// Excel with ",".
        /// </summary>
        public string Separator => Local ? "; " : Comma ? "," : ";";
    }

    private static string Print(FormulaNode node, Style style)
    {
        var sb = new StringBuilder();
        Write(sb, node, style, 0);
        return sb.ToString();
    }

    /// <summary>
    /// A higher number binds tighter, and any operator not listed gets 0.
    /// </summary>
    internal static int Precedence(string op) => op switch {
        "=" or "<>" or "<" or "<=" or ">" or ">=" => 1,
        "&" => 2,
        "+" or "-" => 3,
        "*" or "/" => 4,
        "^" => 5,
        _ => 0,
    };

    /// <summary>
    /// parent is the precedence the surrounding context demands; it is 0 at the top and inside each
    /// call argument, so those never gain outer parentheses.
    /// </summary>
    private static void Write(StringBuilder sb, FormulaNode node, Style style, int parent) {
        switch (node) {
            case NumberNode n:
                sb.Append(FormatNumber(n.Value, style));
                break;
            case TextNode t:
                sb.Append('"').Append(t.Value.Replace("\"", "\"\"")).Append('"');
                break;
            case BoolNode b:
                sb.Append(style.Local ? FormulaFunctions.BooleanName(b.Value) : (b.Value ? "TRUE" : "FALSE"));
                break;
            case FieldNode f:
                WriteField(sb, f, style);
                break;
            case LookupNode l:
                WriteField(sb, l.Link, style);
                sb.Append('.');
                WriteField(sb, l.Field, style);
                break;
            // The operand is written at 7, above every binary operator and the prefix level 6, so
            // "-A1" or "A1+B1" under a percent comes out parenthesized, as in (A1+B1)%.
            case UnaryNode u when u.Op == '%':
                Write(sb, u.Operand, style, 7);
                sb.Append('%');
                break;
            case UnaryNode u: {
                    // Only a percent parent (7) wraps a prefix operator, and its operand at 6
                    // forces parentheses around any binary operand, as in -(A1+B1).
                    if (parent > 6) sb.Append('(');
                    sb.Append(u.Op);
                    Write(sb, u.Operand, style, 6);
                    if (parent > 6) sb.Append(')');
                    break;
                }
            case BinaryNode b: {
                    var p = Precedence(b.Op);
                    var paren = p < parent;
                    if (paren) sb.Append('(');
                    Write(sb, b.Left, style, p);
                    sb.Append(style.Local ? " " + b.Op + " " : b.Op);
                    // The right side needs p+1, so same-level chains print left-associatively:
                    // (A-B)-C becomes A-B-C, while A-(B-C) keeps its parentheses.
                    Write(sb, b.Right, style, p + 1);
                    if (paren) sb.Append(')');
                    break;
                }
            case CallNode c: {
                    sb.Append(style.Local ? FormulaFunctions.LocalName(c.Name) : c.Name).Append('(');
                    for (var i = 0; i < c.Args.Count; i++) {
                        if (i > 0) sb.Append(style.Separator);
                        Write(sb, c.Args[i], style, 0);
                    }
                    sb.Append(')');
                    break;
                }
            case CellNode cell: WriteCell(sb, cell, style); break;
            // The sheet prefix is dropped from the end cell so a range names its sheet only once.
            case RangeNode r: WriteCell(sb, r.From, style); sb.Append(':'); WriteCell(sb, r.To with { Sheet = null }, style); break;
            case HeaderNode h: sb.Append("[@").Append(h.Header).Append(']'); break;
            case ErrorNode e: sb.Append(e.Code); break;
            case UnreadableNode u: sb.Append('?').Append(u.Text); break;
        }
    }

    private static void WriteField(StringBuilder sb, FieldNode field, Style style) =>
        sb.Append('[').Append(style.Name is null ? field.Key : style.Name(field)).Append(']');

    private static void WriteCell(StringBuilder sb, CellNode cell, Style style) {
        if (cell.Sheet is not null) sb.Append('\'').Append(cell.Sheet.Replace("'", "''")).Append("'!");
        // With style.Row 3, a relative row 5 prints as R[2], while absolute rows and cells on
        // another sheet keep the plain row number.
        if (style.ShapeMode) {
            sb.Append('R');
            if (cell.WholeColumn) sb.Append('*');
            else if (cell.RowAbsolute || cell.Sheet is not null) sb.Append(cell.Row.ToString(CultureInfo.InvariantCulture));
            else sb.Append('[').Append((cell.Row - style.Row).ToString(CultureInfo.InvariantCulture)).Append(']');
            sb.Append('C').Append(cell.WholeRow ? "*" : cell.Column == CellNode.Outside ? "?" : cell.Column.ToString(CultureInfo.InvariantCulture));
            return;
        }
        if (!cell.WholeRow) sb.Append(cell.ColumnAbsolute ? "$" : "").Append(ExcelColumn(cell.Column));
        if (!cell.WholeColumn) sb.Append(cell.RowAbsolute ? "$" : "").Append(cell.Row.ToString(CultureInfo.InvariantCulture));
    }

    private static string FormatNumber(double value, Style style) {
        // The "R" format round-trips the double; for Local output the invariant '.' is swapped for
        // the culture separator, so 1.5 becomes "1,5" in a culture that uses a comma.
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        return style.Local ? text.Replace(".", style.Culture.NumberFormat.NumberDecimalSeparator) : text;
    }

    /// <summary>
    /// Bijective base 26 on a zero-based index: 0 gives A and 25 gives Z, while 26 gives n=27,
    /// appends A, then n=1 appends A again, giving AA.
    /// </summary>
    public static string ExcelColumn(int index) {
        var letters = "";
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
            letters = ((char)('A' + (n - 1) % 26)) + letters;
        return letters;
    }
}
