using System.Linq;
using System.Text.Json.Serialization;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Blocks;

/// <summary>
/// "Quédate con las filas que cumplan…". Operador y valores son los que el
/// propio campo ofrece (<see cref="FilterOperators.For"/>), así la misma
/// palabra no cambia de comportamiento según el tipo.
/// </summary>
public sealed class FilterBlock : Block
{
    public string FieldId { get; set; }
    public FilterOperator Operator { get; set; } = FilterOperator.EqualTo;
    public string? Value { get; set; }
    public string? Value2 { get; set; }

    [JsonIgnore]
    public override BlockStage Stage => BlockStage.Filter;

    public override void Apply(QueryPlan plan, SchemaModel schema)
    {
        Field? field = Resolve(plan, FieldId, Loc.T("Filtro"));
        if (field is null) return;

        DataType type = field.Type;
        string column = plan.ValueSql(field);

        // The operator is checked against the field type again, because a pipeline loaded from
        // JSON can pair any operator with any field.
        if (!FilterOperators.For(type).Contains(Operator))
        {
            plan.Errors.Add(Loc.F(
                "Filtro: «{0}» no aplica a «{1}».",
                FilterOperators.Label(Operator), field.Name));
            return;
        }

        switch (Operator)
        {
            case FilterOperator.IsEmpty:
                // Vacío de verdad: NULL y, para texto, también la cadena vacía
                // (importar no siempre distingue "no" de "").
                plan.Where.Add(type.IsTextual
                    ? $"({column} IS NULL OR {column} = '')"
                    : $"{column} IS NULL");
                return;

            case FilterOperator.IsNotEmpty:
                plan.Where.Add(type.IsTextual
                    ? $"({column} IS NOT NULL AND {column} <> '')"
                    : $"{column} IS NOT NULL");
                return;

            // IsEmpty, IsNotEmpty and Contains return inside this switch, so only the operators
            // that need a typed value reach TryParse below.
            case FilterOperator.Contains:
            {
                // Surrounding spaces are dropped, so a search made only of spaces counts as empty
                // and is rejected.
                string text = (Value ?? "").Trim();
                if (text.Length == 0)
                {
                    plan.Errors.Add(Loc.T("Filtro: escribe el texto que quieres buscar."));
                    return;
                }

                // Los comodines de LIKE son nuestros, no los del usuario.
                string escaped = text
                    .Replace("\\", "\\\\", System.StringComparison.Ordinal)
                    .Replace("%", "\\%", System.StringComparison.Ordinal)
                    .Replace("_", "\\_", System.StringComparison.Ordinal);

                // The text goes in as a parameter and is never spliced into the SQL. The only
                // wildcards are the % signs added around it. For example 50% becomes 50\% and
                // matches the literal text.
                string parameter = plan.AddParam(escaped);
                plan.Where.Add($"{column} LIKE '%' || {parameter} || '%' ESCAPE '\\'");
                return;
            }
        }

        // Value is parsed with the field's own type, so 10 against a date field fails here with
        // the type's message.
        if (!TryParse(type, Value, plan, out object? value)) return;

        switch (Operator)
        {
            case FilterOperator.EqualTo:
                plan.Where.Add($"{column} = {plan.AddParam(value)}");
                break;

            case FilterOperator.NotEqualTo:
                // «No es X» cuenta también a los que no tienen valor.
                plan.Where.Add($"({column} IS NULL OR {column} <> {plan.AddParam(value)})");
                break;

            case FilterOperator.GreaterThan:
                plan.Where.Add($"{column} > {plan.AddParam(value)}");
                break;

            case FilterOperator.LessThan:
                plan.Where.Add($"{column} < {plan.AddParam(value)}");
                break;

            case FilterOperator.Between:
                // Value2 is parsed only for Between. If it is invalid, nothing is added to Where,
                // but the error is recorded.
                if (!TryParse(type, Value2, plan, out object? second)) return;

                // Inclusivo: «entre el 1 y el 31» debe incluir ambos límites.
                string low = plan.AddParam(value);
                string high = plan.AddParam(second);
                plan.Where.Add($"{column} BETWEEN {low} AND {high}");
                break;
        }
    }

    /// <summary>
    /// A parse that reports success but yields null still counts as missing. This way no comparison
    /// is ever made against NULL.
    /// </summary>
    private static bool TryParse(DataType type, string? input, QueryPlan plan, out object? value)
    {
        ParseResult result = type.Parse(input);
        value = result.Value;

        if (result.Ok && value is not null) return true;

        // The type's own message is preferred; the generic "enter a value" covers input that is
        // empty or null.
        plan.Errors.Add(Loc.T("Filtro:") + " " + (result.Error ?? Loc.T("escribe un valor.")));
        return false;
    }
}
