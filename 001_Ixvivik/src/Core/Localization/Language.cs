using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Ixvivik.Core.Localization;

/// <summary>One language the user can choose.</summary>
/// <param name="Code">The two-letter language code, e.g. "es".</param>
/// <param name="Name">The language written in itself, e.g. "Español".</param>
/// <param name="Culture">The regional format it usually comes with, e.g. "es-AR".</param>
public sealed record Language(string Code, string Name, string Culture)
{
    /// <summary>The language as the user sees it in a list.</summary>
    public override string ToString() => Name;
}

/// <summary>
/// Every string the app shows, translated from Spanish. Spanish is the language the user thinks
/// in, so it needs no table: what isn't translated is shown as it was written.
/// </summary>
public static class Loc
{
    /// <summary>The language a strange code falls back to.</summary>
    public const string Default = "es";

    /// <summary>The languages the user may choose.</summary>
    public static IReadOnlyList<Language> Languages { get; } =
    [
        new("es", "Español", "es-AR"),
        new("en", "English", "en-US"),
        new("pt", "Português", "pt-BR"),
        new("fr", "Français", "fr-FR"),
        new("de", "Deutsch", "de-DE"),
        new("it", "Italiano", "it-IT"),
        new("ru", "Русский", "ru-RU"),
        new("zh", "中文（简体）", "zh-CN"),
        new("ja", "日本語", "ja-JP"),
        new("ko", "한국어", "ko-KR"),
    ];

    /// <summary>
    /// Each language is read once and kept; Gate guards this map because For may run on any thread.
    /// </summary>
    private static readonly Dictionary<string, Translator> Loaded = new(StringComparer.Ordinal);
    private static readonly object Gate = new();

    /// <summary>The language from now on — the one <see cref="T"/> reads.</summary>
    public static Translator Current { get; private set; } = For(Default);

    /// <summary>The chosen language's code.</summary>
    public static string Language => Current.Code;

    /// <summary>Its regional format: the date formats follow it.</summary>
    public static CultureInfo Culture => Current.Culture;

    /// <summary>Chooses the language, everywhere at once.</summary>
    public static void Use(string code)
    {
        // Current is swapped first, so T answers in the new language before the culture changes.
        Current = For(code);

        // Threads started from now on take it too, not only this one.
        CultureInfo.DefaultThreadCurrentUICulture = Current.Culture;
        // The calling thread's culture is set directly too; the default only reaches threads
        // started later.
        CultureInfo.CurrentUICulture = Current.Culture;
    }

    /// <summary>A code the app knows how to work with.</summary>
    public static string Normalize(string? code)
    {
        // A null or blank code falls through to Default.
        var clean = (code ?? "").Trim().ToLowerInvariant();

        // A code may say more than the language: "pt_BR" still means "pt".
        var cut = clean.IndexOfAny(['-', '_']);
        // cut > 0 ignores a leading separator; "-es" is left whole and then falls back to Default.
        if (cut > 0)
        {
            clean = clean[..cut];
        }

        // An unknown language such as "xx" becomes "es" rather than failing.
        return Languages.Any(l => l.Code == clean) ? clean : Default;
    }

    /// <summary>A translator for <paramref name="code"/>'s language.</summary>
    public static Translator For(string? code)
    {
        var normalized = Normalize(code);

        lock (Gate)
        {
            if (!Loaded.TryGetValue(normalized, out var translator))
            {
                // Normalize only returns listed codes, so First always finds a match.
                translator = new Translator(
                    Languages.First(l => l.Code == normalized),
                    Read(normalized));
                Loaded[normalized] = translator;
            }

            return translator;
        }
    }

    /// <summary>Spanish's own text.</summary>
    public static string T(string text) => Current.T(text);

    /// <summary>Spanish's own text, somewhere that can't take <see cref="T"/> yet — a static
    /// initializer runs before a language is chosen, and <see cref="T"/> reads <see cref="Current"/>.
    /// It registers the string for extraction; the caller translates lazily with <see cref="T"/>.</summary>
    public static string N(string text) => text;

    /// <summary>Spanish's own text, filled in.</summary>
    public static string F(string format, params object[] args) => Current.F(format, args);

    // Every translation into one language, gathered from all the embedded text files.
    private static Dictionary<string, string> Read(string code)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Spanish is the source text, so its map is empty and T returns the key.
        if (code == Default)
        {
            return map;   // untranslated, the code is the text
        }

