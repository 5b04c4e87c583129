using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Ixvivik.Services;

/// <summary>Pure transform from the panel config.json to the sing-box runtime config. No I/O, no globals.</summary>
public static class SingBoxConfig
{
    // class key shared by all Ixvivik-CDN* tunnels
    public const string CdnKey = "CDN";

    // speed-probe target routed through the probe urltest
    public const string ProbeHost = "speed.cloudflare.com";

    /// <summary>The server node id a tunnel tag carries; CDN = the CDN transport's single class key.</summary>
    public static string NodeIdFromTag(string tag)
    {
        // Strips at most one "Ixvivik-" prefix and one transport prefix, then one "-B" and one "-XH"
        // suffix, so "Ixvivik-HY2-de1-B" yields "de1".
        var body = tag;
        if (body.StartsWith("Ixvivik-")) body = body["Ixvivik-".Length..];
        foreach (var pre in new[] { "SS-", "HY2-", "XHTTP-", "CDN-" })
            if (body.StartsWith(pre)) { body = body[pre.Length..]; break; }
        if (body.EndsWith("-B")) body = body[..^2];
        if (body.EndsWith("-XH")) body = body[..^3];
        // Every CDN tunnel reduces to the CDN key, which is reported as an empty node id; callers
        // that need the class map "Ixvivik-CDN" tags to CdnKey themselves.
        return body == CdnKey ? "" : body;
    }

    /// <summary>Key of the measurement class a transport belongs to: CDN transports share one class.</summary>
    public static string ExcludeKeyFor(string node, string transport) =>
        string.IsNullOrEmpty(node) && transport == "ws" ? CdnKey : node;

    /// <summary>Transport id of a tunnel tag.</summary>
    public static string TransportFromTag(string tag) =>
        tag.Contains("-HY2-") ? "hy2" : tag.Contains("-SS-") ? "ss" :
        tag.EndsWith("-XH") ? "xhttp" : tag.StartsWith("Ixvivik-CDN") ? "ws" :
        System.Text.RegularExpressions.Regex.IsMatch(tag, @"^Ixvivik-ru\d+$") ? "grpc" :
        tag.EndsWith("-B") ? "backup" : string.IsNullOrEmpty(tag) || tag == "proxy" ? "tun" : "vision";

    /// <summary>Drop every tunnel building the given node ids; urltest groups lose their entries. ws tunnels
    /// count as the CDN node. If no tunnel would remain, the config is returned unchanged.</summary>
    public static string? DropNodes(string config, IReadOnlySet<string> nodeIds)
    {
        // CDN tunnels are matched by tag prefix because NodeIdFromTag returns "" for them and an
        // empty key never matches.
        bool Excluded(string tag)
        {
            if (tag.StartsWith("Ixvivik-CDN") && nodeIds.Contains(CdnKey))
                return true;
            var key = NodeIdFromTag(tag);
            return key != null && key.Length > 0 && nodeIds.Contains(key);
        }

        // An empty exclusion set leaves the config untouched, including its original formatting.
        if (nodeIds.Count == 0) return config;
        JsonNode? node;
        // An unparsable config is passed through unchanged rather than failing the caller.
        try { node = JsonNode.Parse(config); } catch { return config; }
        if (node is not JsonObject root || root["outbounds"] is not JsonArray outbounds) return config;
        // First pass only counts survivors; urltest and direct outbounds are not tunnels and do
        // not count toward the remaining total.
        var remaining = 0;
        foreach (var o in outbounds)
        {
            var t = Prop(o, "type");
            if (t != "urltest" && t != "direct" && !Excluded(Prop(o, "tag"))) remaining++;
        }
        // Excluding every tunnel would leave the groups empty, so the whole exclusion is abandoned
        // instead.
        if (remaining == 0) return config;
        var kept = new JsonArray();
        foreach (var o in outbounds)
        {
            var t = Prop(o, "type");
            if (t == "urltest")
            {
                // Clone before editing because a JsonNode already has a parent and cannot be added
                // to the new array as is.
                var c = o!.DeepClone();
                if (c["outbounds"] is JsonArray list)
                {
                    var kl = new JsonArray();
                    foreach (var item in list)
                    { var it = item?.GetValue<string>() ?? ""; if (!Excluded(it)) kl.Add(it); }
                    c["outbounds"] = kl;
                }
                kept.Add(c);
                continue;
            }
            // Direct outbounds are always kept even if their tag would look excluded.
            if (t == "direct") { kept.Add(o!.DeepClone()); continue; }
            if (Excluded(Prop(o, "tag"))) continue;
            kept.Add(o!.DeepClone());
        }
        root["outbounds"] = kept;
        return root.ToJsonString();
    }

