using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixvivik.Resources;

namespace Ixvivik.Services;

/// <summary>
/// Honest health on Windows.
/// healthy              = через Ixvivik-туннель реально приходит ответ;
/// core_dead            = ядро тихо умерло, мы бы соврали факом качества;
/// bypass               = исходящее = домашний IP при живом ядре: туннель
///                        не заворачивает трафик, по факту выход прямой — честно порвано.
/// </summary>
public sealed class IxvivikReporter
{
    public static readonly string ClientVersion = $"win-{IxvivikUpdater.CurrentVersion}";

    // Адрес по IP: пробе не нужен DNS.
    const string ProbeUrl = "https://1.1.1.1/cdn-cgi/trace";

    public bool EgressHealthy { get; private set; }
    public string? NodeLabel { get; private set; }
    public string? TransportLabel { get; private set; }
    public string? EgressIp { get; private set; }
    public string? HomeIp { get; private set; }
    public string? CoreDeath { get; private set; }
    /// <summary>Исходящее = домашний IP: ядро живо, но трафик идёт мимо
    /// маршрутов.</summary>
    public bool Bypass { get; private set; }
    public event Action? Changed;

    static readonly string ReportUrl = "https://talriza.com/api/report/connect";
    static readonly string HealthUrl = "https://talriza.com/api/report/health";

    static Dictionary<string, string> _nodeLabels = new()
    {
        // Fallback names; replaced by the account's server names once they load.
        ["advin"] = Ixvivik.Resources.Strings.NodeAdvin,
        ["lv1"] = Ixvivik.Resources.Strings.NodeLv1,
        ["se1"] = Ixvivik.Resources.Strings.NodeSe1,
        ["se2"] = Ixvivik.Resources.Strings.NodeSe2,
    };
    static readonly HashSet<string> HealthTransports = new() { "vision", "backup", "xhttp", "hy2", "ws", "unknown" };

    private readonly SingBoxManager _manager;
    private string _code = "";
    private CancellationTokenSource? _cts;
    private DateTime _lastThroughput = DateTime.MinValue;
    private int _session;
    private DateTime _lastHeal = DateTime.MinValue;

    // Throughput truth (not just reachability):
    static readonly HttpClient Reports = new() { Timeout = TimeSpan.FromSeconds(10) };
    const string ThroughputUrl = "https://speed.cloudflare.com/__down?bytes=131072";
    const long NeedBytes = 65536;
    const double ThroughputIntervalSec = 600;
    const double CooldownSec = 600;
    const int MaxReloads = 12;
    enum Verdict { Healthy, Throttled, Inconclusive }

    // Delivery memory: how long a proven path counts for the arbiter.
    const double ArbMemorySec = 900;
    const long ArbMemoryMs = 900_000;
    const long ArbOrderMs = 604_800_000;
    private int _probeRotation;

    // Throttle reaction: the race only tests *connecting*, so a node that takes
    // the stream and freezes goes unnoticed. A failed probe bans it locally for
    // a while and reloads straight away.
    private readonly Dictionary<string, DateTime> _excluded = new();
    private HashSet<string> _lastApplied = new();
    string _netKey = "";
    private string _probeKey = "";  // ключ пробного канала этого прохода
    private readonly Dictionary<string, PathArbiter.Verdict> _delivery = new();

    public IxvivikReporter(SingBoxManager manager)
    {
        _manager = manager;
    }

