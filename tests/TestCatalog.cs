using Ixvivik.Data;

// Loc's language is one for the whole process: tests that choose it must not overlap others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvivik.Tests;

/// <summary>A fresh catalog file and the engine parts the host app makes on it.</summary>
internal static class TestCatalog
{
    public static string NewPath() =>
        Path.Combine(Path.GetTempPath(), "ixvivik-tests", Guid.NewGuid().ToString("N") + ".db");

    public static (Database Db, RelationalEngine Engine, RecordRepository Records) Open(string? path = null, UndoHistory? history = null)
    {
        var db = new Database(path ?? NewPath());
        db.Initialize();
        return (db, new RelationalEngine(db, history), new RecordRepository(db, history));
    }
}