        var assembly = typeof(Loc).Assembly;

        // Files keep their file names in the namespace, and their languages as keys inside.
        foreach (var resource in assembly.GetManifestResourceNames()
                                         .Where(n => n.Contains(".Localization.Textos.", StringComparison.Ordinal)
                                                     && n.EndsWith(".json", StringComparison.Ordinal)))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            // GetBuffer may be longer than the data, so only the written length is read.
            ReadFile(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), code, map);
        }

        return map;
    }

    // { "Found?": { "es": "¿Encontrado?", "en": "Found?" }, … }
    private static void ReadFile(ReadOnlySpan<byte> json, string code, Dictionary<string, string> map)
    {
        var reader = new Utf8JsonReader(json, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        // A file that does not open with an object adds nothing; entries read before a malformed
        // point are kept.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            return;
        }

        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var text = reader.GetString()!;
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return;
            }

            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                // The key is compared before reading the value, since Read moves past the property
                // name.
                var matches = reader.ValueTextEquals(code);
                if (!reader.Read())
                {
                    return;
                }

                // A value that is not a string is skipped, along with its language.
                if (matches && reader.TokenType == JsonTokenType.String)
                {
                    var translated = reader.GetString();
                    // An empty translation is ignored, so the Spanish text still shows.
                    if (!string.IsNullOrEmpty(translated))
                    {
                        map[text] = translated;
                    }
                }
            }
        }
    }
}

/// <summary>One language's translation of Spanish's own texts.</summary>
public sealed class Translator
{
    private readonly IReadOnlyDictionary<string, string> _texts;

    internal Translator(Language language, IReadOnlyDictionary<string, string> texts)
    {
        Language = language;
        _texts = texts;
        // Throws for a culture name the platform does not know; every listed name is a standard
        // one.
        Culture = CultureInfo.GetCultureInfo(language.Culture);
    }

    public Language Language { get; }
    public string Code => Language.Code;

    /// <summary>The regional format this language usually comes with.</summary>
    public CultureInfo Culture { get; }

    /// <summary>Spanish's own text, unless a translation of it exists.</summary>
    public string T(string text) => _texts.TryGetValue(text, out var translated) ? translated : text;

    /// <summary>Spanish's own text, filled in.</summary>
    public string F(string format, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(format), args);
}

/// <summary>When something happened, the way the user means it: "hoy a las 10:42", not a timestamp.</summary>
public static class When
{
    /// <summary>
    /// <paramref name="capital"/> opens a sentence ("Hoy, 10:42"); off, it reads on from one ("… hoy a las 10:42").
    /// <paramref name="today"/> is the day it should be measured from — by default, whatever today is.
    /// </summary>
    public static string Text(DateTime when, bool capital, DateTime? today = null)
    {
        var culture = Loc.Culture;
        var day = (today ?? DateTime.Today).Date;
        // Invariant 24-hour time, the same in every language: "10:42".
        var time = when.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        // Dates are compared by day only; a time later today still counts as "hoy".
        if (when.Date == day)
        {
            return capital ? Loc.F("Hoy, {0}", time) : Loc.F("hoy a las {0}", time);
        }

        if (when.Date == day.AddDays(-1))
        {
            return capital ? Loc.F("Ayer, {0}", time) : Loc.F("ayer a las {0}", time);
        }

        // Spanish orders the date as "lunes 5 de febrero, 10:42"; the patterns below say how.
        var date = Loc.Language == "es"
            ? (when.Year == day.Year
                ? when.ToString("dddd d 'de' MMMM", culture)
                : when.ToString("d 'de' MMMM 'de' yyyy", culture))
            : (when.Year == day.Year
                ? when.ToString("dddd", culture) + ", " + when.ToString(culture.DateTimeFormat.MonthDayPattern, culture)
                : when.ToString("D", culture));

        // Only the opening form is capitalized, with the culture's rules: "lunes 5 de febrero"
        // becomes "Lunes 5 de febrero, 10:42".
        return capital ? Loc.F("{0}, {1}", Capitalize(date, culture), time) : Loc.F("el {0} a las {1}", date, time);
    }

    private static string Capitalize(string text, CultureInfo culture)
        => text.Length == 0 ? text : char.ToUpper(text[0], culture) + text[1..];
}