    private void RememberProven(string key)
    {
        // Remembers the path that delivered data on this network.
        if (_netKey.Length == 0) return;
        try
        {
            var mem = IxvivikStore.PathMem;
            // Unchanged key written within the last 24 hours is skipped to avoid rewriting the
            // file on every healthy pass.
            if (mem.TryGetValue(_netKey, out var prev) && prev.Key == key
                && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - prev.Ts < 24 * 3600) return; // без спама файла
            mem[_netKey] = new PathMemory { Key = key, Ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            IxvivikStore.PathMem = mem;
        }
        catch { }
    }

    /// <summary>Preload the last proven working path for the current network,
    /// so on a fresh start Ixvivik still tries what worked last time.</summary>
    private void SeedDeliveryFromMemory()
    {
        // Seeding only into an empty map keeps live observations of this run from being
        // overwritten by stored ones.
        if (_delivery.Count > 0 || _netKey.Length == 0) return;
        try
        {
            if (!IxvivikStore.PathMem.TryGetValue(_netKey, out var pm) || string.IsNullOrEmpty(pm.Key)) return;
            var ms = pm.Ts * 1000L;
            // Memory older than ArbOrderMs, seven days, is ignored; PathMemory.Ts is in seconds,
            // so it is scaled to milliseconds first.
            if (NowMs() - ms > ArbOrderMs) return;
            _delivery[pm.Key] = new PathArbiter.Verdict(ms, true);
        }
        catch { }
    }

    private void NoteNetworkChange()
    {
        var now = NetKey.Current();
        // An empty key means the network could not be identified; the current one is kept rather
        // than wiping delivery memory.
        if (now.Length == 0 || now == _netKey) return;
        _netKey = now;
        HomeIp = null; // домашний IP прежней сети здесь не годится
        bool had = _delivery.Count > 0;
        _delivery.Clear();
        SeedDeliveryFromMemory();  // память этой сети, если есть
        // Only reported when something was actually forgotten, so a first network sighting stays
        // silent.
        if (had) _ = ReportActionAsync("net_change", "сеть сменилась — забываю, какой путь вёз данные");
    }

    private async Task ArbiterObserveAsync(string node, string transport)
    {
        var proven = PathArbiter.Pick(_delivery, NowMs(), ArbMemoryMs);
        var probed = SingBoxConfig.ExcludeKeyFor(node, transport);
        if (!PathArbiter.Diverges(proven, probed)) return;
        await ReportActionAsync("arb_diverge", $"ядро={probed} арбитр={proven} (доставку доказал недавнее)", node, transport);
    }

    /// <summary>Each pass routes the probe through the next race key, taken
    /// in a stable ordinal order.</summary>
    private string ApplyProbeRouting(string config)
    {
        _probeKey = "";
        var keys = SingBoxConfig.RaceKeys(config);
        if (keys.Count < 2) return config;
        var sorted = keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        // Rotation walks the ordinal-sorted keys round-robin, e.g. with keys a, b, c successive
        // passes probe a, b, c, a; the counter keeps growing and only its remainder is used.
        var pick = sorted[_probeRotation++ % sorted.Count];
        var routed = SingBoxConfig.RouteProbe(config, pick);
        // _probeKey is set only if RouteProbe returned a new string; otherwise delivery is
        // credited to the selected node and transport instead.
        if (!ReferenceEquals(routed, config)) _probeKey = pick;
        return routed;
    }

    /// <summary>Ставит первыми каналы, недавно доказавшие доставку.</summary>
    private string ApplyArbiter(string config)
    {
        var keys = SingBoxConfig.RaceKeys(config);
        if (keys.Count < 2) return config;
        var ordered = PathArbiter.Order(keys, _delivery, NowMs(), ArbOrderMs);
        if (ordered.Count > 0 && ordered[0] != keys[0])
            _ = ReportActionAsync("arb_lead", "первым ставим доказавшего доставку: " + ordered[0]);
        return SingBoxConfig.OrderNodes(config, ordered);
    }

    private void ApplyExclusions()
    {
        var active = ActiveExcluded();
        _lastApplied = active;
        // Reading the config only when no cache exists keeps the original node list; rereading
        // after a drop would lose the excluded nodes for good.
        if (_fullConfig == null) _fullConfig = _manager.ReadConfig();
        if (string.IsNullOrEmpty(_fullConfig)) return;
        // Order matters: nodes are dropped first, then the arbiter reorders what remains, then the
        // probe is routed through one of the surviving race keys, so the probe never targets an
        // excluded node.
        var config = ApplyProbeRouting(ApplyArbiter(SingBoxConfig.DropNodes(_fullConfig, active)));
        _manager.WriteConfig(config);
        _session++;
        _manager.Start();
        // The unfiltered config is cached only while exclusions are active, so later reapplies can
        // restore dropped nodes; once none remain the cache is cleared and the next apply rereads
        // it from the manager.
        if (active.Count == 0) _fullConfig = null;
    }

    /// <summary>Снять просроченное и применить изменившийся набор исключений.</summary>
    private void MaybeReapply()
    {
        if (!ActiveExcluded().SetEquals(_lastApplied)) ApplyExclusions();
    }

    private System.Collections.Generic.HashSet<string> ActiveExcluded()
    {
        var now = DateTime.UtcNow;
        foreach (var k in new List<string>(_excluded.Keys))
            if (_excluded[k] <= now) _excluded.Remove(k);
        return new System.Collections.Generic.HashSet<string>(_excluded.Keys);
    }

    /// <summary>Тянет свежий конфиг аккаунта и перезапускает ядро.</summary>
    private async Task SelfHealAsync()
    {
        var now = DateTime.UtcNow;
        // Self-heal runs at most once per 120 s; the timestamp is taken before the fetch, so a
        // failed fetch also consumes the window.
        if ((now - _lastHeal).TotalSeconds < 120) return; // rate-limit: не чаще раза в 2 мин
        _lastHeal = now;
        await ReportActionAsync("selfheal", "тяну свежий конфиг и перезапускаю ядро");
        try
        {
            var fresh = await IxvivikFunnel.FetchConfigAsync(_code);
            _manager.WriteConfig(ApplyProbeRouting(ApplyArbiter(SingBoxConfig.DropNodes(fresh, _lastApplied))));
            _session++;
            // While nodes are excluded the fresh config is the one later reapplies drop them from.
            _fullConfig = _lastApplied.Count == 0 ? null : fresh;
            _manager.Start();
        }
        catch { /* не вышло — ждём следующего прохода */ }
    }

    // ----- потоки -----

    public void Start(string code, string? homeIp = null)
    {
        // Stop cancels the previous loop before all state is reset, so an old loop cannot see the
        // new session's fields as its own.
        Stop();
        _code = code;
        HomeIp = homeIp;
        CoreDeath = null; Bypass = false;
        _lastLie = "";
        EgressHealthy = false;
        EgressIp = null;
        NodeLabel = null;
        TransportLabel = null;
        _excluded.Clear();
        _lastApplied.Clear();
        _reloadBurst = 0;
        _fullConfig = null;
        _delivery.Clear();
        _netKey = NetKey.Current();
        SeedDeliveryFromMemory();
        _ = RefreshNodeLabelsAsync(code); // имена сайт-нод из аккаунта, в фоне
        _cts = new CancellationTokenSource();
        _ = LoopAsync(_cts.Token);
    }

    /// <summary>Имена сайт-нод из аккаунта (country) вместо зашитых NodeAdvin-имён;
    /// runtime-only — в config/рапорты не идёт. Фолбек на зашито при любой ошибке.</summary>
    private static async Task RefreshNodeLabelsAsync(string code)
    {
        try
        {
            var acct = await IxvivikFunnel.FetchAccountAsync(code);
            if (acct?.Servers is not { Length: > 0 } servers) return;
            var map = new Dictionary<string, string>();
            foreach (var s in servers)
            {
                if (string.IsNullOrEmpty(s.Id)) continue;
                var name = !string.IsNullOrEmpty(s.Country) ? s.Country : !string.IsNullOrEmpty(s.Label) ? s.Label : s.Id;
                map[s.Id] = name;
            }
            // The whole map is swapped only when at least one server had an id, so a partial or
            // empty answer keeps the built-in names.
            if (map.Count > 0) _nodeLabels = map;
        }
        catch { /* оставляем зашитые имена */ }
    }

    public void Stop() { _cts?.Cancel(); _cts = null; }

    private async Task LoopAsync(CancellationToken ct)
    {
        bool first = true;
        while (!ct.IsCancellationRequested)
        {
            // Any probe error is swallowed so the loop keeps running; only cancellation of the 90
            // s delay ends it.
            try { await ProbeAsync(initial: first, ct); } catch { /* ignore */ }
            first = false;
            try { await Task.Delay(TimeSpan.FromSeconds(90), ct); } catch { break; }
        }
    }

    /// <summary>Honest egress probe: the trace answer gives the egress IP, which
    /// is checked against core liveness and the home IP; then, at start and every
    /// 10 min, a throughput check that excludes a choking node.</summary>
    private async Task ProbeAsync(bool initial, CancellationToken ct)
    {
        NoteNetworkChange();
        var ok = false;
        string err = "";
        var started = DateTime.UtcNow;
        try
        {
            using var reqCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
            reqCancel.CancelAfter(TimeSpan.FromSeconds(8));
            using var req = new HttpRequestMessage(HttpMethod.Get, ProbeUrl);
            using var resp = await Reports.SendAsync(req, reqCancel.Token);
            if (!resp.IsSuccessStatusCode) { err = "bad_status"; }
            else
            {
                var body = await resp.Content.ReadAsStringAsync(reqCancel.Token);
                var ip = body.Split('\n').FirstOrDefault(l => l.StartsWith("ip="));
                if (ip == null) err = "no_ip";
                else { EgressIp = ip.Substring(3).Trim(); ok = true; }
            }
        }
        catch (Exception e)
        {
            err = Classify(e);
        }
        // A pass of a loop that Stop or a new Start cancelled ends here, before it reports or
        // heals with the new session's state.
        ct.ThrowIfCancellationRequested();
        var ms = (int)(DateTime.UtcNow - started).TotalMilliseconds;

        // Verdict overrides a successful probe: a dead core or an egress IP equal to the home IP
        // turns ok to false and err to the verdict name, so the report and self-heal below treat
        // it as a failure.
        var verdict = Dishonest(_manager.IsRunning, ok ? EgressIp : null, HomeIp);
        CoreDeath = verdict == "core_dead" ? (_manager.DeathReason ?? "exit=?") : null;
        Bypass = verdict == "bypass";
        if (verdict != null)
        {
            ok = false;
            err = verdict;
            // Core death is reported once per death.
            if (verdict == "core_dead" && CoreDeath != _lastLie)
            {
                _lastLie = CoreDeath!;
                await ReportActionAsync("core_dead_stop", Clip(CoreDeath!, 120));
            }
        }
        else _lastLie = "";

        var (node, transport) = await _manager.SelectedAsync();
        UpdateLabels(node, transport);
        EgressHealthy = ok;
        Changed?.Invoke();

        await ReportAsync(ok, err, ms, transport);
        ct.ThrowIfCancellationRequested();

        // On failure no throughput test runs; exclusions are only reapplied on passes that reach
        // the end.
        if (!ok) { await SelfHealAsync(); return; }

        // Throughput truth, then delivery-memory learning (the arbiter step).
        if (initial || (DateTime.UtcNow - _lastThroughput).TotalSeconds > ThroughputIntervalSec)
        {
            _lastThroughput = DateTime.UtcNow;
            Verdict v = await ProbeThroughputAsync(ct);
            ct.ThrowIfCancellationRequested();
            if (v == Verdict.Healthy)
            {
                _reloadBurst = 0;
                NoteDelivery(node, transport, true);
                await ArbiterObserveAsync(node, transport);
            }
            else if (v == Verdict.Throttled)
            {
                EgressHealthy = false;
                Changed?.Invoke();
                NoteDelivery(node, transport, false);
                await ReportThrottleAsync(node, transport);
                await ReportActionAsync("throttled", "поток замёрз под нагрузкой", node, transport);
                HandleThrottle(SingBoxConfig.ExcludeKeyFor(node, transport));
            }
        }
        MaybeReapply();
    }

    static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Запомнить, каким путём доставка снова оказалась доказанной-живой
    /// (или сломалась) — арбитру, чтобы в следующий раз сразу отдавать память вперёд.</summary>
    private void NoteDelivery(string node, string transport, bool delivered)
    {
        // Delivery is credited to the key the probe was actually routed through when there is one,
        // since the selected node may not be the path the probe took.
        var key = string.IsNullOrEmpty(_probeKey) ? SingBoxConfig.ExcludeKeyFor(node, transport) : _probeKey;
        if (string.IsNullOrEmpty(key)) return;
        _delivery[key] = new PathArbiter.Verdict(NowMs(), delivered);
        if (delivered) RememberProven(key);
    }

    /// <summary>Throughput truth: download up to 128 KiB within 8 s. 64 KiB+
    /// is the verdict: healthy. A short read or a stream that stalls until the
    /// deadline counts as throttle: that node chokes bulk traffic while its pure
    /// connect-ping stays green. A request that fails outright is Inconclusive.</summary>
    private async Task<Verdict> ProbeThroughputAsync(CancellationToken ct)
    {
        using var probeCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeCancel.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ThroughputUrl);
            using var resp = await Reports.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, probeCancel.Token);
            if (!resp.IsSuccessStatusCode) return Verdict.Inconclusive;
            using var stream = await resp.Content.ReadAsStreamAsync(probeCancel.Token);
            var buf = new byte[16 * 1024];
            long n = 0;
            while (n < NeedBytes)
            {
                int r;
                // A read cancelled by the 8 s deadline ends the loop with the bytes so far, which
                // counts as Throttled; a stopped loop, and failures before or outside the read
                // loop, give Inconclusive.
                try { r = await stream.ReadAsync(buf, 0, buf.Length, probeCancel.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
                if (r <= 0) break;
                n += r;
            }
            // NeedBytes is 64 KiB of a 128 KiB download, e.g. 48 KiB read by the deadline means
            // Throttled.
            return (n >= NeedBytes ? Verdict.Healthy : Verdict.Throttled);
        }
        catch
        {
            return Verdict.Inconclusive;
        }
    }

