using Microsoft.Data.Sqlite;
using Ixvivik.Core.Localization;

namespace Ixvivik.Data;

/// <summary>Deshacer y rehacer sobre la propia base.</summary>
/// <remarks>
/// Cada paso guarda el diario de operaciones de sus mutaciones. Deshacerlo es
/// aplicar esas operaciones en ixvivik inverso dentro de una transacción; lo que
/// esa aplicación graba en un diario nuevo es el paso del sentido contrario.
/// </remarks>
public sealed class UndoHistory
{
    public const int Limit = 100;

    private readonly Database _db;
    private readonly List<UndoStep> _undo = new();
    private readonly List<UndoStep> _redo = new();
    private readonly object _gate = new();
    private UndoGroup? _group;
    private long _recorded;

    public UndoHistory(Database db) => _db = db;

    /// <summary>Avisa cada vez que el estado cambia: se ha grabado o se ha aplicado algo.</summary>
    public event Action? Changed;

    public bool CanUndo { get { lock (_gate) return _undo.Count > 0; } }
    public bool CanRedo { get { lock (_gate) return _redo.Count > 0; } }

    /// <summary>Pasos grabados; crece con cada cambio nuevo.</summary>
    public long Recorded { get { lock (_gate) return _recorded; } }

    /// <summary>Qué se deshará, para el botón («Deshacer · mover 3 registros»).</summary>
    public string? UndoLabel { get { lock (_gate) return _undo.Count == 0 ? null : _undo[^1].Label; } }
    public string? RedoLabel { get { lock (_gate) return _redo.Count == 0 ? null : _redo[^1].Label; } }

    /// <summary>
    /// Un único paso a ojos del usuario pese a ser varias mutaciones. Los
    /// grupos anidados se suman al exterior sin cerrar nada. No se graba si
    /// no queda nada.
    /// </summary>
    public UndoGroup Group(string? label = null, string? collectionId = null)
    {
        lock (_gate)
        {
            // A nested group returns a new object that does not replace _group and whose Dispose
            // does nothing. Its changes accumulate in the outer group.
            if (_group != null)
                return new UndoGroup(this, nested: true);
            var group = new UndoGroup(this, false) { Label = label, CollectionId = collectionId };
            _group = group;
            return group;
        }
    }

    /// <returns>el paso que se ha deshecho, o null si no había nada</returns>
    public UndoResult? Undo() => Replay(_undo, _redo);

    /// <returns>el paso que se ha rehecho, o null si no había nada</returns>
    public UndoResult? Redo() => Replay(_redo, _undo);

    /// <summary>Olvida los dos sentidos.</summary>
    public void Clear()
    {
        lock (_gate) { _undo.Clear(); _redo.Clear(); }
        Changed?.Invoke();
    }

    internal void Commit(Journal journal, string label, string? collectionId)
    {
        // An empty journal neither clears redo nor raises Changed.
        if (journal.Ops.Count == 0)
            return;
        lock (_gate)
        {
            // Un cambio nuevo descarta lo que se podía rehacer.
            _redo.Clear();
            if (_group is { } group)
            {
                // Inside a group, raw operations are accumulated and compacted only once, at
                // Close.
                group.Ops.AddRange(journal.Ops);
                group.Labels.Add(label);
                group.CollectionId ??= collectionId;
                return;
            }
            Push(_undo, new UndoStep(label, collectionId, Journal.Compact(journal.Ops)));
            _recorded++;
        }
        Changed?.Invoke();
    }

    internal void Close(UndoGroup group)
    {
        lock (_gate)
        {
            // Closing a group that is not the current one, such as a late double Dispose, is
            // ignored.
            if (!ReferenceEquals(_group, group))
                return;
            _group = null;
            if (group.Ops.Count == 0)
                return;
            // Example: a group with no label holding one change takes that change's label. With
            // two or more it uses «varios cambios».
            var label = group.Label ?? (group.Labels.Count == 1 ? group.Labels[0] : Loc.T("varios cambios"));
            Push(_undo, new UndoStep(label, group.CollectionId, Journal.Compact(group.Ops)));
            _recorded++;
        }
        Changed?.Invoke();
    }

    private UndoResult? Replay(List<UndoStep> from, List<UndoStep> to)
    {
        UndoStep step;
        lock (_gate)
        {
            // Nothing is replayed while a group is open, so its mutations cannot mix with those of
            // the replay.
            if (from.Count == 0 || _group != null)
                return null;
            step = from[^1];
            // The step leaves the stack before it is applied. If the replay fails it is not put
            // back and is lost from the history.
            from.RemoveAt(from.Count - 1);
        }

        var journal = new Journal();
        try
        {
            using var c = _db.Open();
            using var tx = c.BeginTransaction();
            // Las claves foráneas se comprueban al confirmar: entre medias
            // puede haber referencias sueltas, y la transacción falla si al
            // final queda alguna.
            Sql.Run(c, "PRAGMA defer_foreign_keys = ON;", tx);
            var session = new UndoSession(c, tx, journal);
            // Las operaciones se aplican al revés de como se grabaron: el
            // último cambio es el primero que cae.
            for (var i = step.Ops.Count - 1; i >= 0; i--)
                step.Ops[i].Apply(session);
            tx.Commit();
        }
        catch
        {
            // Changed is raised before rethrowing, because the step has already left the stack and
            // the UI must update.
            Changed?.Invoke();
            throw;
        }

        lock (_gate)
            Push(to, new UndoStep(step.Label, step.CollectionId, Journal.Compact(journal.Ops)));
        Changed?.Invoke();
        return new UndoResult(step.Label, step.CollectionId);
    }

    private static void Push(List<UndoStep> stack, UndoStep step)
    {
        // Steps with no operations are discarded so they never show up as something to undo.
        if (step.Ops.Count == 0)
            return;
        stack.Add(step);
        // Once past Limit the oldest step is dropped. Example: the 101st push removes the first
        // one.
        if (stack.Count > Limit)
            stack.RemoveAt(0);
    }
}

/// <summary>Lo que se ha deshecho o rehecho.</summary>
public sealed record UndoResult(string Label, string? CollectionId);

/// <summary>Un mismo paso: todo lo que se grabe mientras viva cae en él y al cerrarlo queda uno solo en la pila.</summary>
public sealed class UndoGroup : IDisposable
{
    private readonly UndoHistory _history;
    private readonly bool _nested;

    internal List<UndoOp> Ops { get; } = new();
    internal List<string> Labels { get; } = new();

    internal UndoGroup(UndoHistory history, bool nested)
    {
        _history = history;
        _nested = nested;
    }

    /// <summary>Etiqueta del paso. Si falta, la del único cambio o «varios cambios».</summary>
    public string? Label { get; set; }

    /// <summary>Cambios grabados en el grupo.</summary>
    public int Count => Labels.Count;

    /// <summary>Colección a la que pertenece el paso.</summary>
    public string? CollectionId { get; set; }

    public void Dispose()
    {
        if (!_nested)
            _history.Close(this);
    }
}
