/*
 * Undo operations that rebuild a collection or a relation inside the UndoSession's connection and
 * transaction. RestoreCollectionOp recreates the collection and its fields under their saved
 * identifiers, then puts the fields back in their saved order. It then inserts the saved rows
 * through a single parameterized command and queues an outbox upsert for each live row.
 * RestoreRelationOp first checks that both endpoint collections exist and then relinks them. It
 * then writes the relation's data back, either into a key column or into junction rows with
 * grouped outbox upserts.
 */
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;

namespace Ixvivik.Data;

/// <summary>
/// Re-creates a collection with its fields, position and rows.
/// </summary>
internal sealed record RestoreCollectionOp(
    string CollectionId,   // reuse the identifier
    string Name,
    string Icon,
    int Position,          // the collection's original position
    IReadOnlyList<FieldState> Fields,
    IReadOnlyList<RowState> Rows) : UndoOp
{
    public override IEnumerable<string> Collections => [CollectionId];

    public override void Apply(UndoSession s)
    {
        var c = s.Connection;
        var tx = s.Transaction;
        // The collection has to exist first, because the fields attach to CollectionId and the
        // insert below needs col.TableName.
        var col = RelationalEngine.CreateCollectionCore(c, tx, CollectionId, Name, Icon,
            true, s.Journal, Position);
        // Reuse the prior field identifiers. Titles come back as titles.
        var fields = Fields.Select(f => RelationalEngine.AddFieldCore(c, tx, f.Id, CollectionId,
            f.Name, f.TypeKey, f.Config, f.IsTitle, true, s.Journal, f.Column)).ToList();
        // This runs after every field has been added, so each saved id in Fields has a field to
        // place.
        RelationalEngine.ReorderFieldsCore(c, tx, CollectionId, Fields.Select(f => f.Id).ToList(),
            true, s.Journal);
        // Only fields with a column of their own get a value slot; the insert puts nothing into
        // the other fields.
        var owned = fields.Where(f => f.HasColumn).ToList();
        // The cols and vals arrays must line up by index. With two owned fields they read id,
        // _created_at, _updated_at, _deleted, then the two quoted column names, against @id, @c,
        // @u, @d, @v0, @v1.
        var cols = new[] { "id", "_created_at", "_updated_at", "_deleted" }
            .Concat(owned.Select(f => Naming.Quote(f.ColumnName))).ToArray();
        var vals = new[] { "@id", "@c", "@u", "@d" }
            .Concat(owned.Select((_, i) => "@v" + i)).ToArray();
        // The command is built once and reused for each row. @u stays s.Now for every row, and OR
        // IGNORE leaves any existing row with the same id untouched.
        using var insert = Sql.Cmd(c, $"INSERT OR IGNORE INTO {Naming.Quote(col.TableName)} " +
                                      $"({string.Join(", ", cols)}) " +
                                      $"VALUES ({string.Join(", ", vals)})",
                                   tx, ("@id", null), ("@c", null), ("@u", s.Now), ("@d", 0));
        // The value parameters start as DBNull, so the loop below only has to reassign Value.
        for (var i = 0; i < owned.Count; i++)
            insert.Parameters.AddWithValue("@v" + i, DBNull.Value);
        foreach (var r in Rows)
        {
            insert.Parameters["@id"].Value = r.Id;
            insert.Parameters["@c"].Value = r.CreatedAt;
            insert.Parameters["@d"].Value = r.Deleted ? 1 : 0;
            var forPayload = new Dictionary<string, object?>();
            for (var i = 0; i < owned.Count; i++)
            {
                // A field missing from the saved values gives null, which is stored as SQL NULL
                // and sent as null in the payload.
                var value = r.Values.GetValueOrDefault(owned[i].Id);
                insert.Parameters["@v" + i].Value = value ?? DBNull.Value;
                forPayload[owned[i].Id] = value;
            }

            // The outbox step below runs even when OR IGNORE skipped the insert.
            insert.ExecuteNonQuery();
            // Live rows go out without relations; the rows they pointed at may not be back yet.
            if (!r.Deleted)
                Sql.Outbox(c, tx, "record", "upsert", CollectionId, r.Id,
                    new
                    {
                        id = r.Id,
                        updatedAt = s.Now,
                        values = forPayload,
                        links = new Dictionary<string, List<string>>()
                    });
        }
    }
}