    /// <summary>Throttled node: exclude it locally for a cooldown and reload,
    /// up to MaxReloads in a row; after that fall back to self-heal.</summary>
    private void HandleThrottle(string key)
    {
        // Exclusions are capped at MaxReloads in a row; the counter is reset only by a Healthy
        // throughput result, and past the cap or with no key it falls back to self-heal.
        if (!string.IsNullOrEmpty(key) && _reloadBurst < MaxReloads)
        {
            // The local ban is recorded before any network report so the reload below already
            // drops the node.
            _excluded[key] = DateTime.UtcNow.AddSeconds(CooldownSec); // локальный стоп ДО сети
            _reloadBurst++;
            ApplyExclusions();
            _ = ReportActionAsync("node_exclude",
                key == SingBoxConfig.CdnKey ? "CDN не везёт объём, ухожу с него"
                                            : "узел задушен, ухожу с него", key);
        }
        else
        {
            // Лимит исключений исчерпан: отдаём автолечению.
            _ = ReportActionAsync("latch_noserver",
                $"исчерпано: исключений={_reloadBurst} узел={(string.IsNullOrEmpty(key) ? "неизвестен" : key)}");
            _ = SelfHealAsync();
        }
    }

    /// <summary>See SelectedAsync: a Clash API outage must not read as "E maps
    /// to nothing" — retry until an answer or the deadline so a load-time
    /// health report cannot blame whatever node the user picked before.</summary>
    private async Task<(string Node, string Transport)> AwaitSelectionAsync(int deadlineSec = 15)
    {
        // The session number changes on every config write and core start; a change means the
        // selection being awaited belongs to an older config, so waiting stops.
        var session = _session;
        var deadline = DateTime.UtcNow.AddSeconds(deadlineSec);
        var sel = await _manager.SelectedAsync();
        // Empty node means selection is unknown; it is polled every 500 ms up to the deadline, and
        // returned empty rather than guessed if it never resolves.
        while (string.IsNullOrEmpty(sel.Node) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(500);
            if (!_manager.IsRunning || session != _session) break;
            sel = await _manager.SelectedAsync();
        }
        return sel;
    }

