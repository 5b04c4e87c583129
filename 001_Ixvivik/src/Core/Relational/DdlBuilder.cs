/*
 * Builds SQLite DDL text from ids alone: Naming turns each id into a prefixed name and Quote
 * escapes it. Collection tables get a text id key, two timestamps and a 0/1 deleted flag; columns
 * take their SQL type and optional CHECK from the DataType; relations become either a foreign-key
 * column with its index or a junction table.
 */
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Relational;

/// <summary>DDL generation: collection tables, column additions, relations.</summary>
public static class DdlBuilder
{
    /// <summary>
    /// SQLite's 'now' is UTC and %f adds milliseconds; SQLite takes an expression as a column
    /// DEFAULT only inside parentheses.
    /// </summary>
    private const string NowSql = "(strftime('%Y-%m-%dT%H:%M:%fZ','now'))";

    public static string CreateCollectionTable(string collectionId)
        => $"""
            CREATE TABLE IF NOT EXISTS {Naming.Quote(Naming.Table(collectionId))} (
                id          TEXT PRIMARY KEY NOT NULL,
                _created_at TEXT NOT NULL DEFAULT {NowSql},
                _updated_at TEXT NOT NULL DEFAULT {NowSql},
                _deleted    INTEGER NOT NULL DEFAULT 0 CHECK (_deleted IN (0, 1))
            );
            """;

    /// <summary>Adds a column (1:N link fields are added through <see cref="AddForeignKey"/>).</summary>
    public static string AddColumn(string collectionId, string column, DataType type)
    {
        var quoted = Naming.Quote(column);
        // The check is written against the quoted name, so it names the column as declared; null
        // means no CHECK clause.
        var check = type.CheckSql(quoted);
        return $"ALTER TABLE {Naming.Quote(Naming.Table(collectionId))} ADD COLUMN {quoted} {type.SqlType}"
            + (check is null ? "" : $" CHECK ({check})") + ";";
    }

    public static string AddForeignKey(string childCollectionId, string parentCollectionId, string relationId)
    {
        var table = Naming.Quote(Naming.Table(childCollectionId));
        var parent = Naming.Quote(Naming.Table(parentCollectionId));
        var fk = Naming.Quote(Naming.FkColumn(relationId));
        var index = Naming.Quote("ix_" + Naming.FkColumn(relationId));
        // Deleting the parent row clears the child's link instead of deleting the child.
        return $"ALTER TABLE {table} ADD COLUMN {fk} TEXT REFERENCES {parent}(id) ON DELETE SET NULL;\n"
             + $"CREATE INDEX IF NOT EXISTS {index} ON {table}({fk});";
    }

    public static string CreateJunction(string relationId, string fromCollectionId, string toCollectionId)
    {
        var junction = Naming.Quote(Naming.Junction(relationId));
        var from = Naming.Quote(Naming.Table(fromCollectionId));
        var to = Naming.Quote(Naming.Table(toCollectionId));
        var index = Naming.Quote("ix_" + Naming.Junction(relationId) + "_to");
        // The composite key rejects a repeated pair and serves lookups by from_id; the to_id index
        // serves the reverse direction, and both cascades remove pairs with either record.
        return $"""
            CREATE TABLE IF NOT EXISTS {junction} (
                from_id TEXT NOT NULL REFERENCES {from}(id) ON DELETE CASCADE,
                to_id   TEXT NOT NULL REFERENCES {to}(id)   ON DELETE CASCADE,
                PRIMARY KEY (from_id, to_id)
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS {index} ON {junction}(to_id);
            """;
    }
}
