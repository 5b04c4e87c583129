using Ixvivik.Core.Formulas;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Blocks;

/// <summary>
/// The SQL being assembled from the blocks: a fragment for every stage the user
/// dropped, and the values they typed. Values travel as parameters and never
/// reach the SQL text.
/// </summary>
public sealed class QueryPlan
{
    public required Collection Source { get; init; }

    public SchemaModel? Schema { get; init; }

    /// The <c>where</c> conditions, starting with the one that skips deleted records.
    public List<string> Where { get; } = ["r._deleted = 0"];

    /// The grouping column and the aggregate, with their types, when blocks set them.
    public string? GroupColumnSql { get; set; }
    public DataType? GroupType { get; set; }
    public string? AggregateSql { get; set; }
    public DataType? ResultType { get; set; }

    /// The values the texts refer to, by the names the SQL holds them under.
    public Dictionary<string, object?> Params { get; } = new();

    /// Why a block could not be applied (its field was removed), for the preview.
    public List<string> Errors { get; } = [];

    public string AddParam(object? value)
    {
        // Names follow the count, so they are unique only while entries are never removed: the
        // first value is @p0, the second @p1.
        string name = "@p" + Params.Count;
        Params[name] = value;
        return name;
    }

    /// A field's value in SQL: computed through FieldSql, or else its stored column.
    public string ValueSql(Field field)
        => FieldSql.Value(field, Source, Schema, "r") ?? "r." + Naming.Quote(field.ColumnName);
}
