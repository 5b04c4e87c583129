/*
 * Keeps a per-user folder under local application data, created once when the class is first used,
 * and reads or writes small files there on each access: a plain-text access code, a JSON map from
 * network key to the last path that proved delivery, and JSON routing preferences. Code, PathMem
 * and Routing cache nothing between accesses.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Ixvivik.Services;

/// <summary>Local storage under %LOCALAPPDATA%\Ixvivik: access code, path memory
/// and routing preferences.</summary>
public static class IxvivikStore
{
    public static string DataDir { get; }

    static IxvivikStore()
    {
        DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixvivik");
        Directory.CreateDirectory(DataDir);
    }

    public static string WorkDir => Path.Combine(DataDir, "core");
    private static string CodeFile => Path.Combine(DataDir, "code.txt");
    private static string RoutingFile => Path.Combine(DataDir, "routing.json");

    public static string? Code
    {
        // A missing file gives null, and the stored text is trimmed.
        get => File.Exists(CodeFile) ? File.ReadAllText(CodeFile).Trim() : null;
        set
        {
            // Setting null deletes the file.
            if (value == null) { if (File.Exists(CodeFile)) File.Delete(CodeFile); }
            else File.WriteAllText(CodeFile, value);
        }
    }

    /// <summary>Путь, доказавший доставку, — на ключ сети.</summary>
    private static string PathMemFile => Path.Combine(DataDir, "pathmem.json");
    public static Dictionary<string, PathMemory> PathMem
    {
        get
        {
            // Read or parse failures yield an empty map, and failed writes are swallowed.
            try { if (File.Exists(PathMemFile)) return JsonSerializer.Deserialize<Dictionary<string, PathMemory>>(File.ReadAllText(PathMemFile)) ?? new(); } catch { }
            return new();
        }
        set { try { File.WriteAllText(PathMemFile, JsonSerializer.Serialize(value)); } catch { } }
    }

    /// <summary>Routing preferences; defaults when the file is missing or unreadable.</summary>
    public static RoutingPrefs Routing
    {
        get
        {
            try { if (File.Exists(RoutingFile)) return JsonSerializer.Deserialize<RoutingPrefs>(File.ReadAllText(RoutingFile)) ?? RoutingPrefs.Default; }
            catch { }
            return RoutingPrefs.Default;
        }
        // Unlike PathMem, a failed write here throws to the caller.
        set => File.WriteAllText(RoutingFile, JsonSerializer.Serialize(value));
    }
}

public sealed class PathMemory
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Unix time in seconds when the path last proved delivery.
    /// </summary>
    public long Ts { get; set; }
}
