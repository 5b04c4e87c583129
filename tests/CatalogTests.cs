/*
 * Seeds a new catalog and checks that it holds six orders, each showing a linked client name. It
 * then opens the same file again and seeds a second time, and checks that this adds neither
 * collections nor orders.
 */
using Ixvivik.Core.Schema;
using Ixvivik.Data;

namespace Ixvivik.Tests;

public class CatalogTests
{
    [Fact]
    public void InitializeAndSeed_ListOrdersWithClientLink_AndSecondRunChangesNothing()
    {
        var path = TestCatalog.NewPath();
        var (db, engine, records) = TestCatalog.Open(path);
        DemoSeeder.SeedIfEmpty(engine, records);

        var schema = engine.LoadSchema();
        var orders = schema.Collections.Values.Single(c => c.Name == "Pedidos");
        var client = orders.Fields.Single(f => f.Name == "Cliente");
        var rows = records.List(schema, orders);
        Assert.Equal(6, rows.Count);
        Assert.Contains(rows, r => r.Display[client.Id] == "Ana Torres");
        Assert.All(rows, r => Assert.NotEqual("", r.Display[client.Id]));

        // The second Open on the same path reads what the first connection wrote, so SeedIfEmpty
        // finds data and must leave it as it is.
        var (db2, engine2, records2) = TestCatalog.Open(path);
        DemoSeeder.SeedIfEmpty(engine2, records2);
        var again = engine2.LoadSchema();
        Assert.Equal(2, again.Collections.Count);
        Assert.Equal(6, records2.List(again, again.Collections[orders.Id]).Count);
    }
}
