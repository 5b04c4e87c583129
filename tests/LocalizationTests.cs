/*
 * Switches the process-wide language to English, seeds the demo catalog and checks that collection
 * names, a plan-limit message, a duplicate-name error and a long date come out in English, then
 * switches to Spanish and checks that the same error and date come back in Spanish.
 */
using Ixvivik.Core.Localization;
using Ixvivik.Data;

namespace Ixvivik.Tests;

public class LocalizationTests
{
    [Fact]
    public void English_TranslatesTheEnginesTexts_AndSpanishComesBackUnchanged()
    {
        // The finally puts Spanish back even when an assertion fails, because the other tests
        // expect Spanish messages.
        try
        {
            Loc.Use("en");
            var (db, engine, records) = TestCatalog.Open();
            DemoSeeder.SeedIfEmpty(engine, records);
            Assert.Equal(["Clients", "Orders"], engine.LoadSchema().Collections.Values.Select(c => c.Name).Order());
            var limits = new PlanLimits(() => true);
            Assert.Equal("The free plan allows up to 3 collections. Forja Pro has no limits.",
                Assert.Throws<PlanLimitException>(() => limits.CheckCollections(3)).Message);
            Assert.Equal("A collection with that name already exists.",
                Assert.Throws<InvalidOperationException>(() => engine.CreateCollection("Orders")).Message);
            Assert.Equal("Tuesday, March 3, 10:42", When.Text(new DateTime(2026, 3, 3, 10, 42, 0), true, new DateTime(2026, 3, 10)));

            Loc.Use("es");
            Assert.Equal("Ya existe una colección con ese nombre.",
                Assert.Throws<InvalidOperationException>(() => engine.CreateCollection("Orders")).Message);
            Assert.Equal("Martes 3 de marzo, 10:42", When.Text(new DateTime(2026, 3, 3, 10, 42, 0), true, new DateTime(2026, 3, 10)));
        }
        finally { Loc.Use("es"); }
    }
}
