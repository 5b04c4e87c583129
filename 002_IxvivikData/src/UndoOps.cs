using Microsoft.Data.Sqlite;
using Ixvivik.Core.Schema;

namespace Ixvivik.Data;

/// <summary>Reverses a field reorder by replaying the previous order.</summary>
internal sealed record ReorderOp(string CollectionId, IReadOnlyList<string> FieldIds) : UndoOp
{
    public override IEnumerable<string> Collections => [CollectionId];

    public override void Apply(UndoSession s) =>
        RelationalEngine.ReorderFieldsCore(s.Connection, s.Transaction, CollectionId,
            FieldIds, true, s.Journal);
}

/// <summary>
/// Reverses a field type change: switches the field back to <paramref name="TypeKey"/> / <paramref name="Config"/>
/// and, when the change was applied, replaces the column's values with <paramref name="Values"/>.
/// </summary>
internal sealed record ChangeTypeOp(string FieldId, string CollectionId, string TypeKey, string? Config, string Column, IReadOnlyList<ColumnValue> Values) : UndoOp
{
    public override IEnumerable<string> Collections => [CollectionId];

    public override void Apply(UndoSession s)
    {
        // Stored values are put back only when the type change reports it was applied; otherwise
        // the column keeps its current values.
        if (RelationalEngine.ChangeTypeCore(s.Connection, s.Transaction, FieldId, TypeKey, Config, Column,
            true, s.Journal))
            UndoData.SetColumn(s, CollectionId, Column, FieldId, Values);
    }
}

/// <summary>
/// Identity of a field for re-creating it (undoing a field deletion keeps the id).
/// A field's place in the collection is the order stored with the op, not part of the identity: undo re-creates the
/// field and then reorders the whole collection back to that order.
/// </summary>
internal sealed record FieldState(string Id, string Name, string TypeKey, string? Config, bool IsTitle, string? Column = null);

/// <summary>Re-creates a deleted field with its old id, restores its column and its exact place in the order, and re-sets those values on each record.</summary>
internal sealed record RestoreFieldOp(string CollectionId, FieldState Field, IReadOnlyList<string> Order, IReadOnlyList<ColumnValue> Values) : UndoOp
{
    public override IEnumerable<string> Collections => [CollectionId];

    public override void Apply(UndoSession s)
    {
        var cn = s.Connection; var tx = s.Transaction;
        // If the collection no longer exists the op does nothing, so undo of a field deletion
        // inside a since-deleted collection is skipped rather than failing.
        if (!Sql.Exists(cn, "SELECT 1 FROM _collections WHERE id = @id", tx, [("@id", CollectionId)])) return;
        var f = RelationalEngine.AddFieldCore(cn, tx, Field.Id, CollectionId, Field.Name, Field.TypeKey, Field.Config, Field.IsTitle, true, s.Journal, Field.Column);
        // Reorder runs after the add because the re-created field starts at whatever place the add
        // gives it; replaying the stored order puts it back in its exact slot.
        RelationalEngine.ReorderFieldsCore(cn, tx, CollectionId, Order, true, s.Journal);
        // Values are written only when the restored field has a column; a field without one has no
        // per-record values to set.
        if (f.ColumnName is { } col) UndoData.SetColumn(s, CollectionId, col, Field.Id, Values);
    }
}

/// <summary>A record-level column value snapshot.</summary>
internal sealed record ColumnValue(string RecordId, object? Value, bool Deleted);
