using Ixvivik.Core.Schema;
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

    /// <summary>A new catalog with the demo seeded, its schema and one of its collections by name.</summary>
    public static (Database Db, RelationalEngine Engine, RecordRepository Records, SchemaModel Schema, Collection Collection) Demo(string collection)
    {
        var (db, engine, records) = Open();
        DemoSeeder.SeedIfEmpty(engine, records);
        var schema = engine.LoadSchema();
        return (db, engine, records, schema, schema.Collections.Values.Single(c => c.Name == collection));
    }
}
