/*
 * Turns formula text into a FormulaNode tree in one of two modes: natural formulas with bracketed
 * field names, or spreadsheet formulas with cell, range, sheet, table and error references. Every
 * reader shares the single cursor _pos over _text and moves it just past what it consumed. The Try
 * and Match helpers move it back when they fail, so the next reader can start at the same place.
 * Parse or ParseExcel builds a one-use instance and calls ParseAll, which descends through
 * ParseExpression, ParseUnary, ParsePostfix and ParsePrimary, and ParsePrimary picks a reader by
 * the first character. Any syntax problem is thrown as a FormulaException carrying a localized
 * message.
 */
using System.Globalization;
using System.Text;
using Ixvivik.Core.Localization;

namespace Ixvivik.Core.Formulas;

/// <summary>
/// Recursive-descent parser that turns a formula's text into a <see cref="FormulaNode"/> tree.
/// Precedence climbing handles the operators, with the precedences of
/// <see cref="FormulaPrinter"/>; unary signs and the postfix percent bind tightest.
/// An optional leading "=" is tolerated.
/// </summary>
public sealed class FormulaParser
{
    /// <summary>
    /// The formula after trimming and dropping the leading "=", so index 0 is where parsing starts.
    /// </summary>
    private readonly string _text;        // its own text: natural text or Excel text
    private readonly bool _excel;         // a spreadsheet formula: A1 references, sheet names, tables, errors
    /// <summary>
    /// Cursor into _text, kept between 0 and _text.Length; each reader leaves it just past what it
    /// consumed.
    /// </summary>
    private int _pos;

    private FormulaParser(string text, bool excel)
    {
        _text = text;
        _excel = excel;
    }

    public static FormulaNode Parse(string text)
    {
        string source = (text ?? "").Trim();
        // Only one "=" is removed: "==1" keeps "=1", and that "=" then reaches ParsePrimary, which
        // refuses it.
        if (source.StartsWith('=')) source = source[1..];
        // Checked after the "=" is gone, so "=" and "=   " both get the prompt with the example
        // formula. ParseExcel has no such check, and an empty text fails in ParsePrimary instead.
        if (source.Trim().Length == 0)
            throw new FormulaException(Loc.T("Escribe la fórmula, por ejemplo [Cantidad] * [Precio]."));
        return new FormulaParser(source, false).ParseAll();
    }

    /// <summary>An Excel formula: the same tokens, and A1 references, sheet names,
    /// structured table references and error values. Unknown functions keep the
    /// name they were written with.</summary>
    public static FormulaNode ParseExcel(string text) =>
        new FormulaParser((text ?? "").Trim().TrimStart('='), excel: true).ParseAll();

    private FormulaNode ParseAll()
    {
        // The whole text must be one expression. ParseExpression stops at the first character it
        // cannot continue with, and whatever remains is reported below.
        FormulaNode node = ParseExpression(1);
        SkipSpaces();
        // A leftover ")" gets its own message: in "(1+2))" the parse stops with ")" still unread.
        if (_pos < _text.Length)
            throw new FormulaException(_text[_pos] == ')'
                ? Loc.T("Sobra un paréntesis de cierre «)».")
                : Loc.F("No entiendo lo que sigue a partir de «{0}».", Excerpt()));
        return node;
    }

    /// <summary>
    /// Precedence climbing: an operator is taken only if its precedence reaches minPrecedence, and
    /// its right operand is parsed with one more. An operator of equal precedence therefore ends
    /// the right side and chains to the left, so "1-2-3" gives ((1-2)-3), and "^" associates the
    /// same way.
    /// </summary>
    private FormulaNode ParseExpression(int minPrecedence)
    {
        FormulaNode left = ParseUnary();
        while (true)
        {
            SkipSpaces();
            string? op = PeekOperator();
            if (op is null) return left;

            int precedence = FormulaPrinter.Precedence(op);
            if (precedence < minPrecedence) return left;

            // Advances by the characters actually written, not by the length of the operator
            // string; see OperatorLength.
            _pos += OperatorLength(op);
            FormulaNode right = ParseExpression(precedence + 1);
            left = new BinaryNode(op, left, right);
        }
    }

    private FormulaNode ParseUnary()
    {
        SkipSpaces();
        // Signs recurse, so "--1" nests two UnaryNodes. A sign applies only to what ParsePostfix
        // returns, below every binary operator: "-2^2" parses as (-2)^2.
        if (_pos < _text.Length && _text[_pos] is '-' or '+')
            return new UnaryNode(_text[_pos++], ParseUnary());
        return ParsePostfix();
    }

