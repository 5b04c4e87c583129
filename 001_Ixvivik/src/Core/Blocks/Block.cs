using System.Text.Json.Serialization;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Blocks;

/// <summary>
/// A step in an inquiry, described by serializable data and applied, in order,
/// to a <see cref="QueryPlan"/>.
/// Instrucciones apiladas sobre una colección hasta señalar qué se calcula
/// con ellas.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FilterBlock), "filter")]
[JsonDerivedType(typeof(GroupByBlock), "group")]
[JsonDerivedType(typeof(AggregateBlock), "aggregate")]
public abstract class Block
{
    public string Id { get; set; } = Naming.NewId();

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
    /// The field a block operates on, or null when none is chosen, it no longer
    /// exists or it is a link; the problem is reported under the block's name.
    /// </summary>
    protected static Field? Resolve(QueryPlan plan, string? fieldId, string blockName)
    {
        // Null or empty both mean no field was dropped on the block yet.
        if (string.IsNullOrEmpty(fieldId))
        {
            plan.Errors.Add(Loc.F("{0}: arrastra un campo hasta el bloque.", blockName));
            return null;
        }
        // Only the source collection's own fields are searched; an id from another collection is
        // reported as gone.
        Field? field = plan.Source.Fields.FirstOrDefault(f => f.Id == fieldId);
        // A missing field is reported and null is still returned, since field is null here.
        if (field is null)
            plan.Errors.Add(Loc.F("{0}: ese campo ya no existe en esta colección.", blockName));
        else if (field.Type is LinkType || !field.HasColumn && !field.IsComputed)
        {
            // A link, or a field with no column and no formula behind it.
            plan.Errors.Add(Loc.F("{0}: «{1}» es un vínculo y no se puede usar aquí.", blockName, field.Name));
            return null;
        }
        return field;
    }
}

/// <summary>
/// What operators a type offers, how to say each one, and whether it asks for
/// something to compare with.
/// </summary>
public static class FilterOperators
{
    public static IReadOnlyList<FilterOperator> For(DataType type)
    {
        // Every type offers equality and the emptiness tests; order and text operators only where
        // the type supports them.
        List<FilterOperator> list = [FilterOperator.EqualTo, FilterOperator.NotEqualTo];
        if (type.IsOrderable)
            list.AddRange([FilterOperator.GreaterThan, FilterOperator.LessThan, FilterOperator.Between]);
        if (type.IsTextual) list.Add(FilterOperator.Contains);
        list.Add(FilterOperator.IsEmpty);
        list.Add(FilterOperator.IsNotEmpty);
        return list;
    }

    public static string Label(FilterOperator op) => op switch
    {
        FilterOperator.EqualTo => Loc.T("es igual a"),
        FilterOperator.NotEqualTo => Loc.T("es distinto de"),
        FilterOperator.GreaterThan => Loc.T("es mayor que"),
        FilterOperator.LessThan => Loc.T("es menor que"),
        FilterOperator.Between => Loc.T("está entre"),
        FilterOperator.Contains => Loc.T("contiene"),
        FilterOperator.IsEmpty => Loc.T("está vacío"),
        FilterOperator.IsNotEmpty => Loc.T("no está vacío"),
        _ => op.ToString()
    };

    /// <summary>
    /// Only the emptiness tests need no comparison value.
    /// </summary>
    public static bool NeedsValue(FilterOperator op)
        => op is not (FilterOperator.IsEmpty or FilterOperator.IsNotEmpty);
}
