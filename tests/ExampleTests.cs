/*
 * Runs the built example program twice as a separate dotnet process against one catalog file and
 * checks what it prints. The first run must show the seeded data, the imported CSV row, the report
 * and a finished sync pass; the second run must list the seeded client only once, proving nothing
 * was seeded again.
 */
using System.Diagnostics;

namespace Ixvivik.Tests;

public class ExampleTests
{
    [Fact]
    public async Task Example_SeedsOnce_ImportsACsv_ReportsAndSyncs()
    {
        var catalog = TestCatalog.NewPath();
        var csv = TestImport.Write(".csv", "Nombre,Rubro\nMaderas Sur,Madera\n");
        var first = await Run(catalog, csv);
        Assert.Contains("Ana Torres", first);
        Assert.Contains("Maderas Sur", first);
        Assert.Contains("  Pendiente: $", first);
        Assert.Contains("Sync: Idle Conectado · sincronizado", first);

        var second = await Run(catalog);
        Assert.Single(second.Split('\n'), l => l.Contains("Ana Torres  —"));
    }

    private static async Task<string> Run(params string[] args)
    {
        // The example's assembly is expected in the same output folder as the test assembly.
        var exe = Path.Combine(AppContext.BaseDirectory, "Ixvivik.Example.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(exe);
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // All output is read before waiting for exit, so a full output pipe cannot stall the child
        // process.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