    /// <summary>Excel's postfix percent: 60% is 0.6. Binds tighter than unary minus.</summary>
    private FormulaNode ParsePostfix()
    {
        FormulaNode node = ParsePrimary();
        while (true)
        {
            SkipSpaces();
            if (_pos >= _text.Length || _text[_pos] != '%') break;
            _pos++;
            // Each "%" wraps the previous node, so "50%%" is two nested percent nodes and "-5%" is
            // minus applied to 5%.
            node = new UnaryNode('%', node);
        }
        return node;
    }

    private FormulaNode ParsePrimary()
    {
        SkipSpaces();
        if (_pos >= _text.Length)
            throw new FormulaException(Loc.T("La fórmula termina antes de tiempo: falta un valor al final."));

        // The order of the tests matters: in Excel mode a name start goes to ReadExcelReference
        // before the ReadName test, so ReadName only ever sees natural formulas.
        char ch = _text[_pos];
        if (ch == '(')
        {
            _pos++;
            FormulaNode inner = ParseExpression(1);
            Expect(')', Loc.T("Falta cerrar un paréntesis «)»."));
            return inner;
        }

        if (ch is '"' or '“' or '”') return new TextNode(ReadString());

        // In an Excel formula a number may begin with a point: .5 * A1.
        bool numberStart = char.IsDigit(ch)
            || (ch is ',' or '.' && _pos + 1 < _text.Length && char.IsDigit(_text[_pos + 1]) && _excel);
        // In natural mode only a digit starts a number; a "," or "." before a digit starts one
        // only in Excel mode.
        if (numberStart)
            return _excel ? ExcelNumberOrRows() : new NumberNode(ReadNumber());

        // In natural mode "[...]" is a field or a lookup; in Excel mode it is a structured
        // reference with no table name in front.
        if (ch == '[')
            return _excel ? ReadStructured(null) : ReadFieldOrLookup();

        if (ch == '#' && _excel) return ReadError();

        // Braced value lists are refused in both modes.
        if (ch == '{') throw new FormulaException(
            Loc.T("Usa una lista de valores entre llaves, que Forja no admite."));

        // An Excel name or a sheet name, 'A B' or A1.
        if (_excel && (ch == '\'' || ch == '$' || IsNameStart(ch)))
            return ReadExcelReference();

        if (IsNameStart(ch)) return ReadName();

        // A separator or a closing parenthesis where a value should be.
        bool omitted = ch is ',' or ')' or ';';
        // For "1+)" this names the missing value before ")"; any other unexpected character shows
        // up to 20 characters of the rest.
        throw new FormulaException(omitted
            ? Loc.F("Falta un valor antes de «{0}».", ch)
            : Loc.F("No entiendo «{0}».", Excerpt()));
    }

    /// [Cliente].[Nombre]: a field of the record another field refers to.
    private FormulaNode ReadFieldOrLookup()
    {
        FieldNode field = new(ReadBracket());
        // Only one lookup step is read. After [A].[B], ParseExpression meets ".", which is no
        // operator, so "[A].[B].[C]" ends in ParseAll's leftover-text error.
        if (_pos + 1 < _text.Length && _text[_pos] == '.' && _text[_pos + 1] == '[')
        {
            _pos++;
            return new LookupNode(field, new FieldNode(ReadBracket()));
        }
        return field;
    }

    private string ReadBracket()
    {
        // The name runs to the next "]", so a field name cannot hold "]". "[ Precio ]" yields
        // Precio and leaves the cursor after the bracket.
        int close = _text.IndexOf(']', _pos + 1);
        if (close < 0)
            throw new FormulaException(Loc.T("Falta cerrar un corchete «]» después del nombre del campo."));

        string name = _text[(_pos + 1)..close].Trim();
        if (name.Length == 0)
            throw new FormulaException(Loc.T("Hay un par de corchetes vacío: escribe el nombre del campo adentro."));

        _pos = close + 1;
        return name;
    }

    private FormulaNode ReadName()
    {
        int start = _pos;
        while (_pos < _text.Length && IsNamePart(_text[_pos])) _pos++;
        // Names may hold dots, as in Total.Neto. Trailing dots are dropped and the cursor is moved
        // back onto them, so "x." reads x and leaves the dot unread.
        string name = _text[start.._pos].TrimEnd('.');
        _pos = start + name.Length;

        SkipSpaces();
        // Spaces may come between a function name and its "(" and it is still read as a call.
        if (_pos < _text.Length && _text[_pos] == '(')
            return ReadCall(name);

        // A name that is not a call is a boolean when ParseBoolean recognizes its uppercase form,
        // and a field name otherwise.
        if (FormulaFunctions.ParseBoolean(name.ToUpperInvariant()) is { } boolean)
            return new BoolNode(boolean);

        return new FieldNode(name);
    }

