/*
 * Runs two simulated devices against one in-memory sync server. It checks that after seeding,
 * record edits, an import, an undone deletion and conflicting link edits, both devices end with
 * identical snapshots. It also checks that the background worker carries a change across and stops
 * on dispose. Each Device owns its own catalog file and engine parts, and the devices meet only
 * through the shared server. Passes are driven by RunOnceAsync or by the worker's TriggerNow.
 */
using Ixvivik.Core.Import;
using Ixvivik.Core.Schema;
using Ixvivik.Data;
using Ixvivik.Sync;
using Ixvivik.Sync.Stubs;

namespace Ixvivik.Tests;

public class SyncTests
{
    /// <summary>One device: its catalog, the engine parts on it and a SyncService to the server.</summary>
    internal sealed class Device
    {
        public readonly Database Db;
        public readonly UndoHistory History;
        public readonly RelationalEngine Engine;
        public readonly RecordRepository Records;
        public readonly SyncStore Store;
        public readonly SyncService Sync;

        /// <summary>
        /// The engine and the repository share one UndoHistory, so History.Undo covers schema and
        /// record changes alike.
        /// </summary>
        public Device(ISyncTransport server)
        {
            Db = new Database(TestCatalog.NewPath());
            Db.Initialize();
            History = new UndoHistory(Db);
            Engine = new RelationalEngine(Db, History);
            Records = new RecordRepository(Db, History);
            Store = new SyncStore(Db);
            Sync = new SyncService(Store, Engine, Records, server);
        }

        /// <summary>Every collection with its fields and the display text of its records.</summary>
        public string Snapshot()
        {
            // Collections are sorted by name and record lines with Order, so two devices compare
            // equal whatever order their lists come in; a missing display value joins as empty.
            var schema = Engine.LoadSchema();
            return string.Join("\n", schema.Collections.Values.OrderBy(c => c.Name).Select(c =>
                c.Name + ": " + string.Join(", ", c.Fields.Select(f => f.Name)) + "\n  "
                + string.Join("\n  ", Records.List(schema, c)
                    .Select(r => string.Join(" | ", c.Fields.Select(f => r.Display.GetValueOrDefault(f.Id))))
                    .Order())));
        }
    }

    [Fact]
    public async Task TwoDevices_EndWithTheSameData_AfterSeedEditImportAndUndo()
    {
        var server = new InMemorySyncServer();
        var a = new Device(server);
        var b = new Device(server);
        DemoSeeder.SeedIfEmpty(a.Engine, a.Records);
        // A is linked with upload set after seeding and runs its pass first; B links afterwards
        // with upload off and runs next.
        a.Store.LinkAccount("acc", "ana@example.com", upload: true);
        Assert.True(await a.Sync.RunOnceAsync(default));

        var seen = new List<(SyncState, string)>();
        b.Sync.StatusChanged += (state, text) => seen.Add((state, text));
        b.Store.LinkAccount("acc", "ana@example.com", upload: false);
        Assert.True(await b.Sync.RunOnceAsync(default));
        Assert.Equal(SyncState.Syncing, seen[0].Item1);
        Assert.Equal(SyncState.Idle, seen[^1].Item1);
        Assert.StartsWith("Conectado · sincronizado", seen[^1].Item2);
        Assert.Contains("Ana Torres", b.Snapshot());
        Assert.Equal(a.Snapshot(), b.Snapshot());

        // A record edit, an import and the undo of a collection deletion.
        var schema = a.Engine.LoadSchema();
        var clients = schema.Collections.Values.Single(c => c.Name == "Clientes");
        var ana = a.Records.List(schema, clients).Single(r => r.Display[clients.TitleField.Id] == "Ana Torres");
        ana.Values[clients.TitleField.Id] = "Ana María Torres";
        a.Records.Save(clients, ana);
        TestImport.Csv(new ImportService(a.Db, a.History), "Proveedores", "Nombre,Rubro\nMaderas Sur,Madera\nMetales Norte,Metal\n");
        // Deleting and then undoing should leave Clientes in place on both devices.
        a.Engine.DeleteCollection(clients.Id);
        a.History.Undo();

        // A pushes, then B pulls.
        await a.Sync.RunOnceAsync(default);
        await b.Sync.RunOnceAsync(default);
        Assert.Contains("Ana María Torres", b.Snapshot());
        Assert.Contains("Maderas Sur", b.Snapshot());
        Assert.Equal(a.Snapshot(), b.Snapshot());

        // Both devices relink one order; the older edit, pulled last by B, does not undo B's.
        var orders = schema.Collections.Values.Single(c => c.Name == "Pedidos");
        var seenBy = a.Engine.LinkCollections(orders.Id, clients.Id, Cardinality.ManyToMany, "Vistos por", "Vio").FromFieldId;
        await a.Sync.RunOnceAsync(default);
        await b.Sync.RunOnceAsync(default);
        // Each device points the same first order at a different client; the short delay makes A's
        // edit older than B's.
        foreach (var (device, client) in new[] { (a, "Ana María Torres"), (b, "Bruno Díaz") })
        {
            schema = device.Engine.LoadSchema();
            var order = device.Records.List(schema, schema.Collections[orders.Id]).First();
            order.LinkIds[seenBy] = [device.Records.List(schema, schema.Collections[clients.Id]).Single(r => r.Display[clients.TitleField.Id] == client).Id];
            device.Records.Save(schema.Collections[orders.Id], order);
            await Task.Delay(5);
        }
        // A pushes its edit, B pushes its newer one and pulls A's, and A then pulls B's; after
        // that the snapshots must match.
        await a.Sync.RunOnceAsync(default);
        await b.Sync.RunOnceAsync(default);
        await a.Sync.RunOnceAsync(default);
        Assert.Equal(a.Snapshot(), b.Snapshot());
    }

    [Fact]
    public async Task BackgroundWorker_CarriesAChangeToTheOtherDevice_AndStopsOnDispose()
    {
        var server = new InMemorySyncServer();
        var a = new Device(server);
        var b = new Device(server);
        a.Store.LinkAccount("acc", "ana@example.com", upload: true);
        b.Store.LinkAccount("acc", "ana@example.com", upload: false);
        var arrived = new TaskCompletionSource();
        // TrySetResult ignores later events, so several applied batches do not throw.
        b.Sync.RemoteChangesApplied += () => arrived.TrySetResult();

        // A five-minute interval keeps timed passes out of the test, so only TriggerNow starts
        // them.
        var workerA = new SyncBackgroundWorker(a.Sync, TimeSpan.FromMinutes(5));
        var workerB = new SyncBackgroundWorker(b.Sync, TimeSpan.FromMinutes(5));
        workerA.Start();
        workerB.Start();
        a.Engine.CreateCollection("Notas");
        workerA.TriggerNow();
        // The delay gives A's triggered pass time to push before B's pass pulls; the wait below
        // fails after twenty seconds.
        await Task.Delay(500);
        workerB.TriggerNow();
        await arrived.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Contains(b.Engine.LoadSchema().Collections.Values, c => c.Name == "Notas");

        // Disposal must finish within ten seconds or WaitAsync throws, which is how the test
        // detects a worker that does not stop.
        await workerA.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        await workerB.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
    }
}
