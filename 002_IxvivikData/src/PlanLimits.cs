using Ixvivik.Core.Localization;

namespace Ixvivik.Data;

/// <summary>
/// El plan gratuito llega hasta tres colecciones y trescientos registros cada una. Los importes no
/// caben en ninguno: son cientos o miles, en tres o cuatro hojas, y el host mira la planilla
/// hoja por hoja contra este dial antes de crear nada. Que se frene al primero y se lleve lo que
/// pasó de largo no sirve: el usuario corrige y aprieta importar otra vez.
/// </summary>
public sealed class PlanLimits
{
    public const int MaxCollections = 3;
    public const int MaxRecords = 300;

    private readonly Func<bool> _applies;

    public PlanLimits(Func<bool> applies) => _applies = applies;

    /// <summary>Si el límite aplica ahora.</summary>
    public bool Applies => _applies();

    public void CheckCollections(int existing, int adding = 1)
    {
        // Zero or negative additions never throw, even when the limit already applies and is
        // exceeded.
        if (adding <= 0 || !Applies) return;
        // With 3 existing, adding 1 gives 4, which is over 3, so it throws. With 2 existing it is
        // fine.
        if (existing + adding > MaxCollections)
            throw new PlanLimitException(Loc.F("El plan gratuito llega hasta {0} colecciones. Con Forja Pro no hay límites.", MaxCollections));
    }

    public void CheckRecords(string collection, int existing, int adding)
    {
        // Reaching exactly 300 is allowed. 290 existing plus 10 passes, and plus 11 throws.
        if (adding <= 0 || !Applies || existing + adding <= MaxRecords) return;
        // The message depends on whether the collection is already full. If it is not, the message
        // says how much room remains.
        throw new PlanLimitException(existing >= MaxRecords
            ? Loc.F("«{0}» llegó a {1} registros, el máximo del plan gratuito. Con Forja Pro no hay límites.", collection, MaxRecords)
            : Loc.F("El plan gratuito llega hasta {0} registros por colección: en «{1}» entran {2} más. Con Forja Pro no hay límites.",
                MaxRecords, collection, MaxRecords - existing));
    }

    public void CheckImport(string collection, int rows)
    {
        // CheckImport looks only at the row count of a single sheet. It does not count existing
        // records or collections.
        if (!Applies || rows <= MaxRecords) return;
        throw new PlanLimitException(Loc.F(
            "«{0}» tiene {1:N0} filas y el plan gratuito llega hasta {2} registros por colección. Con Forja Pro no hay límites.",
            collection, rows, MaxRecords));
    }
}

/// <summary>Se crea antes de escribir nada: lo que se dice, y nada más.</summary>
public sealed class PlanLimitException(string message) : InvalidOperationException(message);
