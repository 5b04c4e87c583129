using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ixvivik.Services;

/// <summary>
/// Runs sing-box.exe as a direct child process (sing-box needs admin for wintun; this app is already elevated).
/// The config is written to config.json in the work directory (WriteConfig / ReadConfig).
/// </summary>
public sealed class SingBoxManager
{
    private readonly string _workDir;
    private readonly string _corePath;
    private readonly string _configPath;
    private Process? _proc;
    // clash_api controller port
    public const int ClashPort = 9090;
    private static readonly string ClashApi = "http://127.0.0.1:" + ClashPort;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    public bool IsRunning => _proc is { HasExited: false };

    /// <summary>Path of the sing-box log file (timestamps + stdout + stderr, rotated past 1 MB).</summary>
    public string LogPath => Path.Combine(_workDir, "core.log");

    /// <summary>Set when the core process is dead (crash / external kill): the last log lines plus the
    /// exit code bundled into one string. Null while the core is alive or was never started. Covers both
    /// a mid-session crash (after a successful start) and a core that died during startup.</summary>
    public string? DeathReason
    {
        get
        {
            // The process is copied to a local so a concurrent Stop that clears _proc cannot null
            // it between the checks.
            var p = _proc; if (p is null) return null;
            // HasExited can throw for a process that was never started or was already disposed;
            // that case counts as alive.
            try { if (!p.HasExited) return null; } catch { return null; }
            int? code = null; try { code = p.ExitCode; } catch { }
            string tail;
            // The tail is read under the same lock the pipe callbacks use, so it is never joined
            // mid-enqueue.
            lock (_logLock) { tail = string.Join(" | ", _tail); }
            return $"exit={code?.ToString() ?? "?"}" + (tail.Length > 0 ? ": " + tail : "");
        }
    }

    // output pipes: ANSI-strip + last N lines into a ring buffer (tail for a crash report)
    private readonly Queue<string> _tail = new();
    private readonly object _logLock = new();
    // a process belongs to exactly one start() call: its pipe callbacks carry the generation and a
    // late tail from a previous core cannot land in the new core's buffer (see OnCoreLine(line, gen))
    private int _gen;
    private const long LogCap = 1_000_000;
    private const int TailLines = 12;
    private static readonly Regex Ansi = new(@"\x1B\[[0-9;]*[A-Za-z]");
    // appends a line to the log (timestamp + line); gen >= 0 restricts buffering to the current process
    private void OnCoreLine(string? line, int gen = -1)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        line = Ansi.Replace(line, "");
        lock (_logLock)
        {
            // Lines from an older process still reach the log file but not the tail, so a crash
            // report only shows the current core.
            if (gen == _gen) { _tail.Enqueue(line); while (_tail.Count > TailLines) _tail.Dequeue(); }
            try
            {
                var fi = new FileInfo(LogPath);
                // Rotation keeps one previous file; past 1,000,000 bytes core.log replaces
                // core.log.1 and a fresh file starts.
                if (fi.Exists && fi.Length > LogCap) File.Move(LogPath, LogPath + ".1", true);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch { }
        }
    }

    public SingBoxManager(string workDir, string corePath)
    {
        _workDir = workDir;
        _corePath = corePath;
        _configPath = Path.Combine(workDir, "config.json");
        Directory.CreateDirectory(workDir);
    }

    /// <summary>Write the server config to disk; a clash_api block is always injected so the app can read selection/traffic. Routing prefs are merged in if set.</summary>
    public void WriteConfig(string configJson)
    {
        var outJson = configJson;
        try
        {
            // Any parse or shape failure drops to the catch and writes the input verbatim,
            // including without clash_api or routing.
            var root = JsonNode.Parse(configJson)!.AsObject();
            // add/override experimental.clash_api for the app's own stats + selection API
            var exp = (root["experimental"] as JsonObject) ?? new JsonObject();
            // The controller is always pinned to loopback on ClashPort, replacing any panel
            // setting, because SelectedAsync and the port checks assume that port.
            exp["clash_api"] = new JsonObject { ["external_controller"] = "127.0.0.1:" + ClashPort };
            root["experimental"] = exp;
            SingBoxConfig.ApplyRouting(root, IxvivikStore.Routing);
            outJson = root.ToJsonString();
        }
        catch { /* if the panel config can't be parsed, use it as-is */ }
        File.WriteAllText(_configPath, outJson);
    }

