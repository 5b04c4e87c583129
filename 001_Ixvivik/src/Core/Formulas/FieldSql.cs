using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Formulas;

/// <summary>
/// SQL emission for a field, shared by the view builder (select list) and the formula
/// compiler (reference expansion, result-type reflection) so a computed field's
/// expression is defined in exactly one place.
/// </summary>
public static class FieldSql
{
    /// <summary>Value expression for a field in <paramref name="collection"/>, evaluated
    /// over <paramref name="alias"/>; for a computed field this expands its formula in
    /// place (which may itself reference lookups). Null when the type has no SQL.</summary>
    public static string? Value(Field field, Collection collection, SchemaModel? schema, string alias = "r")
    {
        if (field.IsComputed)
        {
            try
            {
                // Computed fields expand their formula inline, so a formula referencing another
                // computed field nests that field's expression.
                return FormulaCompiler.FieldSql(field, collection, schema, alias);
            }
            catch (FormulaException)
            {
                // The compile error surfaces where the formula is edited/checked;
                // a view referencing it just yields NULL until the formula is fixed.
                return "NULL";
            }
        }
        // Link fields and fields without a physical column have no direct SQL value, so callers
        // get null.
        if (field.Link is not null || field.ColumnName is null)
        {
            return null;
        }
        // The column name is quoted and qualified by the row alias, e.g. alias "r" and column
        // total give r."total" under the quoting rule.
        return alias + "." + Naming.Quote(field.ColumnName);
    }

    /// <summary>Compile error a computed field's formula raises; null when healthy or stored.</summary>
    public static string? Problem(Field field, Collection collection, SchemaModel? schema)
    {
        if (!field.IsComputed)
        {
            return null;
        }
        try
        {
            // Compiled only to surface the error; the generated SQL is discarded, and the fixed
            // alias does not affect whether it compiles.
            FormulaCompiler.FieldSql(field, collection, schema, "r");
            return null;
        }
        catch (FormulaException ex)
        {
            return ex.Message;
        }
    }
}

/// <summary>
/// A formula compiled against one collection's schema: the SQL expression over the
/// collection's row, the result type (its registry key plus type-bound settings) and
/// the ids of the fields the expression reads.
/// </summary>
/// <param name="Sql">SQL expression over the collection's row.</param>
/// <param name="TypeKey">Registry key of the inferred result type.</param>
/// <param name="Symbol">Currency symbol of the result, when any.</param>
/// <param name="Kind">Inferred result kind.</param>
/// <param name="FieldIds">Ids of the fields the expression reads, for dependency tracking.</param>
public sealed record CompiledFormula(string Sql, string TypeKey, string? Symbol, ValueKind Kind,
    IReadOnlyCollection<string> FieldIds);
