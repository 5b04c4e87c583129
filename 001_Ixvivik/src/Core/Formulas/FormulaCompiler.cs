using System.Globalization;
using Ixvivik.Core.Localization;
using System.Text.Json;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Formulas;

/// <summary>
/// Traduce la fórmula de un campo a SQL, directamente sobre las columnas de
/// su colección.
///
/// Ninguna tabla de datos de usuario se crea ni se toca: un campo calculado
/// es meramente leído, nunca almacenado.
///
/// Convenciones que respeta el SQL generado:
///  - los importes se guardan multiplicados por 100 (enteros): al leerlos se
///    dividen por 100.0;
///  - las fechas se calculan en días julianos y las horas en fracción de día;
///  - un texto escrito frente a un Sí/No acepta los mismos sinónimos que el
///    propio tipo Sí/No (1/0, Sí/No, True/False…);
///  - todo lo calculable es nullable: nunca se rellena con ceros o vacíos.
/// </summary>
public static class FormulaCompiler
{
    /// <summary>Alias SQL de la tabla sobre la que corre la fórmula.</summary>
    public const string RowAlias = "r";

    /// <summary>Columna SQL de un campo de una colección, como se usa dentro de una fórmula.</summary>
    public static string FieldSql(Field field, Collection collection, SchemaModel schema,
        string alias = RowAlias) =>
        new Scope(schema).ComputedSql(field, collection, alias);

    /// <summary>
    /// Compila una fórmula ya parseada.
    /// <paramref name="target"/> es el tipo del campo que la contiene: el
    /// cálculo se convierte a ese tipo. Si no se indica, se deduce de lo que
    /// calcula (<see cref="Infer"/>).
    /// </summary>
    public static CompiledFormula Compile(FormulaNode node, Collection collection,
        SchemaModel schema, DataType? target = null, string? selfId = null,
        string alias = RowAlias)
    {
        var scope = new Scope(schema);
        // Marking the field that owns the formula as visited makes a formula that reads its own
        // field, directly or through other computed fields, fail as a cycle.
        if (selfId is not null)
            scope.Visiting.Add(selfId);
        var ctx = new Context(scope, collection, alias);
        var value = ctx.Eval(node);
        var type = target ?? Infer(value);
        return new CompiledFormula(ctx.Finish(Convert(value, type)), type.Key, ctx.Symbol,
            value.Kind, ctx.FieldIds);
    }

    /// <summary>Busca un campo de la colección por su Guid o por su nombre.</summary>
    public static Field? FindField(Collection collection, FieldNode node)
    {
        // An id reference carries a one-character prefix before the Guid, so the prefix is dropped
        // before comparing with the field ids.
        if (node.IsId)
            return collection.Fields.FirstOrDefault(f => f.Id == node.Key[1..]);

        var name = node.Key.Trim();
        // An exact name match, ignoring case in the current culture, wins first. The loose
        // comparison is only a fallback, so two fields that differ only in accents or spacing
        // still resolve to the exact one.
        return collection.Fields.FirstOrDefault(f =>
                   string.Equals(f.Name, name, StringComparison.CurrentCultureIgnoreCase))
               ?? collection.Fields.FirstOrDefault(f => Loose(f.Name) == Loose(name));
    }