    private FormulaNode ReadCall(string name)
    {
        string? canonical = FormulaFunctions.Canonical(name);
        // Natural formulas accept only functions FormulaFunctions knows. Excel formulas keep
        // unknown ones, uppercased and with the _XLFN. and _XLWS. prefixes removed.
        if (canonical is null && !_excel)
            throw new FormulaException(Loc.F("No conozco la función {0}.", name.ToUpper()));

        _pos++; // (
        List<FormulaNode> args = [];
        SkipSpaces();
        // An empty call such as F() has no arguments at all, rather than one omitted argument.
        if (_pos < _text.Length && _text[_pos] == ')') _pos++;
        else
        {
            while (true)
            {
                // SUM(,A2:A6): an omitted argument holds 0, as in Excel.
                SkipSpaces();
                // The separator is not consumed here; the read below takes it. "SUM(1;)" gives the
                // arguments 1 and 0, because a ")" right after a separator also counts as an
                // omitted argument.
                if (_pos < _text.Length && _text[_pos] is ',' or ')' or ';') args.Add(new NumberNode(0));
                else args.Add(ParseExpression(1));
                SkipSpaces();
                if (_pos >= _text.Length)
                    throw new FormulaException(Loc.F("Falta cerrar el paréntesis de {0}.",
                        DisplayName(name, canonical)));
                // Commas and semicolons separate arguments alike. In natural mode, though,
                // ReadNumber takes a comma between digits as a decimal point, so "MAX(1,2)" has
                // one argument, 1.2, while "MAX(1;2)" has two.
                char close = _text[_pos++];
                if (close == ')') break;
                if (close is not (',' or ';'))
                    throw new FormulaException(Loc.F("Entre los valores de {0} va un punto y coma «;».",
                        DisplayName(name, canonical)));
            }
        }

        string function = canonical ?? name.ToUpperInvariant().Replace("_XLFN.", "").Replace("_XLWS.", "");
        if (canonical is not null)
        {
            // Arity is checked only for known functions; unknown Excel functions pass with any
            // number of arguments.
            string? wrongCount = FormulaFunctions.CheckArity(canonical, args.Count);
            if (wrongCount is not null) throw new FormulaException(wrongCount);
        }
        return new CallNode(function, args);
    }

    private static string DisplayName(string written, string? canonical) =>
        canonical is not null ? FormulaFunctions.LocalName(canonical) : written.ToUpper();

    /// <summary>
    /// Natural numbers are digits with at most one decimal part. The sign is left to ParseUnary and
    /// there is no exponent, so "3,5" and "3.5" both give 3.5.
    /// </summary>
    private double ReadNumber()
    {
        int start = _pos;
        while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;

        // A comma or a point followed by a digit is a decimal separator. Anything else
        // (a comma between function arguments, a point after a word) ends the number.
        if (_pos + 1 < _text.Length && _text[_pos] is ',' or '.' && char.IsDigit(_text[_pos + 1]))
        {
            _pos++;
            while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;
        }

        // After the replacement only digits and at most one point remain, so the invariant parse
        // below cannot fail.
        string text = _text[start.._pos].Replace(',', '.');
        return double.Parse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    }

