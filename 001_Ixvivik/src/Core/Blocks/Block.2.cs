using System.Text.Json.Serialization;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Blocks;

/// <summary>
/// Instrucciones apiladas sobre una colección hasta señalar qué se calcula
/// con ellas.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FilterBlock), "filter")]
[JsonDerivedType(typeof(GroupByBlock), "group")]
[JsonDerivedType(typeof(AggregateBlock), "aggregate")]
public abstract class Block
{
    /// <summary>
    /// Stage is not saved. It follows from the concrete type, which the "kind" discriminator
    /// records.
    /// </summary>
    [JsonIgnore]
    public abstract BlockStage Stage { get; }

    /// <summary>
    /// Comprueba el campo y su tipo de datos, y añade su parte al plan de la
    /// consulta.
    /// </summary>
    public abstract void Apply(QueryPlan plan, SchemaModel schema);

    /// <summary>
    /// Busca el campo en la colección del reporte; si no está, anota el error
    /// y devuelve null.
    /// </summary>
    protected static Field? Resolve(QueryPlan plan, string fieldId, string action)
    {
        // A null or unknown fieldId resolves to null and becomes a user-facing error, never an
        // exception.
        if (plan.FieldFor(fieldId) is { } field) return field;

        plan.Errors.Add(Loc.F(
            "«{0}» pide un campo que ya no existe en «{1}».",
            action, plan.Source.Name));
        return null;
    }
}