    /// <summary>Отчёт о действии клиента в ленту сервера.</summary>
    private async Task ReportActionAsync(string act, string why = "", string node = "",
        string rail = "", string res = "")
    {
        var a = new
        {
            ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            act,
            why, node, rail, res, v = ClientVersion,
        };
        await PostAsync(ReportUrl, new { code = _code, acts = new[] { a } });
    }

    private async Task ReportAsync(bool ok, string err, int ms, string proto)
    {
        // SelectedAsync is one OS roundtrip: on a cold or stalled Clash API it
        // reads as "E→nil" — and reporting THAT as the attempt's node blames
        // whatever random node the user picked. Retry a beat; if selection is
        // truly unknown, say so rather than lie.
        var (node, rail) = await AwaitSelectionAsync();
        var payload = new
        {
            node, rail, proto,
            ok, err, ms, v = ClientVersion,
        };
        await PostAsync(ReportUrl, new { code = _code, attempts = new[] { payload } });
    }

    private async Task ReportThrottleAsync(string node, string transport)
    {
        // Without a node name there is nothing to attribute the throttle to, so nothing is sent.
        if (string.IsNullOrEmpty(node)) return;
        // Transports outside the set accepted by the health endpoint are sent as "unknown".
        var t = HealthTransports.Contains(transport) ? transport : "unknown";
        var payload = new { node, transport = t };
        await PostAsync(HealthUrl, new { code = _code, throttled = new[] { payload } });
    }