    /// A number, or whole rows such as 2:3.
    private FormulaNode ExcelNumberOrRows()
    {
        // Whole rows are tried first, so "2:3" becomes a range instead of the number 2 followed by
        // a stray colon.
        FormulaNode? bounded = MatchRows();
        if (bounded is not null) return bounded;

        int start = _pos;
        while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.')) _pos++;
        if (_pos < _text.Length && _text[_pos] is 'E' or 'e')
        {
            _pos++;
            if (_pos < _text.Length && _text[_pos] is '+' or '-') _pos++;
            while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;
        }
        if (!double.TryParse(_text[start.._pos],
                NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            throw new FormulaException(Loc.F("No entiendo el número «{0}».", _text[start.._pos]));
        return new NumberNode(value);
    }

    private FormulaNode? MatchRows(string? sheet = null)
    {
        // Both ends need digits, each after an optional "$", and a letter right after the second
        // row undoes the match. The ends use column -1 for a whole row and take the sheet the
        // caller read. On any failure the cursor returns to start.
        int start = _pos;
        if (TryRowPart(out int firstRow, out bool firstAbsolute)
            && _pos < _text.Length && _text[_pos] == ':')
        {
            _pos++;
            if (TryRowPart(out int secondRow, out bool secondAbsolute)
                && (_pos >= _text.Length || !char.IsLetter(_text[_pos])))
                return new RangeNode(
                    new CellNode(sheet, firstRow, -1, firstAbsolute, false),
                    new CellNode(sheet, secondRow, -1, secondAbsolute, false));
        }
        _pos = start;
        return null;
    }

    private bool TryRowPart(out int row, out bool absolute)
    {
        absolute = false;
        row = 0;
        int save = _pos;
        if (_pos < _text.Length && _text[_pos] == '$') { absolute = true; _pos++; }
        int digits = _pos;
        while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;
        // int.TryParse fails when the digits are too many for an int, and then this is not a row.
        if (_pos != digits && int.TryParse(_text[digits.._pos], out row)) return true;
        _pos = save;
        return false;
    }

    private FormulaNode ReadExcelReference()
    {
        string? sheet = null;
        int start = _pos;
        // A quoted sheet name may hold spaces and doubles an apostrophe to write one, so
        // "'Q''1'!A1" names the sheet Q'1; a "!" must follow the closing quote.
        if (_text[_pos] == '\'')
        {
            StringBuilder name = new();
            _pos++;
            while (true)
            {
                if (_pos >= _text.Length)
                    throw new FormulaException(Loc.T("Falta cerrar una comilla en el nombre de una hoja."));
                if (_text[_pos] == '\'')
                {
                    if (_pos + 1 < _text.Length && _text[_pos + 1] == '\'') { name.Append('\''); _pos += 2; }
                    else { _pos++; break; }
                }
                else name.Append(_text[_pos++]);
            }
            if (_pos >= _text.Length || _text[_pos] != '!')
                throw new FormulaException(Loc.F("No entiendo «{0}».", Excerpt(start)));
            _pos++;
            sheet = name.ToString();
        }
        else
        {
            int look = _pos;
            while (_pos < _text.Length && (IsNamePart(_text[_pos]) || _text[_pos] == '$')) _pos++;
            // An unquoted prefix is a sheet only when "!" follows it; otherwise the cursor goes
            // back and the text is read as rows, a cell or a name.
            if (_pos < _text.Length && _text[_pos] == '!')
            {
                sheet = _text[look.._pos];
                _pos++;
            }
            else _pos = look;
        }

        // A sheet name starting with a bracket refers to another workbook file, which is refused.
        if (sheet is not null && sheet.StartsWith('['))
            throw new FormulaException(Loc.T("Usa datos de otro archivo de Excel."));

        // Rows as the whole argument: SUM(2:3), SUM(Hoja!2:3) or SUM($2:$3).
        if (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '$')
            && MatchRows(sheet) is { } rows)
            return rows;

        // A range may have spaces around its colon. If what follows the colon is not a cell, the
        // cursor goes back to the colon and the single cell is returned, leaving the colon for the
        // caller to reject.
        if (TryCell(sheet, out CellNode? first))
        {
            SkipSpaces();
            if (_pos < _text.Length && _text[_pos] == ':')
            {
                int colon = _pos;
                _pos++;
                SkipSpaces();
                // The second end may name its own sheet; otherwise it shares the first one's.
                string? other = sheet;
                int look = _pos;
                while (_pos < _text.Length && (IsNamePart(_text[_pos]) || _text[_pos] == '$')) _pos++;
                if (_pos < _text.Length && _text[_pos] == '!') { other = _text[look.._pos]; _pos++; }
                else _pos = look;

                if (TryCell(other, out CellNode? second)) return new RangeNode(first!, second!);
                _pos = colon;
            }
            return first!;
        }

        // With no sheet, text that is neither rows nor a cell is a name: a function call, a table
        // reference, TRUE or FALSE.
        if (sheet is null) return ReadExcelName();
        throw new FormulaException(Loc.F("No entiendo la referencia «{0}».", Excerpt(start)));
    }

    /// <summary>
    /// Reads a cell or a whole column: an optional "$", one to three ASCII letters, an optional "$"
    /// and a row. "ABCD1" stops after ABC, finds no row and fails, so it goes on as a name.
    /// </summary>
    private bool TryCell(string? sheet, out CellNode? cell)
    {
        cell = null;
        int start = _pos;
        bool absoluteColumn = false;
        if (_pos < _text.Length && _text[_pos] == '$') { absoluteColumn = true; _pos++; }

        int letters = _pos;
        while (_pos < _text.Length && _pos - letters < 3 && char.IsAsciiLetter(_text[_pos])) _pos++;
        if (_pos == letters) { _pos = start; return false; }
        int column = ColumnIndex(_text[letters.._pos]);

        bool absoluteRow = false;
        int sign = _pos;
        if (_pos < _text.Length && _text[_pos] == '$') { absoluteRow = true; _pos++; }
        int digits = _pos;
        while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;

        if (_pos == digits)
        {
            // No row: a whole column, as in A:A, only next to a colon.
            _pos = sign;
            // A column with no row is taken only beside a colon: before it, as the first A of
            // "A:A", or after it, as the second. A name character or "(" right after it also
            // undoes the match.
            if (!(_pos < _text.Length && _text[_pos] == ':' || start > 0 && _text[start - 1] == ':') ||
                _pos < _text.Length && (IsNamePart(_text[_pos]) || _text[_pos] == '('))
            { _pos = start; return false; }
            // Row 0 marks a whole column.
            cell = new CellNode(sheet, 0, column, false, absoluteColumn);
            return column < 16384; // a whole column, to the end of Excel's grid
        }
        // A cell must end where the reference ends: A6B or A6( are not cells.
        if (_pos < _text.Length && (IsNamePart(_text[_pos]) || _text[_pos] == '(' || _text[_pos] == '['))
        { _pos = start; return false; }

        // Rows start at 1, and a row too large for an int fails TryParse.
        if (!int.TryParse(_text[digits.._pos], out int row) || row < 1 || column >= 16384)
        { _pos = start; return false; }
        cell = new CellNode(sheet, row, column, absoluteRow, absoluteColumn);
        return true;
    }

    private FormulaNode ReadExcelName()
    {
        int start = _pos;
        while (_pos < _text.Length && IsNamePart(_text[_pos])) _pos++;
        if (_pos == start) throw new FormulaException(Loc.F("No entiendo «{0}».", Excerpt()));
        string name = _text[start.._pos];

        SkipSpaces();
        if (_pos < _text.Length && _text[_pos] == '(') return ReadCall(name);
        // A name followed by "[" is a table; ReadStructured uses its name only in an error
        // message.
        if (_pos < _text.Length && _text[_pos] == '[') return ReadStructured(name);

        // TRUE and FALSE; any other name is one defined in the workbook, which is not supported.
        string upper = name.ToUpperInvariant();
        if (upper == "TRUE") return new BoolNode(true);
        if (upper == "FALSE") return new BoolNode(false);
        throw new FormulaException(Loc.F("Usa el nombre «{0}», definido en la planilla.", name));
    }

    /// Tabla1[@Precio] or Tabla1[[#This Row],[Precio]]: a column of the current row.
    private FormulaNode ReadStructured(string? table)
    {
        // Copies one bracketed group with its nesting, so "[[#This Row],[Precio]]" is read whole;
        // the loop ends when depth comes back to 0.
        int depth = 0;
        StringBuilder text = new();
        do
        {
            if (_pos >= _text.Length)
                throw new FormulaException(Loc.T("Falta cerrar un corchete en una referencia de tabla."));
            char ch = _text[_pos++];
            // An apostrophe escapes the next character: that character is copied without counting
            // as a bracket, and the apostrophe itself is dropped.
            if (ch == '\'' && _pos < _text.Length) { text.Append(_text[_pos++]); continue; }
            if (ch == '[') depth++;
            else if (ch == ']') depth--;
            text.Append(ch);
        } while (depth > 0);

        string inner = text.ToString()[1..^1];
        // [@Precio] and [#This Row] are the current row's own column.
        bool thisRow = inner.Contains("#This Row", StringComparison.OrdinalIgnoreCase) || inner.StartsWith('@');
        // The column is the last part not starting with "#". "[[#This Row],[Precio]]" splits into
        // #This Row and Precio, giving Precio, and "[@Precio]" gives Precio too. "Tabla1[Precio]",
        // a whole column, is refused.
        string? column = SplitStructured(inner.TrimStart('@'))
            .LastOrDefault(p => !p.StartsWith('#'));
        if (!thisRow || column is null)
            throw new FormulaException(table is null
                ? Loc.T("Usa una columna entera de la tabla.")
                : Loc.F("Usa una columna entera de la tabla {0}.", table));
        return new HeaderNode(column.Trim());
    }

    /// <summary>
    /// Splits into bracketed parts and bare parts. Spaces, commas and colons between parts are
    /// skipped, and an unclosed bracket ends the split.
    /// </summary>
    private static List<string> SplitStructured(string inner)
    {
        List<string> parts = [];
        for (int i = 0; i < inner.Length;)
        {
            if (inner[i] == '[')
            {
                int close = inner.IndexOf(']', i);
                if (close < 0) break;
                parts.Add(inner[(i + 1)..close]);
                i = close + 1;
            }
            else if (inner[i] is ' ' or ',' or ':') i++;
            else
            {
                int end = inner.IndexOfAny([',', '['], i);
                if (end < 0) end = inner.Length;
                parts.Add(inner[i..end]);
                i = end;
            }
        }
        return parts;
    }

    private FormulaNode ReadError()
    {
        // Matched at the cursor without regard to case, in list order; an error value not in the
        // list is refused.
        string[] names = ["#N/A", "#DIV/0!", "#REF!", "#VALUE!", "#NAME?", "#NUM!", "#NULL!", "#GETTING_DATA"];
        foreach (string name in names)
            if (string.Compare(_text, _pos, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _pos += name.Length;
                return new ErrorNode(name);
            }
        throw new FormulaException(Loc.F("No entiendo «{0}».", Excerpt()));
    }

    /// A text string: "..." with "" doubling a quote, as in Excel.
    private string ReadString()
    {
        StringBuilder text = new();
        _pos++;
        while (true)
        {
            if (_pos >= _text.Length)
                throw new FormulaException(Loc.T("Falta cerrar las comillas de un texto."));
            char ch = _text[_pos++];
            if (ch is '"' or '“' or '”')
            {
                if (_pos < _text.Length && _text[_pos] == '"') { text.Append('"'); _pos++; continue; }
                return text.ToString();
            }
            text.Append(ch);
        }
    }

    private string? PeekOperator()
    {
        if (_pos >= _text.Length) return null;
        char ch = _text[_pos];
        char next = _pos + 1 < _text.Length ? _text[_pos + 1] : '\0';
        // Only looks; ParseExpression consumes. Typographic symbols map to their ASCII operators,
        // and "<" and ">" look one character ahead for the two-character comparisons. "%" is
        // missing because it is postfix, and any other character, such as ")", "," or ";", ends
        // the expression.
        return ch switch
        {
            '+' or '-' or '*' or '/' or '^' or '&' or '=' => ch.ToString(),
            '×' => "*",
            '÷' => "/",
            '≠' => "<>",
            '≤' => "<=",
            '≥' => ">=",
            '<' when next == '>' => "<>",
            '<' when next == '=' => "<=",
            '>' when next == '=' => ">=",
            '<' or '>' => ch.ToString(),
            _ => null
        };
    }

    /// <summary>
    /// A typographic symbol is one character even when its operator has two: "≠" stands for
    /// "&lt;&gt;" but advances the cursor by 1.
    /// </summary>
    private int OperatorLength(string op) => _text[_pos] is '×' or '÷' or '≠' or '≤' or '≥'
        ? 1 : op.Length;

    private void Expect(char ch, string message)
    {
        SkipSpaces();
        if (_pos >= _text.Length || _text[_pos] != ch) throw new FormulaException(message);
        _pos++;
    }

    private void SkipSpaces()
    {
        while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
    }

    private string Excerpt(int? from = null)
    {
        string rest = _text[(from ?? _pos)..];
        // At most 20 characters are shown: a longer rest becomes its first 19 followed by an
        // ellipsis.
        return rest.Length > 20 ? rest[..19] + "…" : rest;
    }

    /// <summary>
    /// char.IsLetter accepts any Unicode letter, so names such as Año are valid.
    /// </summary>
    private static bool IsNameStart(char ch) => char.IsLetter(ch) || ch == '_';
    private static bool IsNamePart(char ch) => char.IsLetterOrDigit(ch) || ch is '.' or '_';

    private static int ColumnIndex(string letters)
    {
        int column = 0;
        // Letters count from 1 in base 26 and the result is made zero-based: A is 0, Z is 25, AA
        // is 26 and XFD is 16383.
        foreach (char ch in letters.ToUpperInvariant()) column = column * 26 + (ch - 'A' + 1);
        return column - 1;
    }
}
