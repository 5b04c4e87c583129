/*
 * Stores the chosen field's SQL expression and type on the shared QueryPlan, which BlockPipeline
 * uses as the grp column and for GROUP BY and ORDER BY.
 */
using System.Text.Json.Serialization;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Blocks;

/// <summary>
/// "Separa las filas en grupos según este campo."
/// </summary>
public sealed class GroupByBlock : Block
{
    public string FieldId { get; set; }

    [JsonIgnore]
    public override BlockStage Stage => BlockStage.Group;

    public override void Apply(QueryPlan plan, SchemaModel schema)
    {
        // A second group block only adds an error, so the first one's column stays.
        if (plan.GroupColumnSql is not null)
        {
            plan.Errors.Add(Loc.T("Agrupar: solo puedes usar un bloque de agrupación a la vez."));
            return;
        }

        Field? field = Resolve(plan, FieldId, Loc.T("Agrupar"));
        if (field is null) return;

        plan.GroupColumnSql = plan.ValueSql(field);
        plan.GroupType = field.Type;
    }
}
