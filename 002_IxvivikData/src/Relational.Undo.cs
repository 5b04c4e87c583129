using Microsoft.Data.Sqlite;
using Ixvivik.Core;

namespace Ixvivik.Data;

// ── The undo journal and the inverse operations ──
//
// A mutator records inverse operations into a Journal while it runs;
// the journaled ops form one undo step on its collection's stack.
// Undo/redo replay the journaled ops inside their own step, and the
// replay's captures form the inverse step, so undoing a cascade
// redoes that cascade.

/// <summary>One undo step: the gesture's Label and the collection it
/// targets (the per-collection stacks).</summary>
internal sealed record UndoStep(string Label, string CollectionId,
    IReadOnlyList<UndoOp> Ops);

/// <summary>Everything one gesture's inverse needs: the operations,
/// in apply order.</summary>
internal sealed class Journal
{
    /// <summary>The step's operations, in apply order. Each apply may
    /// capture further inverse operations into this journal.</summary>
    public List<UndoOp> Ops { get; } = new();

    /// <summary>Add op.</summary>
    public void Add(UndoOp op) => Ops.Add(op);

    /// <summary>Drop the operations the step journaled for a
    /// collection it also deletes: every op other than a collection
    /// deletion that touches a deleted collection is left out. Without
    /// a collection deletion the operations are returned as they
    /// are.</summary>
    public static List<UndoOp> Compact(IReadOnlyList<UndoOp> ops)
    {
        // Collect every collection the step deletes. A step with a DeleteCollectionOp for "c1" and
        // a RenameFieldOp on "c1" keeps only the deletion, since replaying the rename against a
        // removed collection has nothing to act on.
        var removed = ops.OfType<DeleteCollectionOp>().Select(o => o.CollectionId).ToHashSet();
        // The deletions themselves are always kept, and ops on other collections keep their
        // relative order. An empty ops list yields an empty list either way, and the result is
        // always a new list, never the input.
        return removed.Count == 0
            ? ops.ToList()
            : ops.Where(o => o is DeleteCollectionOp || !o.Collections.Any(removed.Contains)).ToList();
    }
}

/// <summary>A step's apply context: one connection and transaction
/// serving the whole replay (undo and redo both), and the journal the
/// replay records into.</summary>
internal sealed class UndoSession(SqliteConnection connection, SqliteTransaction transaction, Journal journal)
{
    /// <summary>Apply connection.</summary>
    public SqliteConnection Connection { get; } = connection;
    /// <summary>Apply transaction.</summary>
    public SqliteTransaction Transaction { get; } = transaction;
    /// <summary>The step's journal.</summary>
    public Journal Journal { get; } = journal;

    /// <summary>The timestamp shared by the whole replay, taken when
    /// the session is created.</summary>
    public string Now { get; } = Sql.Now();
}

/// <summary>
/// An inverse operation, captured at the mutation site while the
/// change is still known. Applying one restores (part of) the
/// pre-image and itself journals whatever it changed.</summary>
internal abstract record UndoOp
{
    /// <summary>
    /// Runs inside the session's single transaction. Whatever it changes is journaled into
    /// s.Journal, and that journal becomes the opposite step, so undo of this op is redo of it.
    /// </summary>
    public abstract void Apply(UndoSession s);

    /// <summary>The collections this op touches.</summary>
    public abstract IEnumerable<string> Collections { get; }
}


/// <summary>Remove a collection.</summary>
internal sealed record DeleteCollectionOp(string CollectionId) : UndoOp
{
    /// <summary>
    /// One collection per op, which is what Compact matches against the deleted set.
    /// </summary>
    public override IEnumerable<string> Collections => [CollectionId];

    /// <summary>
    /// Passes the session journal so the rows removed by the deletion are captured as the inverse,
    /// letting redo bring back the whole cascade.
    /// </summary>
    public override void Apply(UndoSession s) =>
        RelationalEngine.DeleteCollectionCore(s.Connection, s.Transaction, CollectionId, true, s.Journal);
}

/// <summary>Rename a collection. Inverse: rename back.</summary>
internal sealed record RenameCollectionOp(string CollectionId, string Name) : UndoOp
{
    /// <summary>
    /// Scoped to its collection so a deletion in the same step drops this rename.
    /// </summary>
    public override IEnumerable<string> Collections => [CollectionId];

    public override void Apply(UndoSession s) =>
        RelationalEngine.RenameCollectionCore(s.Connection, s.Transaction, CollectionId, Name, true, s.Journal);
}

/// <summary>Remove a field.</summary>
internal sealed record DeleteFieldOp(string FieldId, string CollectionId) : UndoOp
{
    /// <summary>
    /// CollectionId is carried only for scoping; the delete itself is addressed by FieldId alone.
    /// </summary>
    public override IEnumerable<string> Collections => [CollectionId];

    public override void Apply(UndoSession s) =>
        RelationalEngine.DeleteFieldCore(s.Connection, s.Transaction, FieldId, true, s.Journal);
}

/// <summary>Rename a field. Inverse: rename back.</summary>
internal sealed record RenameFieldOp(string FieldId, string CollectionId, string Name) : UndoOp
{
    public override IEnumerable<string> Collections => [CollectionId];

    /// <summary>
    /// The journal receives the name being replaced, so replaying the inverse renames back again.
    /// </summary>
    public override void Apply(UndoSession s) =>
        RelationalEngine.RenameFieldCore(s.Connection, s.Transaction, FieldId, Name, true, s.Journal);
}

/// <summary>Change the title field.</summary>
internal sealed record SetTitleOp(string FieldId, string CollectionId) : UndoOp
{
    /// <summary>
    /// Keyed by collection for Compact even though the apply only needs the field.
    /// </summary>
    public override IEnumerable<string> Collections => [CollectionId];

    public override void Apply(UndoSession s) =>
        RelationalEngine.SetTitleCore(s.Connection, s.Transaction, FieldId, true, s.Journal);
}

/// <summary>Change a field's options. Inverse: set the previous options.</summary>
internal sealed record SetOptionsOp(string FieldId, string CollectionId, IReadOnlyList<string> Options) : UndoOp
{
    public override IEnumerable<string> Collections => [CollectionId];

    /// <summary>
    /// Options are applied as a whole list, and the list being replaced is what gets journaled.
    /// </summary>
    public override void Apply(UndoSession s) =>
        RelationalEngine.SetOptionsCore(s.Connection, s.Transaction, FieldId, Options, true, s.Journal);
}

/// <summary>Change a field's formula configuration. Inverse: restore
/// the previous stored configuration.</summary>
internal sealed record SetFormulaOp(string FieldId, string CollectionId, string? TypeKey, string Config) : UndoOp
{
    public override IEnumerable<string> Collections => [CollectionId];

    /// <summary>
    /// A null TypeKey is passed through as is; Config is restored exactly as it was stored.
    /// </summary>
    public override void Apply(UndoSession s) =>
        RelationalEngine.SetFormulaCore(s.Connection, s.Transaction, FieldId, TypeKey, Config, true, s.Journal);
}
