using System;
using System.Collections.Generic;
using System.Linq;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Import;

// Traducen las fórmulas de Excel a las de Ixvivik.
public static class ExcelFormulas
  {
    // Funciones que aceptan un rango de la misma fila: el rango se expande
    // a los campos que cubre.
    static readonly HashSet<string> RangeFunctions =
      new(StringComparer.Ordinal) { "SUM", "AVERAGE", "MIN", "MAX", "CONCATENATE", "AND", "OR" };

    static readonly HashSet<string> NumberFunctions =
      new(StringComparer.Ordinal)
      {
        "SUM", "AVERAGE", "MIN", "MAX",
        "ROUND", "ROUNDUP", "ROUNDDOWN", "INT", "TRUNC", "ABS", "MOD", "POWER", "SQRT",
      };

    public static FormulaNode Shift(FormulaNode node, int rows, int columns)
    {
      // Relative references move by the offset and absolute ones stay put. A whole-column
      // reference keeps its row and a whole-row reference keeps its column. For example, C5
      // shifted by 2 rows and 1 column becomes D7, while $C$5 is unchanged.
      return MapCells(node, cell =>
        cell with
        {
          Row = cell.RowAbsolute || cell.WholeColumn ? cell.Row : cell.Row + rows,
          Column = cell.ColumnAbsolute || cell.WholeRow ? cell.Column : cell.Column + columns,
        });
    }

    // Al sacar o mover columnas: cada fórmula pasa a su columna nueva y sus
    // celdas de la misma hoja apuntan a la columna nueva; una columna que
    // ya no está queda marcada como CellNode.Outside.
    public static IReadOnlyDictionary<int, FormulaNode> Remap(
      IReadOnlyDictionary<int, FormulaNode> formulas,
      Func<int, int?> map)
    {
      // A null input gives null, and so does a result left empty after every column was dropped,
      // as at the return below.
      if (formulas == null)
      {
        return null;
      }

      var remapped = new Dictionary<int, FormulaNode>();
      foreach ((int column, FormulaNode node) in formulas)
      {
        // Formulas of columns that the map drops are discarded.
        if (map(column) is not { } to)
        {
          continue;
        }

        // References to the same sheet follow the column map. A column that no longer maps becomes
        // CellNode.Outside, which Translator rejects in Cell and Expand. References to other sheets and
        // whole-row references are left as they are. If two source columns map to the same target,
        // the one enumerated later overwrites the earlier one.
        remapped[to] = MapCells(node, cell =>
          cell.Sheet == null && !cell.WholeRow ? cell with { Column = map(cell.Column) ?? CellNode.Outside } : cell);
      }

      return remapped.Count == 0 ? null : remapped;
    }

    // Aplica el mapeador a cada celda del árbol; los demás nodos se copian
    // con sus hijos mapeados.
    static FormulaNode MapCells(FormulaNode node, Func<CellNode, CellNode> map)
      => node switch
      {
        CellNode cell => map(cell),
        RangeNode range => new RangeNode(map(range.From), map(range.To)),
        UnaryNode unary => unary with { Operand = MapCells(unary.Operand, map) },
        BinaryNode binary => binary with
        {
          Left = MapCells(binary.Left, map),
          Right = MapCells(binary.Right, map),
        },
        CallNode call => call with
        {
          Args = [.. call.Args.Select(a => MapCells(a, map))],
        },
        _ => node,
      };

    public static ExcelColumnFormula Find(IReadOnlyList<SheetRow> rows, int column)
    {
      var found = new List<(SheetRow Row, FormulaNode Node)>();
      var typed = 0;
      foreach (SheetRow row in rows)
      {
        if (row.FormulaAt(column) is { } formula)
        {
          found.Add((row, formula));
        }
        else if (column < row.Cells.Length && !CellConverter.IsEmpty(row.Cells[column]))
        {
          typed++;
        }
      }

      // Formula rows are not enough on their own: if more rows hold a typed, non-empty value in
      // this column, it is not treated as a formula column. For example, 3 formula rows and 4
      // typed values give null. An equal count still counts as a formula column.
      if (found.Count == 0 || found.Count < typed)
      {
        return null;
      }

      // Entre las que tienen fórmula domina la forma de más filas; en un
      // empate gana la que aparece antes.
      var dominant = found
        .GroupBy(f => FormulaPrinter.Shape(f.Node, f.Row.Number))
        .OrderByDescending(g => g.Count())
        .First();

      (SheetRow firstRow, FormulaNode node) = dominant.First();
      // The last three arguments are the rows in the dominant shape, the rows with other formulas,
      // and the rows with typed values.
      return new ExcelColumnFormula(node, firstRow.Number, dominant.Count(), found.Count - dominant.Count(), typed);
    }

    // Las claves de los campos que `node` usa como números: operandos de
    // una operación aritmética o de un signo, y argumentos de una función
    // numérica.
    public static IReadOnlyCollection<string> NumericFieldKeys(FormulaNode node)
    {
      var keys = new HashSet<string>(StringComparer.Ordinal);

      void Take(FormulaNode child)
      {
        if (child is FieldNode f)
        {
          // Field keys carry a leading '#', so it is stripped to return the bare key.
          keys.Add(f.Key.TrimStart('#'));
        }
      }

      Formula.Walk(node, n =>
      {
        switch (n)
        {
          // Comparison and text operators are left out because their operands are not necessarily
          // numbers.
          case BinaryNode { Op: "+" or "-" or "*" or "/" or "^" } binary:
            Take(binary.Left);
            Take(binary.Right);
            break;

          case UnaryNode unary:
            Take(unary.Operand);
            break;

          // Only direct field arguments are collected. Nested expressions are reached by the walk
          // itself.
          case CallNode call when NumberFunctions.Contains(call.Name):
            foreach (FormulaNode argument in call.Args)
            {
              Take(argument);
            }

            break;
        }
      });
      return keys;
    }

    // Traduce la fórmula; lo intraducible lanza FormulaException con el
    // motivo. En una columna porcentaje el resultado se multiplica por 100.
    public static FormulaNode Translate(ExcelColumnFormula formula, FormulaTranslation context)
    {
      FormulaNode translated = new Translator(formula.Row, context).Visit(formula.Node);
      // In a percent column the value stored is what the cell shows. For example, a fraction of
      // 0.3 is returned as 30.
      return context.Percent
        ? new BinaryNode("*", translated, new NumberNode(100))
        : translated;
    }

    sealed class Translator(int row, FormulaTranslation context)
    {
      public FormulaNode Visit(FormulaNode node) => node switch
      {
        NumberNode or TextNode or BoolNode => node,
        ErrorNode error => throw new FormulaException(Loc.F("tiene escrito el error {0}", error.Code)),
        UnreadableNode u => throw new FormulaException(u.Reason),
        HeaderNode h => context.ColumnByHeader?.Invoke(h.Header) is { } column
          ? Field(column)
          : throw new FormulaException(Loc.F("usa la columna «{0}» de una tabla de Excel que no se encontró", h.Header)),
        CellNode cell => Cell(cell),
        RangeNode r => throw new FormulaException(Loc.F("usa un rango de celdas ({0})", FormulaPrinter.Excel(r))),
        UnaryNode u => u with { Operand = Visit(u.Operand) },
        BinaryNode b => b with { Left = Visit(b.Left), Right = Visit(b.Right) },
        CallNode c => Call(c),
        _ => throw new FormulaException(Loc.T("tiene algo que Forja no entiende")),
      };

      FormulaNode Cell(CellNode cell)
      {
        if (cell.Sheet != null)
        {
          throw new FormulaException(Loc.F("usa datos de la hoja «{0}»", cell.Sheet));
        }

        if (cell.WholeColumn)
        {
          throw new FormulaException(Loc.T("usa una columna entera"));
        }

        if (cell.WholeRow)
        {
          throw new FormulaException(Loc.T("usa una fila entera"));
        }

        if (cell.Column == CellNode.Outside)
        {
          throw new FormulaException(Loc.T("usa una columna que quedó en otra tabla"));
        }

        // Only the formula's own row can become a field. The message says whether the reference
        // was a fixed cell or a relative one to another row.
        if (cell.Row != row)
        {
          throw new FormulaException(cell.RowAbsolute
            ? Loc.F("usa una celda fija ({0}), como una cotización o un porcentaje escrito aparte", FormulaPrinter.Excel(cell))
            : Loc.T("usa otra fila (por ejemplo, un saldo que se arrastra de la fila de arriba)"));
        }

        return Field(cell.Column);
      }

      FormulaNode Field(int column)
      {
        // A formula that reads its own column cannot be calculated, so it is refused here before
        // any other check.
        if (column == context.Column)
        {
          throw new FormulaException(Loc.T("se usa a sí misma"));
        }

        FormulaColumn source = context.ColumnAt(column)
          ?? throw new FormulaException(Loc.T("usa una columna que no es parte de la tabla"));

        if (!source.Included)
        {
          throw new FormulaException(Loc.F("usa «{0}», que no se va a importar", source.Name));
        }

        FormulaNode field = new FieldNode("#" + source.Key);

        // Una columna porcentaje vale lo que dice la celda sobre 100;
        // el motor trabaja con la fracción.
        return source.Percent
          ? new BinaryNode("/", field, new NumberNode(100))
          : field;
      }

      FormulaNode Call(CallNode call)
      {
        if (call.Name is "VLOOKUP" or "BUSCARV")
        {
          return Lookup(call);
        }

        string name = FormulaFunctions.Canonical(call.Name)
          ?? throw new FormulaException(Loc.F("usa la función {0}, que Forja todavía no calcula", call.Name));

        if (name == "IF" && YesNo(call) is { } rewritten)
        {
          return rewritten;
        }

        var args = new List<FormulaNode>();
        foreach (FormulaNode argument in call.Args)
        {
          // Un rango dentro de una función que lo acepta se expande a los
          // campos de la fila; en cualquier otro lugar se rechaza.
          if (argument is RangeNode range && RangeFunctions.Contains(name))
          {
            // The expanded fields are already translated by Field, so they are not visited again.
            args.AddRange(Expand(range));
            continue;
          }

          args.Add(Visit(argument));
        }

        return new CallNode(name, args);
      }

      // SI(c; sí; no) es c y SI(c; no; sí) es NO(c): si las dos ramas son
      // valores de sí/no distintos, el SI se quita. Sin tercer argumento la
      // rama falsa cuenta como no.
      FormulaNode YesNo(CallNode call)
      {
        if (call.Args.Count < 2)
        {
          return null;
        }

        bool? whenTrue = Flag(call.Args[1]);
        // A missing third argument counts as false, so IF(c, TRUE) becomes c.
        bool? whenFalse = call.Args.Count > 2 ? Flag(call.Args[2]) : false;
        // The IF is removed only when both branches read as yes/no and differ. Otherwise it falls
        // through to the normal call, where every argument is visited.
        if (whenTrue is null || whenFalse is null || whenFalse == whenTrue)
        {
          return null;
        }

        FormulaNode condition = Visit(call.Args[0]);
        return whenTrue == true
          ? condition
          : new CallNode("NOT", [condition]);
      }

      // Un texto, un booleano o un 0/1 leído como sí/no; null si no lo es.
      static bool? Flag(FormulaNode node)
      {
        string text = node switch
        {
          TextNode t => t.Value,
          BoolNode b => b.Value ? "1" : "0",
          NumberNode n when n.Value == 0 || n.Value == 1 => n.Value == 1 ? "1" : "0",
          _ => null,
        };
        if (text == null)
        {
          return null;
        }

        ParseResult parsed = new BooleanType().Parse(text);
        // BooleanType yields 1 for yes, so any parsed value other than 1 counts as no. Text that
        // does not parse leaves the IF in place.
        return parsed.Ok ? (long)parsed.Value == 1 : null;
      }

      IEnumerable<FormulaNode> Expand(RangeNode range)
      {
        CellNode from = range.From, to = range.To;
        if (from.Sheet != null)
        {
          throw new FormulaException(Loc.F("usa datos de la hoja «{0}»", from.Sheet));
        }

        if (from.WholeColumn || to.WholeColumn || from.WholeRow || to.WholeRow || from.Row != to.Row)
        {
          throw new FormulaException(Loc.F("usa un rango de varias filas ({0})", FormulaPrinter.Excel(range)));
        }

        if (from.Row != row)
        {
          throw new FormulaException(Loc.T("usa otra fila (por ejemplo, un saldo que se arrastra de la fila de arriba)"));
        }

        if (from.Column == CellNode.Outside || to.Column == CellNode.Outside)
        {
          throw new FormulaException(Loc.T("usa una columna que quedó en otra tabla"));
        }

        var nodes = new List<FormulaNode>();
        // Min and max let a reversed range such as D5:B5 cover the same columns. Columns with no
        // table entry are skipped without error, while those that are not included are refused by
        // Field.
        for (int column = Math.Min(from.Column, to.Column); column <= Math.Max(from.Column, to.Column); column++)
        {
          if (context.ColumnAt(column) != null)
          {
            nodes.Add(Field(column));
          }
        }

        // A range whose columns all lie outside the table is refused rather than left with no
        // arguments.
        return nodes.Count == 0 ? throw new FormulaException(Loc.T("usa celdas vacías")) : nodes;
      }

      FormulaNode Lookup(CallNode call)
      {
        // The index counts from the first column of the table. For example, a table starting at
        // column 3 with index 2 yields the column span 3 to 4.
        if (call.Args.Count < 3 || call.Args[1] is not RangeNode table || call.Args[2] is not NumberNode number || number.Value < 1)
        {
          throw new FormulaException(Loc.T("usa BUSCARV de una forma que Forja no reconoce"));
        }

        // Solo la coincidencia exacta: FALSO o 0 como cuarto argumento.
        bool exact = call.Args.Count > 3 && call.Args[3] is
          BoolNode { Value: false } or NumberNode { Value: 0 };
        if (!exact)
        {
          throw new FormulaException(Loc.T("usa BUSCARV con coincidencia aproximada"));
        }

        if (call.Args[0] is not CellNode key || key.Sheet != null || key.Row != row || key.Column < 0)
        {
          throw new FormulaException(Loc.T("usa BUSCARV con un valor que no está en la misma fila"));
        }

        // Only lookups into another sheet can be translated. A table on the same sheet is refused.
        string sheet = table.From.Sheet
          ?? throw new FormulaException(Loc.T("busca datos en la misma hoja (BUSCARV)"));

        FormulaColumn keyColumn = context.ColumnAt(key.Column);
        FormulaNode node = context.Lookup?.Invoke(key.Column, sheet, table.From.Column, table.From.Column + (int)number.Value - 1);
        // When the key column belongs to the table, the message names it so the user knows where
        // to set up the link.
        return node ?? throw new FormulaException(keyColumn == null
          ? Loc.F("busca datos en la hoja «{0}» (BUSCARV)", sheet)
          : Loc.F("busca datos en la hoja «{0}» (BUSCARV): elige «Vínculo con…» en «{1}» para calcularla", sheet, keyColumn.Name));

      }
    }
  }
