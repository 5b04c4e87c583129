// The host app's part, and no more: opens a catalog, seeds it, imports a sheet, runs a report and
// one sync pass with the stand-in sync server.
//   dotnet run --project example -- <catalog.db> [sheet.xlsx|sheet.csv]
using Ixvivik.Core.Blocks;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Schema;
using Ixvivik.Data;
using Ixvivik.Example;
using Ixvivik.Sync;
using Ixvivik.Sync.Stubs;

// With no catalog path the program prints its usage line and exits with code 1 before any database
// is opened.
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- <catalog.db> [sheet.xlsx|sheet.csv]");
    return 1;
}

// The engine, the record repository and the importer are built over the same Database and the same
// UndoHistory, so edits made through any of them land in one history.
var db = new Database(args[0]);
db.Initialize();
var history = new UndoHistory(db);
var engine = new RelationalEngine(db, history);
var records = new RecordRepository(db, history);
var import = new ImportService(db, history);
var store = new SyncStore(db);
var sync = new SyncService(store, engine, records, new InMemorySyncServer());

// The free plan's limits stay in force unless the sync server reports a plan date not yet passed.
DateTime? planUntil = null;
sync.PlanReceived += until => planUntil = until;
// One PlanLimits object is shared by the engine, the records and the import. Its callback reads
// planUntil on every check, so a date that arrives later through PlanReceived takes effect without
// rebuilding anything. The callback answers true, meaning the limits apply, when there is no date
// or the date is not after now.
engine.Limits = records.Limits = import.Limits = new PlanLimits(() => planUntil is not { } until || until <= DateTime.Now);

DemoSeeder.SeedIfEmpty(engine, records);
var schema = engine.LoadSchema();
foreach (var collection in schema.Collections.Values)
    Print(collection);

if (args.Length > 1)
{
    var outcome = SheetImport.Run(import, args[1], Path.GetFileNameWithoutExtension(args[1]));
    Console.WriteLine(outcome is null ? $"Nothing to import in {args[1]}" : $"Imported {outcome.RowsImported} rows from {args[1]}");
    // The schema is reloaded because the import added collections, and the snapshot taken before
    // it would not hold their ids.
    schema = engine.LoadSchema();
    foreach (var created in outcome?.Collections ?? [])
        Print(schema.Collections[created.Id]);
}

// Names go through Loc.T, so the collection and its fields are found under the names they carry in
// the current language; First throws if none matches.
var orders = schema.Collections.Values.First(c => c.Name == Loc.T("Pedidos"));
var report = new BlockPipeline
{
    CollectionId = orders.Id,
    Blocks =
    {
        new GroupByBlock { FieldId = orders.Fields.First(f => f.Name == Loc.T("Estado")).Id },
        new AggregateBlock { Function = AggregateFunction.Sum, FieldId = orders.Fields.First(f => f.Name == Loc.T("Monto")).Id },
    },
}.Compile(schema);
Console.WriteLine($"{Loc.T("Monto")} by {Loc.T("Estado")}:");
// A pipeline that does not compile prints its error messages in place of result lines.
foreach (var line in report.IsValid ? new BlockRunner(db).Run(report).Select(r => $"  {r.Label}: {r.Value}") : report.Errors)
    Console.WriteLine(line);

// A new link uses upload: true, which queues the whole local catalog for the first pass.
if (store.AccountId is null)
    store.LinkAccount("example", "example@localhost", upload: true);
var passed = new TaskCompletionSource();
sync.StatusChanged += (state, text) =>
{
    Console.WriteLine($"Sync: {state} {text}");
    // The first status other than Syncing ends the wait, whether the pass succeeded or not;
    // TrySetResult ignores the calls made by later passes.
    if (state != SyncState.Syncing) passed.TrySetResult();
};
// The worker is disposed when the block ends, right after the first pass reports, so the program
// exits instead of waiting for the five-minute interval.
await using (var worker = new SyncBackgroundWorker(sync, TimeSpan.FromMinutes(5)))
{
    worker.Start();
    await passed.Task;
}
return 0;

// Print reads the schema variable as it is at the moment of the call, so rows listed after the
// import use the reloaded schema.
void Print(Collection collection)
{
    Console.WriteLine($"{collection.Icon} {collection.Name}");
    foreach (var row in records.List(schema, collection))
        Console.WriteLine($"  {RecordText.Title(collection, row)}  —  {RecordText.Summary(collection, row)}");
}
