/*
 * Seeds an empty catalog with a demo: a clients collection, an orders collection with currency,
 * date, choice and boolean fields, and a many-to-one link from orders to clients. Collections and
 * fields are created through the engine first, then the schema is reloaded, and the local helpers
 * save records that look fields up by their localized names.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Data;

/// <summary>
/// Semilla de demostración: un catálogo pequeño pero completo en
/// modelo — dos colecciones reales enlazadas, búsqueda inversa incluida.
/// Solo corre sobre un catálogo sin colecciones.
/// </summary>
public static class DemoSeeder
{
    public static void SeedIfEmpty(RelationalEngine engine, RecordRepository records)
    {
        // Any existing collection stops the seeding, so running it again on a seeded catalog adds
        // nothing.
        if (engine.LoadSchema().Collections.Count > 0)
            return;

        // The status labels are translated once and reused both as the choice options and as the
        // stored order values, so the saved values match an option.
        var pending = Loc.T("Pendiente");
        var inProgress = Loc.T("En curso");
        var delivered = Loc.T("Entregado");

        var clients = engine.CreateCollection(Loc.T("Clientes"), "◈", Loc.T("Nombre"));
        engine.AddField(clients.Id, Loc.T("Correo"), "email", null);
        engine.AddField(clients.Id, Loc.T("Ciudad"), "text", null);

        var orders = engine.CreateCollection(Loc.T("Pedidos"), "▣", Loc.T("Concepto"));
        engine.AddField(orders.Id, Loc.T("Monto"), "currency",
            JsonSerializer.Serialize(new { symbol = "$" }));
        engine.AddField(orders.Id, Loc.T("Entrega"), "date", null);
        engine.AddField(orders.Id, Loc.T("Estado"), "choice",
            JsonSerializer.Serialize(new { options = new[] { pending, inProgress, delivered } }));
        engine.AddField(orders.Id, Loc.T("Pagado"), "boolean", null);
        engine.LinkCollections(orders.Id, clients.Id, Cardinality.ManyToOne,
            Loc.T("Cliente"), Loc.T("Pedidos"));

        // Read after every field and the link are added, so the collection objects used below list
        // them for FieldId and the link lookup.
        var schema = engine.LoadSchema();
        var cli = schema.Collections[clients.Id];
        var ped = schema.Collections[orders.Id];

        string Client(string name, string email, string city)
        {
            // The id is created here rather than left to Save so it can be returned and stored in
            // orders' link field.
            var id = Naming.NewId();
            records.Save(cli, new RecordRow
            {
                Id = id,
                Values =
                {
                    [cli.TitleField.Id] = name,
                    [FieldId(cli, Loc.T("Correo"))] = email,
                    [FieldId(cli, Loc.T("Ciudad"))] = city,
                },
            });
            return id;
        }

        // inDays shifts the delivery date from today; the date is written as invariant yyyy-MM-dd
        // text, so -3 gives three days ago. Paid is stored as 1 or 0.
        void Order(string concept, long cents, int inDays, string status,
            bool paid, string clientId) => records.Save(ped, new RecordRow
            {
                Values =
                {
                    [ped.TitleField.Id] = concept,
                    [FieldId(ped, Loc.T("Monto"))] = cents,
                    [FieldId(ped, Loc.T("Entrega"))] = DateTime.Today.AddDays(inDays)
                        .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    [FieldId(ped, Loc.T("Estado"))] = status,
                    [FieldId(ped, Loc.T("Pagado"))] = paid ? 1L : 0L,
                    [ped.Fields.First(f => f.Link is { Reverse: false }).Id] = clientId,
                },
            });

        var ana = Client("Ana Torres", "ana@estudiotorres.example", "Rosario");
        var bruno = Client("Bruno Díaz", "bruno@diazmuebles.example", "Santa Fe");
        var camila = Client("Camila Ruiz", "camila@ruiz.example", "Córdoba");

        Order(Loc.T("Mesa de roble 180 cm"), 12_500_000, 12, pending, false, ana);
        Order(Loc.T("Herrajes de cobre (lote)"), 3_845_000, 5, inProgress, true, ana);
        Order(Loc.T("Estantería modular"), 9_490_000, 9, inProgress, false, bruno);
        Order(Loc.T("Silla de taller x4"), 6_120_000, -3, delivered, true, bruno);
        Order(Loc.T("Lámpara de bronce"), 2_780_000, 2, pending, true, camila);
        Order(Loc.T("Banco de trabajo"), 14_300_000, -10, delivered, true, camila);
    }

    /// <summary>
    /// Matches on the translated name, so it must receive the same Loc.T text passed to AddField;
    /// First throws when no field matches.
    /// </summary>
    private static string FieldId(Collection collection, string fieldName)
        => collection.Fields.First(f => f.Name == fieldName).Id;
}