    /// <summary>
    /// Inject a single-member urltest for the node with this key plus a route rule sending the probe
    /// host through it. Clash API then writes the urltest's own history for the probe, so the panel
    /// reads the node's real connection latency. Previous probe blocks are stripped.
    /// </summary>
    public static string? RouteProbe(string config, string key)
    {
        if (string.IsNullOrEmpty(key)) return config;
        JsonNode? node;
        try { node = JsonNode.Parse(config); } catch { return config; }
        if (node is not JsonObject root || root["outbounds"] is not JsonArray outbounds) return config;
        if (root["route"] is not JsonObject route || route["rules"] is not JsonArray rules) return config;
        JsonArray members = new();
        foreach (var o in outbounds)
        {
            var tag = o?["tag"]?.GetValue<string>() ?? "";
            // Groups and the direct outbound are skipped so only real tunnels become probe
            // members.
            if (tag.Length == 0 || o?["type"]?.GetValue<string>() is "urltest" or "direct") continue;
            if ((tag.StartsWith("Ixvivik-CDN") ? CdnKey : NodeIdFromTag(tag)) == key) members.Add(tag);
        }
        if (members.Count == 0) return config;
        var ptag = "probe-" + key;
        // A probe block for this key already exists, so the config is returned as is and the
        // previous probe stays in place.
        foreach (var o in outbounds) if ((o?["tag"]?.GetValue<string>() ?? "") == ptag) return config;
        // Iterating backwards keeps indices valid while removing older probe outbounds and their
        // rules.
        for (var i = outbounds.Count - 1; i >= 0; i--)
            if ((outbounds[i]?["tag"]?.GetValue<string>() ?? "").StartsWith("probe-")) outbounds.RemoveAt(i);
        for (var i = rules.Count - 1; i >= 0; i--)
            if ((rules[i]?["outbound"]?.GetValue<string>() ?? "").StartsWith("probe-")) rules.RemoveAt(i);
        outbounds.Add(new JsonObject { ["type"] = "urltest", ["tag"] = ptag, ["outbounds"] = members });
        // Inserted at index 0 so the probe rule wins over any earlier rule that would also match
        // the probe host.
        rules.Insert(0, new JsonObject { ["domain"] = new JsonArray { ProbeHost }, ["outbound"] = ptag });
        return root.ToJsonString();
    }

    /// <summary>Class keys in the proxy urltest, in subscription order (duplicates removed; tunnels
    /// of one node share a key, CDN transports share the CDN key).</summary>
    public static IReadOnlyList<string> RaceKeys(string config)
    {
        var list = new List<string>();
        JsonNode? node;
        try { node = JsonNode.Parse(config); } catch { return list; }
        if (node is not JsonObject root || root["outbounds"] is not JsonArray outbounds) return list;
        foreach (var o in outbounds)
        {
            // Every urltest is scanned, including probe groups, so keys from all groups are merged
            // into one first-seen list.
            if (o?["type"]?.GetValue<string>() != "urltest") continue;
            if (o["outbounds"] is not JsonArray members) continue;
            foreach (var item in members)
            {
                var tag = item?.GetValue<string>() ?? "";
                var key = tag.StartsWith("Ixvivik-CDN") ? CdnKey : NodeIdFromTag(tag);
                // Empty keys are dropped, and List.Contains keeps the first occurrence, so the
                // order is by first appearance.
                if (key.Length > 0 && !list.Contains(key)) list.Add(key);
            }
        }
        return list;
    }