    private static async Task PostAsync(string url, object payload)
    {
        try
        {
            var json = JsonSerializer.Serialize(payload);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            req.Headers.UserAgent.ParseAdd("Ixvivik");
            // The response is disposed unread; status is not checked because reporting must never
            // affect the core.
            using var _ = await Reports.SendAsync(req);
        }
        catch { /* вторичный сенсор: сбой не трогает ядро */ }
    }

    /// <summary>Человеческие имена узла и транспорта для интерфейса.</summary>
    private void UpdateLabels(string? node, string transport)
    {
        NodeLabel = node != null && _nodeLabels.TryGetValue(node, out var name) ? name : null;
        TransportLabel = transport switch
        {
            "hy2" => "Hysteria2",
            "ss" => "Shadowsocks",
            "backup" => "VLESS · Reality (резерв)",
            "vision" => "VLESS · Reality",
            _ => null,
        };
    }

    // ----- состояние сверки ядра -----
    private string? _lastLie = "";
    private string? _fullConfig;
    private int _reloadBurst;

    /// <summary>Чистая политика сверки: мёртвое ядро → core_dead; живое ядро, но
    /// исходящий IP = домашний → bypass, трафик идёт мимо Ixvivik.</summary>
    public static string? Dishonest(bool coreAlive, string? egressIp, string? homeIp)
    {
        if (!coreAlive) return "core_dead";
        // Bypass needs both IPs known; with no home IP or no egress IP a live core is treated as
        // honest.
        if (!string.IsNullOrEmpty(egressIp) && !string.IsNullOrEmpty(homeIp) && egressIp == homeIp) return "bypass";
        return null;
    }

    /// <summary>Исходящий IP мимо сети Ixvivik — для диагностики bypass.</summary>
    public static async Task<string?> DirectEgressIpAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var body = await Reports.GetStringAsync(ProbeUrl, cts.Token);
            // Returns null when the trace body has no ip= line or the 3 s request fails.
            return body.Split('\n').FirstOrDefault(l => l.StartsWith("ip="))?.Substring(3).Trim();
        }
        catch { return null; }
    }

    private static string Clip(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "…";

    private static string Classify(Exception e) => e switch
    {
        OperationCanceledException => "timeout",
        HttpRequestException h when h.Message.Contains("refused", StringComparison.OrdinalIgnoreCase) => "refused",
        HttpRequestException => "reset",
        _ => "unknown",
    };
}
