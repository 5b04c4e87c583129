using System.Collections.Generic;
using System.Linq;

namespace Ixvivik.Services;

/// <summary>
/// Арбитр путей по недавним вердиктам доставки. Статический, без состояния.
/// </summary>
public static class PathArbiter
{
    /// <summary>Вердикт по пути: когда и с каким исходом.</summary>
    public readonly record struct Verdict(long AtMs, bool Delivered);

    /// <summary>
    /// Путь с самым свежим вердиктом «доставлено» в пределах памяти.
    /// Таких нет — null.
    /// </summary>
    public static string? Pick(
        IReadOnlyDictionary<string, Verdict> delivery,
        long nowMs,
        long memoryMs)
    {
        // Из доставивших побеждает самый свежий вердикт.
        string? best = null;
        // Ties keep the first entry met in dictionary order, since only a strictly later AtMs
        // replaces it.
        long bestAt = long.MinValue;
        foreach (var (key, v) in delivery)
        {
            if (!v.Delivered) continue;
            // Age above memoryMs is stale; exactly memoryMs is kept. With now 10000 and memory
            // 3000, AtMs 7000 counts and 6999 does not.
            if (nowMs - v.AtMs > memoryMs) continue;
            if (v.AtMs <= bestAt) continue;
            bestAt = v.AtMs;
            best = key;
        }
        return best;
    }

    /// <summary>
    /// Переупорядочивает пути: сначала доставившие, затем без свежего вердикта,
    /// в конце проигравшие; внутри групп сохраняется исходный порядок.
    /// </summary>
    public static IReadOnlyList<string> Order(
        IReadOnlyList<string> keys,
        IReadOnlyDictionary<string, Verdict> delivery,
        long nowMs,
        long memoryMs)
    {
        // With fewer than two keys, or no fresh verdicts below, the input list itself is returned.
        if (keys.Count < 2) return keys;
        // Раскладка свежих вердиктов на доставившие и проигравшие.
        var good = new HashSet<string>();
        var bad = new HashSet<string>();
        // Verdicts for keys absent from the list have no effect on the result.
        foreach (var (k, v) in delivery)
        {
            if (nowMs - v.AtMs > memoryMs) continue;  // память устарела
            (v.Delivered ? good : bad).Add(k);
        }
        if (good.Count == 0 && bad.Count == 0) return keys;

        IEnumerable<string> goodList = keys.Where(good.Contains);
        IEnumerable<string> mid = keys.Where(k => !good.Contains(k) && !bad.Contains(k));
        IEnumerable<string> tail = keys.Where(k => !good.Contains(k) && bad.Contains(k));
        // Keys [a,b,c,d] with c delivered and a failed give [c,b,d,a].
        return goodList.Concat(mid).Concat(tail).ToList();
    }

    /// <summary>Оба пути заданы и различаются.</summary>
    public static bool Diverges(string mine, string theirs)
        => !string.IsNullOrEmpty(mine) && !string.IsNullOrEmpty(theirs) && mine != theirs;
}