/// <summary>Reinstates a relation with its key column values or its junction pairs.</summary>
internal sealed record RestoreRelationOp(
    Relation Relation,
    string FromName,
    string ToName,
    IReadOnlyList<string> FromOrder,
    IReadOnlyList<string> ToOrder,
    IReadOnlyList<ColumnValue> Keys,
    IReadOnlyList<(string From, string To)> Pairs) : UndoOp
{
    /// <summary>
    /// A self-relation lists the same collection id twice.
    /// </summary>
    public override IEnumerable<string> Collections =>
        [Relation.FromCollectionId, Relation.ToCollectionId];

    public override void Apply(UndoSession s)
    {
        var c = s.Connection;
        var tx = s.Transaction;
        Relation r = Relation;
        // If an endpoint collection was destroyed before this ran, the link can't be recreated.
        if (!Sql.Exists(c, "SELECT 1 FROM _collections WHERE id = @id", tx, ("@id", r.FromCollectionId)) ||
            !Sql.Exists(c, "SELECT 1 FROM _collections WHERE id = @id", tx, ("@id", r.ToCollectionId)))
            return;
        // The link is created before the reorders, so any fields it adds can be placed in
        // FromOrder and ToOrder.
        var link = RelationalEngine.LinkCore(c, tx, r.Id, r.FromCollectionId, r.ToCollectionId,
            r.Cardinality, r.FromFieldId, r.ToFieldId, FromName, ToName, true, s.Journal);
        RelationalEngine.ReorderFieldsCore(c, tx, r.FromCollectionId, FromOrder, true, s.Journal);
        // For a self-relation only FromOrder is applied, since both sides are the same collection.
        if (r.ToCollectionId != r.FromCollectionId)
            RelationalEngine.ReorderFieldsCore(c, tx, r.ToCollectionId, ToOrder, true, s.Journal);
        // When the link has a key column, the saved Keys go back into that column on the From
        // collection; otherwise the pairs go into the junction table.
        if (link.FkColumn is { } fk)
        {
            UndoData.SetColumn(s, r.FromCollectionId, fk, r.FromFieldId, Keys);
        }
        else
        {
            var jt = Naming.Quote(link.JunctionTable!);
            // Pairs that are already present are skipped by OR IGNORE.
            foreach (var (@from, to) in Pairs)
                Sql.Run(c, $"INSERT OR IGNORE INTO {jt}(from_id, to_id) VALUES(@a, @b)", tx,
                    ("@a", @from), ("@b", to));
            // Only source ids that UndoData.Live returns get a timestamp bump and an outbox
            // message.
            var live = UndoData.Live(c, tx, r.FromCollectionId,
                Pairs.Select(p => p.From).Distinct());
            // Pairs (a,x), (a,y) and (b,z), with a and b both live, give two updates and two
            // messages: a links [x, y] and b links [z].
            foreach (var grp in Pairs.Where(p => live.Contains(p.From)).GroupBy(p => p.From))
            {
                // The row's _updated_at is set to the same s.Now that the outbox payload carries
                // as updatedAt.
                Sql.Run(c, $"UPDATE {Naming.Quote(Naming.Table(r.FromCollectionId))} " +
                           "SET _updated_at = @u WHERE id = @id", tx,
                    ("@u", s.Now), ("@id", grp.Key));
                Sql.Outbox(c, tx, "record", "upsert", r.FromCollectionId, grp.Key,
                    new
                    {
                        id = grp.Key,
                        updatedAt = s.Now,
                        values = new Dictionary<string, object?>(),
                        links = new Dictionary<string, List<string>>
                        {
                            [r.Id] = grp.Select(p => p.To).ToList()
                        }
                    });
            }
        }
    }
}
