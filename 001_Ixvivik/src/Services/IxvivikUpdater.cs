/*
 * Checks for, downloads and launches an application update. CheckAsync reads a JSON manifest and
 * returns an UpdateInfo only when its version is strictly newer than the running one, as judged by
 * CompareVersions. DownloadAsync takes that UpdateInfo, asks PickMirrorAsync for the first mirror
 * that answers (falling back to the main url), and streams the installer to a temp file with
 * progress. It then requires and verifies the sha256 before returning the path for
 * LaunchInstaller. The manifest request and the mirror probes share one 20-second client, and the
 * installer body uses a separate 10-minute client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvivik.Services;

/// <summary>
/// Самообновление: JSON-манифест версии, гонка зеркал, скачивание
/// установщика с проверкой sha256 и его запуск.
/// </summary>
public static class IxvivikUpdater
{
    private const string ManifestUrl = "https://updates.example/api/version-win";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    // Скачка установщика: общий предел 10 минут.
    private static readonly HttpClient Download = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Size 0 means unknown and turns off the size check. Sha256 is lowercased here so it can be
    /// compared directly with the lowercase hex computed in DownloadAsync.
    /// </summary>
    public record UpdateInfo(
        string Version,
        string Url,
        IReadOnlyList<string> Mirrors,
        long Size,
        string Sha256,
        string Notes);

    /// <summary>Возвращает null, если обновление не нужно / сервер недоступен.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // Any failure becomes null, the same result as "no update": network errors, timeouts,
        // malformed JSON, or GetString called on a non-string field.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
            req.Headers.UserAgent.ParseAdd("Ixvivik");
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var text = await resp.Content.ReadAsStringAsync(ct);

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            // Only a strictly newer version passes. For example, manifest "1.2.10" against current
            // "1.2.9" compares 10 > 9, so an update is offered, while an equal version returns
            // null.
            if (version.Length == 0 || CompareVersions(version, CurrentVersion) <= 0) return null;

            // Empty mirror strings are dropped. A non-string element makes GetString throw, which
            // sends the whole check to the catch.
            var mirrors = root.TryGetProperty("mirrors", out var m) && m.ValueKind == JsonValueKind.Array
                ? m.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToList()
                : new List<string>();

            return new UpdateInfo(
                Version: version,
                Url: root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                Mirrors: mirrors,
                Size: root.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0,
                Sha256: root.TryGetProperty("sha256", out var h) ? (h.GetString() ?? "").ToLowerInvariant() : "",
                Notes: root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : ""
            );
        }
        catch
        {
            return null;
        }
    }

    // Числовое покомпонентное сравнение: нецифровой хвост части отбрасывается,
    // недостающие части считаются нулями.
    public static int CompareVersions(string a, string b)
    {
        // Each part keeps only its leading digits: "1.2rc3" parses to [1, 2]. An empty part or an
        // all-letter part becomes 0, and so does a digit run too large for int.
        static int[] Parse(string s) => (s ?? "").Split('.')
            .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .ToArray();

        var left = Parse(a);
        var right = Parse(b);
        // Missing parts count as zero, so "1.2" and "1.2.0" compare equal. The result is the sign
        // of the first differing part.
        for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            int c = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    public static string CurrentVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            // The revision part is left out. Without an entry assembly, the version reads as
            // "0.0.0", so any manifest version above zero looks newer.
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Гонка зеркал: HEAD ко всем сразу, побеждает первое, ответившее успехом.
    /// null — живых нет, вызывающий берёт основной url.
    /// </summary>
    public static async Task<string?> PickMirrorAsync(IReadOnlyList<string> mirrors, CancellationToken ct = default)
    {
        if (mirrors.Count == 0) return null;
        // The linked source lets caller cancellation stop the probes, and the 6-second cap below
        // bounds the whole race.
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Потолок гонки 6с.
        race.CancelAfter(TimeSpan.FromSeconds(6));
        // ToList starts every probe at once. Each probe swallows its own errors, including
        // cancellation, and returns null, so awaiting a finished probe never throws.
        var probes = mirrors.Select(async mirror =>
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Head, mirror);
                req.Headers.UserAgent.ParseAdd("Ixvivik");
                using var resp = await Http.SendAsync(req, race.Token);
                return resp.IsSuccessStatusCode ? mirror : null;
            }
            catch { return null; }
        }).ToList();
        while (probes.Count > 0)
        {
            var done = await Task.WhenAny(probes);
            probes.Remove(done);
            var hit = await done;
            // Cancelling aborts the probes still in flight; they finish with null and are not
            // awaited.
            if (hit != null) { race.Cancel(); return hit; }
        }
        return null;
    }

    /// <summary>
    /// Качает установщик во временный каталог; репортит прогресс 0..1.
    /// Без sha256 в манифесте скачанный файл удаляется и следует отказ.
    /// </summary>
    public static async Task<string> DownloadAsync(
        UpdateInfo info,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // With no mirrors, or none answering in time, the main url from the manifest is used.
        string chosen = await PickMirrorAsync(info.Mirrors, ct) ?? info.Url;
        // Ни зеркала, ни основного url: явный отказ.
        if (string.IsNullOrEmpty(chosen))
            throw new InvalidOperationException(Ixvivik.Resources.Strings.UpdNoSource);
        // The file name depends only on the version, so File.Create overwrites an earlier download
        // of the same version.
        string tempPath = Path.Combine(Path.GetTempPath(), $"Ixvivik-Setup-{info.Version}.exe");

        using (var req = new HttpRequestMessage(HttpMethod.Get, chosen))
        {
            req.Headers.UserAgent.ParseAdd("Ixvivik");
            // Reading only headers first lets the type and size checks reject a response before
            // its body is streamed.
            using var resp = await Download.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // HTML вместо .exe отвергается сразу.
            var mediaType = resp.Content.Headers.ContentType?.MediaType ?? "";
            if (mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
                || mediaType.Contains("html", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    string.Format(Ixvivik.Resources.Strings.UpdWrongType, mediaType));

            // If Content-Length is missing, the manifest size stands in. For example, with a
            // manifest size of 40,000,000, a length of 15,000,000 is below 20,000,000 and is
            // rejected, while any larger length passes.
            long total = resp.Content.Headers.ContentLength ?? info.Size;
            // Сверка с манифестом: меньше половины ожидаемого — не тот файл.
            if (info.Size > 0 && total > 0 && total < info.Size / 2)
                throw new InvalidOperationException(
                    string.Format(Ixvivik.Resources.Strings.UpdWrongSize, total, info.Size));
            using var src = await resp.Content.ReadAsStreamAsync(ct);
            using var dst = File.Create(tempPath);

            var buffer = new byte[81920];
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                // Progress is reported only when a total is known, and it is not clamped to 1.
                if (total > 0) progress?.Report((double)read / total);
            }
        }

        // The hash is checked only after the download, so a missing hash still costs a full
        // transfer before the file is deleted.
        if (string.IsNullOrEmpty(info.Sha256))
        {
            // Файл уже скачан — удаляем его перед отказом.
            try { File.Delete(tempPath); } catch { }
            throw new InvalidOperationException(Ixvivik.Resources.Strings.UpdNoHash);
        }

        // Проверка целостности.
        if (!string.IsNullOrEmpty(info.Sha256))
        {
            using var f = File.OpenRead(tempPath);
            // Convert.ToHexString returns uppercase, so it is lowercased to match the manifest
            // value.
            string got = Convert.ToHexString(await SHA256.HashDataAsync(f, ct)).ToLowerInvariant();
            if (got != info.Sha256)
            {
                // The read handle is closed first so the delete is not blocked by the open file.
                f.Close();
                try { File.Delete(tempPath); } catch { }
                throw new InvalidOperationException($"sha256 не совпал: ждали {info.Sha256}, получили {got}");
            }
        }

        return tempPath;
    }

    /// <summary>
    /// Запускает установщик с повышением прав в тихом режиме. Само приложение
    /// этот метод не закрывает.
    /// </summary>
    public static bool LaunchInstaller(string installerPath)
    {
        try
        {
            // Verb "runas" only works with UseShellExecute and asks for elevation. If the user
            // declines, Process.Start throws and the method returns false. True means only that
            // the installer started, not that installation finished.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/SILENT /NOCANCEL",
                UseShellExecute = true,
                Verb = "runas",
            };
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