    /// <summary>Compara nombres sin tildes, mayúsculas ni dobles espacios.</summary>
    private static string Loose(string text)
    {
        // Collapses runs of spaces, then splits accented letters into base letter plus mark so the
        // marks can be dropped. For example, "  Año   Compra" and "ano compra" both become "ano
        // compra".
        var folded = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(folded.Length);
        foreach (var c in folded)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// Qué tipo tiene un cálculo por lo que calcula: un importe, un entero,
    /// un decimal, una fecha, una hora, un Sí/No o, si no, un texto.
    /// </summary>
    internal static DataType Infer(Value value) => value.Kind switch
    {
        ValueKind.Number when value.Money => new CurrencyType("$"),
        ValueKind.Number when value.Whole => new IntegerType(),
        ValueKind.Number => new DecimalType(),
        ValueKind.Date => new DateType(),
        ValueKind.Time => new TimeType(),
        ValueKind.Boolean => new BooleanType(),
        _ => new ShortTextType(255)
    };

    /// <summary>
    /// La forma SQL del cálculo en su tipo. Los importes se guardan en
    /// céntimos (×100) y CAST(round(x) AS INTEGER) redondea al céntimo.
    /// Los textos aceptan cualquier valor, escrito como texto; un Sí/No se
    /// condensa en 1/0; y un campo calculado no puede ser un vínculo.
    /// </summary>
    private static string Convert(Value v, DataType type)
    {
        var numeric = v.Kind is ValueKind.Number or ValueKind.Boolean;
        switch (type)
        {
            case CurrencyType:
                // The value is scaled to cents before rounding. For example, 12.345 becomes
                // round(1234.5) = 1235, stored as 12.35.
                if (numeric) return "CAST(round((" + v.Sql + ") * 100) AS INTEGER)";
                break;
            case IntegerType:
                if (numeric) return "CAST(round(" + v.Sql + ") AS INTEGER)";
                break;
            case DecimalType:
                // Multiplying by 1.0 forces a real result even when every operand is an integer.
                if (numeric) return "((" + v.Sql + ") * 1.0)";
                break;
            case DateType:
                if (v.Kind == ValueKind.Date) return "date(" + v.Sql + ")";
                break;
            case TimeType:
                if (v.Kind == ValueKind.Time) return SqlFunctions.TimeText + "(" + v.Sql + ")";
                break;
            case BooleanType:
                // The CASE keeps NULL as NULL; any other truthy value becomes 1 and a falsy one
                // becomes 0.
                if (numeric) return $"(CASE WHEN ({v.Sql}) IS NULL THEN NULL " +
                                    $"WHEN ({v.Sql}) THEN 1 ELSE 0 END)";
                break;
            // Un texto acepta cualquier valor: lo que venga se escribe como texto.
            case ShortTextType or EmailType or ChoiceType:
                // A text value passes through unchanged. Anything else is written as text but
                // keeps NULL rather than becoming ''.
                return v.Kind == ValueKind.Text ? v.Sql : TextOf(v, keepNull: true);
            case LinkType:
                throw new FormulaException(Loc.T("Un campo calculado no puede ser un vínculo."));
        }

        throw new FormulaException(
            Loc.F("La fórmula da {0}: no puede ser de tipo «{1}».", KindName(v.Kind), type.DisplayName));
    }

    internal static string KindName(ValueKind kind) => kind switch
    {
        ValueKind.Number => Loc.T("un número"),
        ValueKind.Text => Loc.T("un texto"),
        ValueKind.Date => Loc.T("una fecha"),
        ValueKind.Time => Loc.T("una hora"),
        _ => Loc.T("un Sí/No")
    };

    /// <summary>
    /// Convierte cualquier valor en texto con el que mostrarlo o guardarlo:
    /// números, fechas y horas con sus funciones de texto y, si es un Sí/No,
    /// «Sí»/«No». Por defecto un valor vacío se escribe como texto vacío;
    /// con <i>keepNull</i> queda NULL.
    /// </summary>
    private static string TextOf(Value v, bool keepNull = false)
    {
        var text = v.Kind switch
        {
            ValueKind.Text => v.Sql,
            ValueKind.Number => $"{SqlFunctions.NumberText}({v.Sql}, {(v.Money ? 1 : 0)})",
            ValueKind.Date => $"{SqlFunctions.DateText}({v.Sql})",
            ValueKind.Time => $"{SqlFunctions.TimeText}({v.Sql})",
            _ => $"(CASE WHEN ({v.Sql}) IS NULL THEN NULL " +
                 $"WHEN ({v.Sql}) THEN {SqlText(Loc.T("Sí"))} ELSE {SqlText(Loc.T("No"))} END)"
        };
        // In SQLite, NULL || x is NULL, so without the COALESCE one empty value would blank out a
        // whole concatenation.
        return !keepNull && v.Nullable ? $"COALESCE({text}, '')" : text;
    }

    private static string SqlText(string text) => "'" + text.Replace("'", "''") + "'";

    /// <summary>
    /// Un valor ya traducido a SQL, con lo que se sabe de él: su tipo, si
    /// puede ser NULL, si es un importe y si es entero.
    /// <see cref="Label"/> recuerda de qué campo salió, para explicar un fallo.
    /// </summary>
    internal sealed record Value(string Sql, ValueKind Kind, bool Nullable, bool Money = false,
        bool Whole = false)
    {
        public string? Label { get; init; }
        public bool EmptyText { get; init; }
        public string? TextLiteral { get; init; }
        public double? Literal { get; init; }
        public bool IsNumeric => Kind is ValueKind.Number or ValueKind.Boolean;
        /// <summary>
        /// In arithmetic an empty source counts as 0. Whether the whole result becomes NULL is
        /// decided separately by Finish.
        /// </summary>
        public string N => Nullable ? $"COALESCE({Sql}, 0)" : Sql;
        public string Describe => Label is null ? KindName(Kind)
            : Loc.F("«{0}» es {1}", Label, KindName(Kind));
    }

    // ------------------------------------------------------------ contexto

    private sealed class Scope(SchemaModel? schema)
    {
        public SchemaModel? Schema { get; } = schema;
        public HashSet<string> Visiting { get; } = new();
        private int _aliases;

        /// <summary>
        /// The counter lives in the Scope shared by all nested contexts, so every subselect alias
        /// (l1, l2, …) is unique across the whole generated SQL.
        /// </summary>
        public string NextAlias() => $"l{++_aliases}";

        public string ComputedSql(Field field, Collection collection, string alias)
        {
            // Visiting holds the chain of computed fields being expanded right now. Finding the
            // field already there means a cycle.
            if (!Visiting.Add(field.Id))
                throw new FormulaException(
                    Loc.F("«{0}» se usa a sí mismo (directamente o a través de otro campo calculado).", field.Name));
            try
            {
                var node = FormulaParser.Parse(field.Formula!);
                // Each computed field gets its own Context, so its empty-source checks wrap only
                // its own expression.
                var ctx = new Context(this, collection, alias);
                return ctx.Finish(Convert(ctx.Eval(node), field.Type));
            }
            finally
            {
                // The id is removed again on the way out, so the same computed field can be used
                // several times in one formula without being taken for a cycle.
                Visiting.Remove(field.Id);
            }
        }
    }

    private sealed class Context(Scope scope, Collection collection, string alias)
    {
        private readonly List<string> _emptyChecks = [];

        public HashSet<string> FieldIds { get; } = [];
        public string? Symbol { get; private set; }

        /// <summary>
        /// El resultado es NULL si cualquiera de los campos de origen está vacío.
        /// </summary>
        public string Finish(string sql) => _emptyChecks.Count == 0
            ? sql
            : $"(CASE WHEN {string.Join(" AND ", _emptyChecks.Distinct())} THEN NULL ELSE {sql} END)";

        public Value Eval(FormulaNode node) => node switch
        {
            NumberNode n => Number(n.Value),
            TextNode t => new Value(Quote(t.Value), ValueKind.Text, false)
                { EmptyText = t.Value.Length == 0, TextLiteral = t.Value },
            BoolNode b => new Value(b.Value ? "1" : "0", ValueKind.Boolean, false),
            FieldNode f => FieldValue(f),
            LookupNode l => Lookup(l),
            UnaryNode u => Unary(u),
            BinaryNode b => Binary(b),
            CallNode c => Call(c),
            CellNode or RangeNode or HeaderNode => throw new FormulaException(
                Loc.T("Usa celdas de Excel: hay que nombrar campos, por ejemplo [Precio].")),
            ErrorNode e => throw new FormulaException(
                Loc.F("Tiene un error de Excel escrito ({0}).", e.Code)),
            _ => throw new FormulaException(Loc.T("No entiendo la fórmula."))
        };

        private static Value Number(double value)
        {
            // Only values below 1e15 are written as a long. Within that range the cast is exact:
            // 3.0 becomes "3" and 2.5 stays fractional.
            var whole = Math.Abs(value) < 1e15 && value == Math.Floor(value);
            var sql = whole
                ? ((long)value).ToString(CultureInfo.InvariantCulture)
                : value.ToString("R", CultureInfo.InvariantCulture);
            // "R" can print a fractional value without a decimal point, for example in exponent
            // form. The ".0" is added only when neither '.' nor 'E' is present, so SQLite reads
            // the literal as a real.
            if (!whole && !sql.Contains('.') && !sql.Contains('E'))
                sql += ".0";
            return new Value(sql, ValueKind.Number, false, Whole: whole) { Literal = value };
        }

        private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";

        private Value FieldValue(FieldNode node)
        {
            var field = FormulaCompiler.FindField(collection, node) ?? throw Missing(node, collection);
            FieldIds.Add(field.Id);
            var value = Stored(field, collection, alias);
            _emptyChecks.Add(value.Sql + " IS NULL");
            return value;
        }

        /// <summary>
        /// A source that is only tested for being empty does not make the result empty: its own
        /// check is dropped once, so a second read of the same field keeps it.
        /// </summary>
        private Value Tested(Value v)
        {
            _emptyChecks.Remove(v.Sql + " IS NULL");
            return v;
        }

        private FormulaException Missing(FieldNode node, Collection collection)
        {
            if (node.IsId)
                return new FormulaException(Loc.T("Usa un campo que ya no existe."));
            if (FormulaFunctions.Canonical(node.Key) is { } function)
                return new FormulaException(
                    Loc.F("Para usar {0} escribe {0}() con paréntesis.", FormulaFunctions.LocalName(function)));
            return new FormulaException(
                Loc.F("No hay ningún campo «{0}» en «{1}».", node.Key, collection.Name)
                + " " + Loc.T("Si el nombre tiene espacios, escríbelo entre corchetes: [Precio compra]."));
        }

        /// <summary>
        /// Lee un campo: un campo calculado recompila su propia fórmula, y un
        /// vínculo trae el título del registro vinculado; los vínculos a
        /// muchos no caben en un escalar.
        /// </summary>
        private Value Stored(Field field, Collection owner, string alias)
        {
            string column;
            if (field.IsComputed)
                column = "(" + scope.ComputedSql(field, owner, alias) + ")";
            else if (field.Link is { } link)
            {
                // A link that can hold several records, a reverse link, or a link with no column
                // cannot be read as a single value.
                if (link.Many || link.Reverse || field.ColumnName is null)
                    throw new FormulaException(
                        Loc.F("«{0}» puede tener varios registros: todavía no se puede usar en una fórmula.", field.Name));
                // Leer el título del registro vinculado desde una subselección
                // con su propio alias.
                var target = Target(link, field);
                var tableAlias = scope.NextAlias();
                var title = target.TitleField;
                // With no title field, the linked record's id is shown instead.
                var titleSql = title is null
                    ? tableAlias + ".id"
                    : TextOf(StoredInTarget(title, target, tableAlias), keepNull: true);
                // A soft-deleted linked record, or an empty link column, makes the subselect
                // return NULL.
                return new Value($"(SELECT {titleSql} FROM {Naming.Quote(target.TableName)} AS {tableAlias} " +
                                 $"WHERE {tableAlias}.id = {alias}.{Naming.Quote(field.ColumnName)} AND {tableAlias}._deleted = 0)",
                    ValueKind.Text, true) { Label = field.Name };
            }
            else
                column = alias + "." + Naming.Quote(field.ColumnName!);

            Value value;
            switch (field.Type)
            {
                case CurrencyType money:
                    value = Money(column, money);
                    break;
                case IntegerType:
                    value = new Value(column, ValueKind.Number, true, Whole: true);
                    break;
                case DecimalType:
                    value = new Value(column, ValueKind.Number, true);
                    break;
                case DateType:
                    value = new Value("julianday(" + column + ")", ValueKind.Date, true);
                    break;
                case TimeType:
                    // Reads the stored text as "HH:MM". For example, "09:30" gives (9·60 + 30) /
                    // 1440 ≈ 0.3958 of a day.
                    value = new Value($"((CAST(substr({column}, 1, 2) AS INTEGER) * 60 + " +
                                      $"CAST(substr({column}, 4, 2) AS INTEGER)) / 1440.0)",
                        ValueKind.Time, true);
                    break;
                case BooleanType:
                    value = new Value(column, ValueKind.Boolean, true);
                    break;
                default:
                    value = new Value(column, ValueKind.Text, true);
                    break;
            }
            return value with { Label = field.Name };
        }

        private Value Money(string column, CurrencyType type)
        {
            // The first currency field met decides the symbol; later ones do not change it.
            Symbol ??= type.Symbol;
            // Stored cents become units: 1250 reads as 12.5.
            return new Value("(" + column + " / 100.0)", ValueKind.Number, true, Money: true);
        }

        /// <summary>
        /// Como <see cref="Stored"/>, pero el campo pertenece a otra colección:
        /// si es él quien aporta la moneda, la aporta también para el
        /// resultado final.
        /// </summary>
        private Value StoredInTarget(Field field, Collection target, string alias)
        {
            var context = new Context(scope, target, alias);
            var value = context.Stored(field, target, alias);
            // A currency symbol found inside the linked collection is passed up, unless one is
            // already set.
            Symbol ??= context.Symbol;
            return value;
        }

        private Collection Target(LinkType link, Field field)
        {
            if (scope.Schema is null || !scope.Schema.Collections.TryGetValue(link.TargetCollectionId, out var target))
                throw new FormulaException(
                    Loc.F("No se encuentra la colección vinculada en «{0}».", field.Name));
            return target;
        }

        private Value Lookup(LookupNode node)
        {
            var link = FormulaCompiler.FindField(collection, node.Link)
                       ?? throw Missing(node.Link, collection);
            if (link.Link is not { } relation)
                throw new FormulaException(
                    Loc.F("«{0}» no es un vínculo: [{0}].[…] solo sirve para traer datos de otra colección.", link.Name));
            if (relation.Many || relation.Reverse || link.ColumnName is null)
                throw new FormulaException(
                    Loc.F("«{0}» puede tener varios registros: todavía no se puede usar en una fórmula.", link.Name));

            var target = Target(relation, link);
            var field = FormulaCompiler.FindField(target, node.Field)
                        ?? throw Missing(node.Field, target);
            FieldIds.Add(link.Id);

            var tableAlias = scope.NextAlias();
            // The linked field is compiled against the subselect's alias, not the row alias, so
            // its column resolves inside the subselect.
            var value = StoredInTarget(field, target, tableAlias);
            var sql = $"(SELECT {value.Sql} FROM {Naming.Quote(target.TableName)} AS {tableAlias} " +
                      $"WHERE {tableAlias}.id = {alias}.{Naming.Quote(link.ColumnName)} AND {tableAlias}._deleted = 0)";
            // The whole subselect is recorded as a source, so an empty link or empty linked value
            // counts as an empty source.
            _emptyChecks.Add(sql + " IS NULL");
            return value with { Sql = sql, Nullable = true, Label = link.Name + "." + field.Name };
        }

        private Value Unary(UnaryNode node)
        {
            var inner = Eval(node.Operand);
            if (node.Op == '+')
                return inner;
            if (!inner.IsNumeric)
                throw new FormulaException(node.Op == '%'
                    ? Loc.F("Solo un número puede ser un porcentaje: {0}.", inner.Describe)
                    : Loc.F("No se puede poner un signo menos delante: {0}.", inner.Describe));
            // These results are not nullable because N has already turned NULL into 0.
            return node.Op == '%'
                ? new Value($"({inner.N} / 100.0)", ValueKind.Number, false, inner.Money)
                  { Literal = inner.Literal / 100d }
                : new Value($"(-{inner.N})", ValueKind.Number, false, inner.Money, inner.Whole)
                  { Literal = inner.Literal is { } v ? -v : null };
        }

        private Value Binary(BinaryNode node)
        {
            var left = Eval(node.Left);
            var right = Eval(node.Right);
            return node.Op switch
            {
                "&" => new Value($"({TextOf(left)} || {TextOf(right)})", ValueKind.Text, false),
                "=" or "<>" or ">" or "<" or ">=" or "<=" => Compare(node.Op, left, right),
                _ => Arithmetic(node.Op, left, right)
            };
        }

        private static Value Arithmetic(string op, Value a, Value b)
        {
            foreach (var v in new[] { a, b })
                if (v.Kind == ValueKind.Text)
                    throw new FormulaException(op switch
                    {
                        "+" => Loc.F("No se puede sumar: {0}. Para unir textos usa &.", v.Describe),
                        "-" => Loc.F("No se puede restar: {0}. Para unir textos usa &.", v.Describe),
                        "*" => Loc.F("No se puede multiplicar: {0}. Para unir textos usa &.", v.Describe),
                        "/" => Loc.F("No se puede dividir: {0}. Para unir textos usa &.", v.Describe),
                        _ => Loc.F("No se puede elevar: {0}. Para unir textos usa &.", v.Describe)
                    });

            // Las fechas son días julianos: se les suman o restan días, y dos
            // fechas restadas dan los días entre ellas.
            if (a.Kind == ValueKind.Date || b.Kind == ValueKind.Date)
            {
                switch (op)
                {
                    case "+" when a.Kind == ValueKind.Date && b.Kind != ValueKind.Date:
                        return new Value($"({a.Sql} + {b.N})", ValueKind.Date, true);
                    case "+" when b.Kind == ValueKind.Date && a.Kind != ValueKind.Date:
                        return new Value($"({a.N} + {b.Sql})", ValueKind.Date, true);
                    case "-" when a.Kind == ValueKind.Date && b.Kind == ValueKind.Date:
                        // Julian days can carry a fractional part, so the difference is rounded to
                        // whole days.
                        return new Value($"round({a.Sql} - {b.Sql})", ValueKind.Number, true,
                            Whole: true);
                    case "-" when a.Kind == ValueKind.Date:
                        return new Value($"({a.Sql} - {b.N})", ValueKind.Date, true);
                }
                throw new FormulaException(op switch
                {
                    "+" => Loc.T("No se pueden sumar dos fechas. Para saber los días entre ellas, réstalas."),
                    "*" => Loc.T("No se puede multiplicar una fecha. Se le pueden sumar o restar días."),
                    "/" => Loc.T("No se puede dividir una fecha. Se le pueden sumar o restar días."),
                    "-" => Loc.T("No se puede restar una fecha. Se le pueden sumar o restar días."),
                    _ => Loc.T("No se puede elevar una fecha. Se le pueden sumar o restar días.")
                });
            }

            // Las horas son fracción de día: una suma o una resta da una hora;
            // un producto o un cociente, un número.
            if (a.Kind == ValueKind.Time || b.Kind == ValueKind.Time)
            {
                var left = a.Kind == ValueKind.Time ? a.Sql : a.N;
                var right = b.Kind == ValueKind.Time ? b.Sql : b.N;
                return op switch
                {
                    "+" or "-" => new Value($"({left} {op} {right})", ValueKind.Time, true),
                    "*" => new Value($"({left} * {right})", ValueKind.Number, true),
                    "/" => new Value($"({left} * 1.0 / {right})", ValueKind.Number, true),
                    _ => throw new FormulaException(Loc.T("No se puede elevar una hora."))
                };
            }

            return op switch
            {
                "+" or "-" => new Value($"({a.N} {op} {b.N})", ValueKind.Number, false,
                    a.Money || b.Money, a.Whole && b.Whole),
                "*" => new Value($"({a.N} * {b.N})", ValueKind.Number, false,
                    a.Money || b.Money, a.Whole && b.Whole),
                "/" => new Value($"({a.N} * 1.0 / {b.N})", ValueKind.Number, true,
                    a.Money && !b.Money, false),
                _ => new Value($"pow({a.N}, {b.N})", ValueKind.Number, true,
                    false, a.Whole && b.Literal is >= 0 && b.Whole)
            };
        }

        private Value Compare(string op, Value a, Value b)
        {
            // Un texto vacío escrito en la fórmula se compara con el vacío de
            // la celda: NULL o texto sin ninguna letra.
            if (a.EmptyText || b.EmptyText)
            {
                var other = a.EmptyText ? b : a;
                if (op is "=" or "<>")
                {
                    var empty = Empty(Tested(other));
                    return new Value(op is "=" ? empty : $"(NOT {empty})", ValueKind.Boolean, false);
                }
            }

            // The left side is converted first. The right side is then compared against the
            // converted left, so a literal "Sí" facing a Yes/No becomes 1 before the check.
            var left = AsFlag(a, b);
            var right = AsFlag(b, left);

            string sql;
            if (left.IsNumeric && right.IsNumeric)
                sql = $"({left.N} {op} {right.N})";
            else if (left.Kind == ValueKind.Text && right.Kind == ValueKind.Text)
                // Los textos se comparan sin distinguir mayúsculas.
                sql = $"({TextOf(left)} {op} {TextOf(right)} COLLATE NOCASE)";
            else if (left.Kind == right.Kind)
                sql = $"COALESCE(({left.Sql} {op} {right.Sql}), 0)";
            else if ((left.Kind == ValueKind.Text && right.Literal is not null)
                     || (right.Kind == ValueKind.Text && left.Literal is not null))
                // Un número escrito en la fórmula frente a un texto: se
                // comparan los dos como texto.
                sql = $"({TextOf(left)} {op} {TextOf(right)} COLLATE NOCASE)";
            else
            {
                var column = left.Label ?? right.Label;
                throw new FormulaException(column is null
                    ? Loc.F("No se puede comparar {0} con {1}.", KindName(left.Kind), KindName(right.Kind))
                    : Loc.F("No se puede comparar {0} con {1} («{2}»).",
                        KindName(left.Kind), KindName(right.Kind), column));
            }

            return new Value(sql, ValueKind.Boolean, false);
        }

        /// <summary>
        /// Un texto escrito en la fórmula frente a un Sí/No se lee con los
        /// sinónimos que acepta el tipo Sí/No (True/False, Sí/No, 1/0…).
        /// </summary>
        private static Value AsFlag(Value value, Value other)
        {
            // Only text written literally in the formula is reinterpreted; text coming from a
            // field is never touched.
            if (other.Kind != ValueKind.Boolean || value.TextLiteral is not { } text)
                return value;
            var parsed = new BooleanType().Parse(text);
            return !parsed.Ok
                ? value
                : new Value(((long)parsed.Value).ToString(CultureInfo.InvariantCulture), ValueKind.Boolean, false);
        }

        private static string Empty(Value v) => v.Kind == ValueKind.Text
            ? $"({v.Sql} IS NULL OR {v.Sql} = '')"
            : $"({v.Sql} IS NULL)";

        private static string Condition(Value v, string function)
        {
            if (v.IsNumeric)
                return "COALESCE(" + v.Sql + ", 0)";
            throw new FormulaException(
                Loc.F("La condición de {0} tiene que ser una comparación, por ejemplo [Stock] < 5 ({1}).",
                    function, v.Describe));
        }

        private Value Call(CallNode node)
        {
            var function = node.Name;
            var localName = FormulaFunctions.LocalName(function);
            if (FormulaFunctions.Canonical(function) is null)
                throw new FormulaException(
                    Loc.F("Usa la función {0}, que Forja todavía no calcula.", function));

            // All arguments are evaluated before any function-specific checks, so unknown fields
            // are reported first.
            var args = node.Args.Select(Eval).ToList();
            switch (function)
            {
                case "SUM":
                    if (args.All(a => a.Kind == ValueKind.Time))
                        return new Value(
                            "(" + string.Join(" + ", args.Select(a => a.N)) + ")",
                            ValueKind.Time, false);
                    RequireNumbers(args, localName);
                    return new Value(
                        "(" + string.Join(" + ", args.Select(a => a.N)) + ")",
                        ValueKind.Number, false, args.Any(a => a.Money), args.All(a => a.Whole));
                case "AVERAGE":
                    RequireNumbers(args, localName);
                    var countable = string.Join(" + ",
                        args.Select(a => a.Nullable ? "(" + a.Sql + " IS NOT NULL)" : "1"));
                    // Only non-empty arguments are counted. NULLIF turns a zero count into NULL
                    // instead of dividing by zero. For example, AVERAGE(4; empty; 8) gives 12 / 2
                    // = 6.
                    return new Value(
                        $"(({string.Join(" + ", args.Select(a => a.N))}) * 1.0 / NULLIF({countable}, 0))",
                        ValueKind.Number, true, args.Any(a => a.Money));
                case "MIN" or "MAX":
                {
                    var kind = args[0].IsNumeric ? ValueKind.Number : args[0].Kind;
                    if (kind == ValueKind.Text || args.Any(a => (a.IsNumeric ? ValueKind.Number : a.Kind) != kind))
                        throw new FormulaException(
                            Loc.F("{0} compara números, fechas u horas, todos del mismo tipo.", localName));
                    if (args.Count == 1)
                        return args[0]; // MIN o MAX de un solo valor es el mismo valor
                    // SQLite's scalar min()/max() return NULL if any argument is NULL. Each
                    // nullable argument falls back to the first non-NULL one. For example,
                    // min(NULL, 3, 5) becomes min(3, 3, 5) = 3.
                    string? any = args.Any(a => a.Nullable)
                        ? $"COALESCE({string.Join(", ", args.Select(a => a.Sql))})"
                        : null;
                    // Un solo NULL entre los argumentos haría que SQLite no
                    // devolviera ninguno: cada vacío toma el primer valor que haya.
                    return new Value(
                        $"{function.ToLowerInvariant()}({string.Join(", ", args.Select(a => a.Nullable ? $"COALESCE({a.Sql}, {any})" : a.Sql))})",
                        kind, args.All(a => a.Nullable), args.Any(a => a.Money), args.All(a => a.Whole));
                }
                case "ROUND":
                {
                    RequireNumbers(args, localName);
                    var number = args[0];
                    // When the digit count comes from a field, it is passed to SQLite as is. Only
                    // a literal can be checked here for sign and wholeness.
                    if (args.Count != 1 && args[1].Literal is null)
                        return new Value($"round({number.N}, {args[1].N})", ValueKind.Number, false,
                            number.Money);
                    var digits = args.Count != 1 && args[1].Literal is { } literal
                        ? (int)Math.Truncate(literal)
                        : 0;
                    if (digits >= 0)
                        return new Value($"round({number.N}, {digits})", ValueKind.Number, false,
                            number.Money, digits == 0 || number.Whole);
                    // round(x, negativo) es algo que SQLite no entiende: se hace a mano
                    var scale = Math.Pow(10, -digits).ToString(CultureInfo.InvariantCulture);
                    return new Value($"(round({number.N} / {scale}.0) * {scale})", ValueKind.Number,
                        false, number.Money, true);
                }
                case "ROUNDUP" or "TRUNC" or "ROUNDDOWN":
                {
                    RequireNumbers(args, localName);
                    var number = args[0];
                    if (args.Count == 2 && args[1].Literal is null)
                        throw new FormulaException(
                            Loc.F("En {0} la cantidad de decimales tiene que ser un número fijo, por ejemplo {0}([Precio]; 2).",
                                localName));
                    // A fractional digit count is truncated: 2.9 means 2 digits.
                    var digits = args.Count != 1 ? (int)Math.Truncate(args[1].Literal!.Value) : 0;
                    var factor = Math.Pow(10, digits).ToString("R", CultureInfo.InvariantCulture);
                    // round(…, 9) absorbe el error de la coma flotante antes de cortar.
                    var whole = $"round({number.N} * {factor}, 9)";
                    // ROUNDUP moves away from zero: ceil for positives and floor for negatives, so
                    // -1.21 with one digit gives -1.3.
                    var expression = function == "ROUNDUP"
                        ? $"((CASE WHEN {number.N} >= 0 THEN ceil({whole}) ELSE floor({whole}) END) * 1.0 / {factor})"
                        : $"(CAST({whole} AS INTEGER) * 1.0 / {factor})";
                    return new Value(expression, ValueKind.Number, false, number.Money, digits <= 0);
                }
                case "INT":
                    RequireNumbers(args, localName);
                    // INT rounds down toward minus infinity, so INT(-2.5) = -3.
                    return new Value($"floor(round({args[0].N}, 9))", ValueKind.Number, false,
                        args[0].Money, Whole: true);
                case "ABS":
                    RequireNumbers(args, localName);
                    return new Value($"abs({args[0].N})", ValueKind.Number, false, args[0].Money, args[0].Whole);
                case "MOD":
                    RequireNumbers(args, localName);
                    // The result takes the sign of the divisor: MOD(-7; 3) = -7 - 3 · floor(-2.33)
                    // = 2. A zero divisor gives NULL.
                    return new Value(
                        $"({args[0].N} - {args[1].N} * floor({args[0].N} * 1.0 / {args[1].N}))",
                        ValueKind.Number, true, args[0].Money, args[0].Whole && args[1].Whole);
                case "POWER":
                    RequireNumbers(args, localName);
                    return Arithmetic("^", args[0], args[1]);
                case "SQRT":
                    RequireNumbers(args, localName);
                    return new Value($"sqrt({args[0].N})", ValueKind.Number, true);
                case "IF":
                {
                    var condition = Condition(args[0], localName);
                    // With no third argument, the "else" branch is NULL of the same type as the
                    // "yes" branch.
                    var (yes, no) = Merge(args[1], args.Count > 2 ? args[2] : null, localName);
                    // The result is nullable because either branch may be NULL. Literal and Label
                    // no longer describe the combined value, so they are cleared.
                    return yes with
                    {
                        Sql = $"(CASE WHEN {condition} THEN {yes.Sql} ELSE {no.Sql} END)", Nullable = true,
                        Literal = null, EmptyText = false, Label = null
                    };
                }
                case "IFERROR":
                {
                    var (whole, fallback) = Merge(args[0], args[1], localName);
                    return whole with
                    {
                        Sql = $"COALESCE({whole.Sql}, {fallback.Sql})", Nullable = fallback.Nullable, Literal = null,
                        Label = null
                    };
                }
                case "AND" or "OR":
                {
                    var conditions = args.Select(a => Condition(a, localName)).ToList();
                    var joiner = function == "AND" ? " AND " : " OR ";
                    return new Value("(" + string.Join(joiner, conditions) + ")", ValueKind.Boolean, false);
                }
                case "NOT":
                    return new Value("(NOT " + Condition(args[0], localName) + ")", ValueKind.Boolean, false);
                case "ISBLANK":
                    return new Value(Empty(Tested(args[0])), ValueKind.Boolean, false);
                case "TODAY":
                    // Uses local time truncated to midnight, and it never depends on a field.
                    return new Value("julianday('now', 'localtime', 'start of day')", ValueKind.Date, false);
                case "DAY" or "MONTH" or "YEAR":
                {
                    RequireDate(args[0], localName);
                    var part = function switch { "YEAR" => "%Y", "MONTH" => "%m", _ => "%d" };
                    return new Value($"CAST(strftime('{part}', {args[0].Sql}) AS INTEGER)", ValueKind.Number,
                        true, Whole: true);
                }
                case "DATE":
                    RequireNumbers(args, localName);
                    return new Value(
                        $"julianday(printf('%04d-01-01', {args[0].N}), printf('%+d months', {args[1].N} - 1), " +
                        $"printf('%+d days', {args[2].N} - 1))", ValueKind.Date, true);
                case "EDATE":
                    RequireDate(args[0], localName);
                    if (!args[1].IsNumeric)
                        throw new FormulaException(
                            Loc.F("{0} suma meses: el segundo valor tiene que ser un número.", localName));
                    return new Value($"julianday({args[0].Sql}, printf('%+d months', {args[1].N}))",
                        ValueKind.Date, true);
                case "CONCATENATE":
                    return new Value("(" + string.Join(" || ", args.Select(a =>
                        TextOf(a))) + ")", ValueKind.Text, false);
                case "UPPER" or "LOWER" or "TRIM" or "PROPER":
                    // upper()/lower() de SQLite solo tratan bien el ASCII:
                    // se usan funciones propias.
                    return new Value(
                        $"{(function == "UPPER" ? SqlFunctions.Upper : function == "LOWER" ? SqlFunctions.Lower : function == "PROPER" ? SqlFunctions.Proper : SqlFunctions.Trim)}(" +
                        TextOf(args[0]) + ")", ValueKind.Text, false);
                case "LEFT":
                    return new Value($"substr({TextOf(args[0])}, 1, {Count(args, localName)})",
                        ValueKind.Text, false);
                case "RIGHT":
                {
                    var count = Count(args, localName);
                    // substr with a negative start counts from the end. A count of zero or less is
                    // turned into '' explicitly.
                    return new Value($"(CASE WHEN {count} <= 0 THEN '' ELSE substr({TextOf(args[0])}, -({count})) END)",
                        ValueKind.Text, false);
                }
                case "MID":
                    // Only the position and length must be numbers; the first argument may be
                    // anything and is written as text.
                    RequireNumbers(args.Skip(1).ToList(), localName);
                    return new Value($"substr({TextOf(args[0])}, {args[1].N}, {args[2].N})",
                        ValueKind.Text, false);
                case "LEN":
                    return new Value("length(" + TextOf(args[0]) + ")", ValueKind.Number, false,
                        Whole: true);
                default:
                    throw new FormulaException(
                        Loc.F("Usa la función {0}, que Forja todavía no calcula.", localName));
            }
        }

        private static string Count(IReadOnlyList<Value> args, string function)
        {
            if (args.Count == 1)
                return "1";
            RequireNumbers([args[1]], function);
            return args[1].N;
        }

        private static void RequireNumbers(IEnumerable<Value> args, string function)
        {
            var bad = args.FirstOrDefault(a => !a.IsNumeric);
            if (bad is not null)
                throw new FormulaException(
                    Loc.F("{0} trabaja con números: {1}.", function, bad.Describe));
        }

        private static void RequireDate(Value v, string function)
        {
            if (v.Kind != ValueKind.Date)
                throw new FormulaException(
                    Loc.F("{0} necesita una fecha: {1}.", function, v.Describe));
        }

        /// <summary>
        /// IF y IFERROR dan un valor por cada rama: las dos tienen que caer en
        /// el mismo tipo, si no el cálculo no sabría ni formatearse.
        /// </summary>
        private static (Value Left, Value Right) Merge(Value yes, Value? no, string function)
        {
            // With no second branch, the missing one is NULL with the first branch's type.
            if (no is null)
                return (yes, yes with { Sql = "NULL", Nullable = true });

            // Una rama que es un texto vacío toma el tipo de la otra y queda NULL.
            if (yes.EmptyText && no.Kind != ValueKind.Text)
                return (no with { Sql = "NULL", Nullable = true }, no);
            if (no.EmptyText && yes.Kind != ValueKind.Text)
                return (yes, yes with { Sql = "NULL", Nullable = true });
            var leftKind = yes.IsNumeric ? ValueKind.Number : yes.Kind;
            var rightKind = no.IsNumeric ? ValueKind.Number : no.Kind;
            // Different kinds are allowed only when both are numeric-like, meaning a number or a
            // Yes/No.
            if (yes.Kind != no.Kind && leftKind != rightKind)
            {
                // Si una de las ramas es texto, las dos se escriben como texto.
                if (yes.Kind == ValueKind.Text || no.Kind == ValueKind.Text)
                    return (new Value(TextOf(yes, keepNull: true), ValueKind.Text, true),
                        new Value(TextOf(no, keepNull: true), ValueKind.Text, true));
                throw new FormulaException(
                    Loc.F("{0} da {1} en un caso y {2} en el otro.", function, KindName(yes.Kind),
                        KindName(no.Kind)));
            }

            // Un número y un Sí/No se mezclan como número; el importe y el
            // entero se reparten entre las dos ramas.
            var kind = yes.Kind == no.Kind ? yes.Kind : ValueKind.Number;
            var money = yes.Money || no.Money;
            var whole = yes.Whole && no.Whole;
            return (yes with { Kind = kind, Money = money, Whole = whole },
                no with { Kind = kind, Money = money, Whole = whole });
        }
    }
}
