using System.Text.Json;

namespace Ixvivik.Services;

// Split-туннель: ВСЕ / СПИСОК-«только эти» / КРОМЕ-«все, кроме них».

public sealed record RoutingPrefs
{
    /// <summary>
    /// No range check here; values other than 0, 1 and 2 are stored as given.
    /// </summary>
    public int Mode { get; init; }            // 0 TUNEL ВСЕГО, 1 ТОЛЬКО, 2 КРОМЕ
    public string[] Apps { get; init; } = Array.Empty<string>();   // имена exe, без пути

    /// <summary>
    /// A new instance on each access: mode 0, no apps.
    /// </summary>
    public static RoutingPrefs Default => new();
}

/// <summary>The values of <see cref="RoutingPrefs.Mode"/>.</summary>
public static class RoutingMode
{
    public const int Off = 0;        // ВСЕ через туннель
    public const int Whitelist = 1;  // ТОЛЬКО эти
    public const int Direct = 2;     // КРОМЕ этих
}