    /// <summary>Reorder the proxy urltest members so their first occurrences follow this key list.
    /// Tags of keys absent from the list keep their relative order at the end. Returns the original
    /// config if the members cannot be grouped safely.</summary>
    public static string? OrderNodes(string config, IReadOnlyList<string> keyOrder)
    {
        // Fewer than two keys cannot change any order.
        if (keyOrder.Count < 2) return config;
        JsonNode? node;
        try { node = JsonNode.Parse(config); } catch { return config; }
        if (node is not JsonObject root || root["outbounds"] is not JsonArray outbounds) return config;
        bool changed = false;
        foreach (var o in outbounds)
        {
            if (o?["type"]?.GetValue<string>() != "urltest") continue;
            if (o["outbounds"] is not JsonArray members || members.Count < 2) continue;
            var current = new List<string>();
            foreach (var item in members) current.Add(item?.GetValue<string>() ?? "");
            var byKey = new Dictionary<string, List<string>>();
            var keysInList = new List<string>();
            foreach (var tag in current)
            {
                // Tags are grouped by class key so all tunnels of one node move together; for
                // example [a-SS, b, a-HY2] with order [b, a] becomes [b, a-SS, a-HY2].
                var key = tag.StartsWith("Ixvivik-CDN") ? CdnKey : NodeIdFromTag(tag);
                if (!byKey.TryGetValue(key, out var slot)) { byKey[key] = slot = new List<string>(); keysInList.Add(key); }
                slot.Add(tag);
            }
            var ordered = new List<string>();
            foreach (var key in keyOrder)
                if (byKey.TryGetValue(key, out var slot)) ordered.AddRange(slot);
            foreach (var key in keysInList)
                if (!keyOrder.Contains(key) && byKey.TryGetValue(key, out var slot)) ordered.AddRange(slot);
            // A size mismatch means a tag was lost or duplicated while regrouping (for example
            // when keyOrder repeats a key), so nothing is rewritten.
            if (ordered.Count != current.Count) return config;
            // Groups already in order are left alone so an unchanged config keeps its original
            // text.
            if (ordered.SequenceEqual(current)) continue;
            var jarr = new JsonArray();
            foreach (var tag in ordered) jarr.Add(tag);
            o["outbounds"] = jarr;
            changed = true;
        }
        return changed ? root.ToJsonString() : config;
    }

    /// <summary>Per-app lane from the routing prefs: Direct = the listed apps bypass the tunnel;
    /// Whitelist = only the listed apps go through the proxy.</summary>
    public static void ApplyRouting(JsonObject root, RoutingPrefs prefs)
    {
        // Off mode or an empty app list adds no rules at all.
        if (prefs.Mode == RoutingMode.Off || prefs.Apps is not { Length: > 0 }) return;
        if (root["route"] is not JsonObject route || route["rules"] is not JsonArray rules) return;
        var names = new JsonArray();
        foreach (var n in prefs.Apps) names.Add(n);
        if (prefs.Mode == RoutingMode.Direct)
        {
            // Appended after the existing rules, so any earlier matching rule still takes
            // precedence over the app bypass.
            rules.Add(new JsonObject { ["process_name"] = names, ["outbound"] = "direct" });
            return;
        }
        // Whitelist: the lane's apps go through the proxy, everything else falls back to direct.
        if (prefs.Mode == RoutingMode.Whitelist)
        {
            rules.Add(new JsonObject { ["process_name"] = names, ["outbound"] = "proxy" });
            // Overrides any final outbound set by the panel config.
            route["final"] = "direct";
        }
    }

    internal static string Prop(JsonNode? n, string key) => n?[key]?.GetValue<string>() ?? "";
}
