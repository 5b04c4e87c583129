using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Blocks;

/// <summary>
/// Lo que el usuario tiene montado en un reporte: la colección y sus bloques,
/// en el ixvivik en que los arrastró. Este es el documento que se guarda y se
/// recupera.
/// </summary>
public sealed class BlockPipeline
{
    /// <summary>
    /// One shared instance: System.Text.Json caches type metadata per options object.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public string CollectionId { get; set; } = "";
    public List<Block> Blocks { get; set; } = new();

    /// <summary>
    /// Los bloques se aplican por etapa (filtro, agrupación, resultado) y no
    /// en el ixvivik en que los añadió el usuario.
    /// </summary>
    public CompiledQuery Compile(SchemaModel schema)
    {
        // La colección puede haber desaparecido del libro (el campo de
        // referencia es texto y no ata con clave externa). Que falle aquí
        // con un mensaje y no dentro del motor con «no such table».
        if (!schema.Collections.TryGetValue(CollectionId, out Collection? collection))
        {
            return Invalid(Loc.T("Esta colección ya no existe."));
        }

        QueryPlan plan = new() { Source = collection, Schema = schema };

        // The stage decides the order, not the list: a filter dragged below its aggregate still
        // lands in WHERE. OrderBy is stable, so blocks of the same stage keep the user's order.
        foreach (Block block in Blocks.OrderBy(b => b.Stage))
        {
            block.Apply(plan, schema);
        }

        // The "add a result block" hint appears only when nothing else failed, so it never hides
        // the real error.
        if (plan.AggregateSql is null && plan.Errors.Count == 0)
        {
            plan.Errors.Add(Loc.T(
                "Arrastra un bloque de resultado para empezar: Sumar, Promediar, Contar, Mínimo o Máximo."));
        }

        if (plan.Errors.Count > 0)
        {
            // Several blocks can fail the same way, for example two filters on a deleted field.
            // Distinct shows that message once.
            return Invalid(plan.Errors.Distinct().ToArray());
        }

        // The table is always aliased as r; the SQL from ValueSql and GroupColumnSql is built into
        // this same FROM.
        string from = Naming.Quote(collection.TableName) + " AS r";
        string where = string.Join(" AND ", plan.Where);

        // Without grouping, grp is NULL so both shapes return the same two columns, grp and val.
        // With grouping, rows come out sorted by the group value.
        string sql = plan.GroupColumnSql is null
            ? $"SELECT NULL AS grp, {plan.AggregateSql} AS val FROM {from} WHERE {where}"
            : $"SELECT {plan.GroupColumnSql} AS grp, {plan.AggregateSql} AS val FROM {from} WHERE {where} " +
              $"GROUP BY {plan.GroupColumnSql} ORDER BY {plan.GroupColumnSql}";

        // ResultType is not null here: the check above rules out a plan with no AggregateSql, and
        // every branch that sets AggregateSql also sets ResultType.
        return new CompiledQuery(sql, plan.Params, plan.ResultType!, plan.GroupType, System.Array.Empty<string>());
    }

    /// <summary>
    /// Sin sangría: lo guardado vuelve a leerlo el propio programa.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Leer los bloques no busca columnas: el SQL se crea al compilar.
    /// </summary>
    public static BlockPipeline FromJson(string json)
        => JsonSerializer.Deserialize<BlockPipeline>(json, Json) ?? new BlockPipeline();

    /// <summary>
    /// A failed query carries empty SQL and no parameters. IntegerType only fills the record;
    /// callers must check IsValid first.
    /// </summary>
    private static CompiledQuery Invalid(params string[] errors) => new(
        "",
        new Dictionary<string, object?>(),
        new IntegerType(),
        null,
        errors);
}