    public string ReadConfig() => File.Exists(_configPath) ? File.ReadAllText(_configPath) : "";

    /// <summary>Kill leftover sing-box processes, optionally sparing one; returns how many were killed.</summary>
    public static int KillStrayCores(Process? keep = null)
    {
        var n = 0;
        foreach (var p in Process.GetProcessesByName("sing-box"))
        {
            try
            {
                if (keep is not null && p.Id == keep.Id) continue; // never kills the process we are about to keep
                p.Kill(entireProcessTree: true); p.WaitForExit(3000); n++;
            }
            catch { /* already exited / no rights */ }
            finally { p.Dispose(); }
        }
        return n;
    }

    /// <summary>True if the port cannot be bound on loopback.</summary>
    public static bool ClashPortBusy(int port = ClashPort)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            // Binding succeeds only if nothing holds the port; the listener is stopped right away
            // in finally.
            listener.Start();
            return false;
        }
        catch (SocketException) { return true; }
        finally
        {
            try { listener.Stop(); } catch { }
        }
    }

    /// <summary>After the core dies its listener can outlive it for a few seconds; starting again over a
    /// busy port would fail, so wait until the port is free or the timeout expires.</summary>
    public static bool WaitClashPortFree(int timeoutMs = 2000)
    {
        var to = Environment.TickCount64 + timeoutMs;
        while (ClashPortBusy())
        {
            if (Environment.TickCount64 >= to) return false;
            System.Threading.Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>Strays can survive a launcher that died without running Stop; start must never add a second copy.</summary>
    public void Start()
    {
        // Our own process is stopped first, then strays from any other launcher.
        Stop();
        KillStrayCores();
        // A port that stays busy after the strays are killed is taken as another instance holding
        // it.
        if (!WaitClashPortFree())
            throw new InvalidOperationException(Ixvivik.Resources.Strings.ErrSecondCopy);
        var psi = new ProcessStartInfo
        {
            FileName = _corePath, Arguments = $"run -c \"{_configPath}\" -D \"{_workDir}\"",
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = _workDir,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // The marker is logged with gen -1 before the generation bump, so it goes to the file but
        // never into the tail.
        OnCoreLine("--- start");
        int gen;
        // The tail is cleared and the generation advanced together under the lock, so late lines
        // from the old core are discarded.
        lock (_logLock) { _tail.Clear(); _gen++; gen = _gen; }
        var proc = new Process { StartInfo = psi };
        proc.OutputDataReceived += (_, e) => OnCoreLine(e.Data, gen);
        proc.ErrorDataReceived += (_, e) => OnCoreLine(e.Data, gen);
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        // _proc is set only after a successful start; if Start throws, DeathReason stays null.
        _proc = proc;
    }

    public void Stop()
    {
        try { if (_proc is { HasExited: false }) { _proc.Kill(entireProcessTree: true); _proc.WaitForExit(3000); } }
        catch { }
        _proc?.Dispose();
        // Clearing _proc makes DeathReason return null after a deliberate stop.
        _proc = null;
    }

    /// <summary>Currently selected outbound in clash_api, resolved to (selected node id, selected transport id).</summary>
    public async Task<(string Node, string Transport)> SelectedAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(ClashApi + "/proxies");
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("proxies", out var proxies) &&
                proxies.TryGetProperty("proxy", out var g) && g.TryGetProperty("now", out var now))
            {
                var c = now.GetString() ?? "";
                return (SingBoxConfig.NodeIdFromTag(c), SingBoxConfig.TransportFromTag(c));
            }
        }
        catch { /* core not ready / busy — caller retries */ }
        // Any failure reports no node and the "tun" transport; callers cannot tell this apart from
        // a real "proxy" selection.
        return ("", "tun");
    }

}
