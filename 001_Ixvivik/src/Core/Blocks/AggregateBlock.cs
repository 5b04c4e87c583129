/*
 * Turns the chosen function and field into the single aggregate expression and result type stored
 * on the shared QueryPlan, or adds a localized error instead. Count needs no field; the other
 * functions resolve the field through Resolve, take its SQL from plan.ValueSql and check that its
 * type supports the operation. BlockPipeline applies blocks by stage, so this runs after the
 * filter and group blocks.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Blocks;

/// <summary>
/// "¿Qué queremos saber de esas filas?" — sumar, promediar, contar…
/// Cada operación solo admite los tipos para los que existe; aquí se
/// comprueba, porque el bloque también puede llegar de un libro guardado a mano.
/// </summary>
public sealed class AggregateBlock : Block
{
    public AggregateFunction Function { get; set; } = AggregateFunction.Count;
    public string? FieldId { get; set; }

    [JsonIgnore]
    public override BlockStage Stage => BlockStage.Aggregate;

    public override void Apply(QueryPlan plan, SchemaModel schema)
    {
        // A second result block finds AggregateSql already set and only adds an error, so the
        // first one's expression stays.
        if (plan.AggregateSql is not null)
        {
            plan.Errors.Add(Loc.T(
                "Solo puede haber un bloque de resultado (Sumar, Promediar, Contar, Mínimo o Máximo)."));
            return;
        }

        // COUNT(*) counts rows, so FieldId is ignored and no type check applies.
        if (Function == AggregateFunction.Count)
        {
            plan.AggregateSql = "COUNT(*)";
            plan.ResultType = new IntegerType();
            return;
        }

        string actionName = Function switch
        {
            AggregateFunction.Sum => Loc.T("Sumar"),
            AggregateFunction.Average => Loc.T("Promediar"),
            AggregateFunction.Min => Loc.T("Mínimo"),
            _ => Loc.T("Máximo"),
        };

        Field? field = Resolve(plan, FieldId, actionName);
        if (field is null) return;

        DataType type = field.Type;
        string column = plan.ValueSql(field);

        switch (Function)
        {
            case AggregateFunction.Sum when type.IsNumeric:
                // COALESCE turns the NULL that SUM gives when no rows match into 0.
                plan.AggregateSql = $"COALESCE(SUM({column}), 0)";
                plan.ResultType = type;
                return;

            case AggregateFunction.Average when type.IsNumeric:
                plan.AggregateSql = $"AVG({column})";
                // Only currency keeps its type; any other numeric field, such as an integer one,
                // averages to a DecimalType.
                plan.ResultType = type is CurrencyType ? type : new DecimalType();
                return;

            case AggregateFunction.Min when type.IsOrderable:
                plan.AggregateSql = $"MIN({column})";
                plan.ResultType = type;
                return;

            case AggregateFunction.Max when type.IsOrderable:
                plan.AggregateSql = $"MAX({column})";
                plan.ResultType = type;
                return;
        }

        // Reached when no guarded case matched, for example Sum on a non-numeric field.
        plan.Errors.Add(Loc.F(
            "{0}: «{1}» es de tipo «{2}» y no admite esta operación.",
            actionName, field.Name, type.DisplayName));
    }
}
