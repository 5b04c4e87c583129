using System.Globalization;
using System.Text;
using Ixvivik.Core.Localization;

namespace Ixvivik.Core.Formulas;

/// <summary>
/// Las funciones con las que se escribe una fórmula: su nombre en el Excel en inglés, su nombre en cada idioma
/// y cuántos valores admiten entre los paréntesis.
/// </summary>
public static class FormulaFunctions {

    // Los nombres, su idioma y el número de valores que admiten.

    private static Info Fn(string name, int min, int max,
        string es, string pt, string fr, string de, string it, string ru, params string[] aliases)
        => new(name, min, max, new() {
            ["es"] = es, ["pt"] = pt, ["fr"] = fr,
            ["de"] = de, ["it"] = it, ["ru"] = ru,
        }, aliases);

    /// <summary>
    /// Each entry lists the canonical English name, the minimum and maximum argument count, then
    /// the es, pt, fr, de, it and ru names, then extra aliases. Names shared across languages or
    /// entries (MIN, SI, SE, DATA, FALSO) map to the same Info, so sharing is harmless only while
    /// the shared spelling means the same function.
    /// </summary>
    private static readonly Info[] All = {
        // De cálculo.
        Fn("SUM", 1, 255, "SUMA", "SOMA", "SOMME", "SUMME", "SOMMA", "СУММ"),
        Fn("AVERAGE", 1, 255, "PROMEDIO", "MÉDIA", "MOYENNE", "MITTELWERT", "MEDIA", "СРЗНАЧ"),
        Fn("MIN", 1, 255, "MIN", "MÍNIMO", "MIN", "MIN", "MIN", "МИН"),
        Fn("MAX", 1, 255, "MAX", "MÁXIMO", "MAX", "MAX", "MAX", "МАКС"),
        Fn("ROUND", 1, 2, "REDONDEAR", "ARRED", "ARRONDI", "RUNDEN", "ARROTONDA", "ОКРУГЛ"),
        Fn("ROUNDUP", 1, 2, "REDONDEAR.MAS", "ARREDONDAR.PARA.CIMA", "ARRONDI.SUP", "AUFRUNDEN", "ARROTONDA.PER.ECC", "ОКРУГЛВВЕРХ"),
        Fn("ROUNDDOWN", 1, 2, "REDONDEAR.MENOS", "ARREDONDAR.PARA.BAIXO", "ARRONDI.INF", "ABRUNDEN", "ARROTONDA.PER.DIF", "ОКРУГЛВНИЗ"),
        Fn("INT", 1, 1, "ENTERO", "INT", "ENT", "GANZZAHL", "INT", "ЦЕЛОЕ"),
        Fn("TRUNC", 1, 2, "TRUNCAR", "TRUNCAR", "TRONQUE", "KÜRZEN", "TRONCA", "ОТБР"),
        Fn("ABS", 1, 1, "ABS", "ABS", "ABS", "ABS", "ABS", "ABS"),
        Fn("MOD", 2, 2, "RESIDUO", "MOD", "MOD", "REST", "RESTO", "ОСТАТ"),
        Fn("POWER", 2, 2, "POTENCIA", "POTÊNCIA", "PUISSANCE", "POTENZ", "POTENZA", "СТЕПЕНЬ"),
        Fn("SQRT", 1, 1, "RAIZ", "RAIZ", "RACINE", "WURZEL", "RADQ", "КОРЕНЬ"),
        // De lógica.
        Fn("IF", 2, 3, "SI", "SE", "SI", "WENN", "SE", "ЕСЛИ"),
        Fn("IFERROR", 2, 2, "SI.ERROR", "SEERRO", "SIERREUR", "WENNFEHLER", "SE.ERRORE", "ЕСЛИОШИБКА"),
        Fn("AND", 1, 255, "Y", "E", "ET", "UND", "E", "И"),
        Fn("OR", 1, 255, "O", "OU", "OU", "ODER", "O", "ИЛИ"),
        Fn("NOT", 1, 1, "NO", "NÃO", "NON", "NICHT", "NON", "НЕ"),
        Fn("ISBLANK", 1, 1, "ESBLANCO", "ÉCÉL.VAZIA", "ESTVIDE", "ISTLEER", "VAL.VUOTO", "ЕПУСТО"),
        // De fecha y hora.
        Fn("TODAY", 0, 0, "HOY", "HOJE", "AUJOURDHUI", "HEUTE", "OGGI", "СЕГОДНЯ"),
        Fn("YEAR", 1, 1, "AÑO", "ANO", "ANNEE", "JAHR", "ANNO", "ГОД"),
        Fn("MONTH", 1, 1, "MES", "MÊS", "MOIS", "MONAT", "MESE", "МЕСЯЦ"),
        Fn("DAY", 1, 1, "DIA", "DIA", "JOUR", "TAG", "GIORNO", "ДЕНЬ"),
        Fn("DATE", 3, 3, "FECHA", "DATA", "DATE", "DATUM", "DATA", "ДАТА"),
        Fn("EDATE", 2, 2, "FECHA.MES", "DATAM", "MOIS.DECALER", "EDATUM", "DATA.MESE", "ДАТАМЕС"),
        // De texto.
        Fn("CONCATENATE", 1, 255, "CONCATENAR", "CONCATENAR", "CONCATENER", "VERKETTEN", "CONCATENA", "СЦЕПИТЬ", "CONCAT"),
        Fn("UPPER", 1, 1, "MAYUSC", "MAIÚSCULA", "MAJUSCULE", "GROSS", "MAIUSC", "ПРОПИСН"),
        Fn("LOWER", 1, 1, "MINUSC", "MINÚSCULA", "MINUSCULE", "KLEIN", "MINUSC", "СТРОЧН"),
        Fn("PROPER", 1, 1, "NOMPROPIO", "PRI.MAIÚSCULA", "NOMPROPRE", "GROSS2", "MAIUSC.INIZ", "ПРОПНАЧ"),
        Fn("TRIM", 1, 1, "ESPACIOS", "ARRUMAR", "SUPPRESPACE", "GLÄTTEN", "ANNULLA.SPAZI", "СЖПРОБЕЛЫ", "RECORTAR"),
        Fn("LEFT", 1, 2, "IZQUIERDA", "ESQUERDA", "GAUCHE", "LINKS", "SINISTRA", "ЛЕВСИМВ"),
        Fn("RIGHT", 1, 2, "DERECHA", "DIREITA", "DROITE", "RECHTS", "DESTRA", "ПРАВСИМВ"),
        Fn("MID", 3, 3, "EXTRAE", "EXT.TEXTO", "STXT", "TEIL", "STRINGA.ESTRAI", "ПСТР"),
        Fn("LEN", 1, 1, "LARGO", "NÚM.CARACT", "NBCAR", "LÄNGE", "LUNGHEZZA", "ДЛСТР"),
    };

    /// <summary>
    /// Keys must match the language codes used in Info.Local and Loc.Language; a language missing
    /// here falls back to TRUE and FALSE.
    /// </summary>
    private static readonly Dictionary<string, (string Yes, string No)> Booleans = new() {
        ["es"] = ("VERDADERO", "FALSO"),
        ["pt"] = ("VERDADEIRO", "FALSO"),
        ["fr"] = ("VRAI", "FAUX"),
        ["de"] = ("WAHR", "FALSCH"),
        ["it"] = ("VERO", "FALSO"),
        ["ru"] = ("ИСТИНА", "ЛОЖЬ"),
    };

    /// <summary>
    /// Indexes every spelling (aliases, the canonical name and each translation) under its
    /// normalized key. When two entries share a spelling, the later one in All wins, because the
    /// assignment overwrites.
    /// </summary>
    private static Dictionary<string, Info> BuildIndex() {
        // Ordinal comparison is enough because Key already trims, upper-cases and strips accents.
        Dictionary<string, Info> index = new(StringComparer.Ordinal);
        foreach (Info i in All) {
            // Append and Concat are lazy, so nothing is copied before the loop walks the names.
            foreach (string name in i.Aliases.Append(i.Name).Concat(i.Local.Values))
                index[Key(name)] = i;
        }
        return index;
    }

    /// <summary>
    /// Built once when the static fields initialize, after All, which is declared above it; moving
    /// this field above All would index a null array.
    /// </summary>
    private static readonly Dictionary<string, Info> ByName = BuildIndex();

    /// <summary>
    /// El nombre canónico de una de ellas, en mayúsculas y el Excel en inglés, o null si no es una de las
    /// soportadas. <see cref="LocalName"/> lo lleva al idioma actual cuando lo hay.
    /// </summary>
    public static string? Canonical(string name) => ByName.TryGetValue(Key(name), out Info? info) ? info.Name : null;

    /// <summary>
    /// El nombre de una de ellas en el idioma actual, o el mismo que se le dio si no es una de las soportadas.
    /// </summary>
    public static string LocalName(string canonical)
        => ByName.TryGetValue(Key(canonical), out Info? info) ? NameIn(info, Loc.Language) : canonical;

    // El nombre de una de ellas en ese idioma, y si no tiene traducción el del Excel en inglés.
    private static string NameIn(Info info, string language) => info.Local.GetValueOrDefault(language) ?? info.Name;

    /// <summary>El nombre de Verdadero o Falso en el idioma actual, o TRUE y FALSE si no lo tiene.</summary>
    public static string BooleanName(bool value)
        => Booleans.TryGetValue(Loc.Language, out (string yes, string no) names)
            ? (value ? names.yes : names.no)
            : value ? "TRUE" : "FALSE";

    /// <summary>
    /// Si el nombre es el Verdadero o el Falso de un idioma tratado —o del Excel en inglés—. Null si no lo es.
    /// </summary>
    public static bool? ParseBoolean(string upper) {
        // The comparison is exact, so the caller must pass the text already trimmed and
        // upper-cased; accents are not stripped here, unlike function names.
        if (upper is "TRUE") return true;
        if (upper is "FALSE") return false;
        // Every language is tried, not only the current one, so "VRAI" reads as true even when the
        // interface is in Spanish.
        foreach ((string yes, string no) in Booleans.Values) {
            if (upper == yes) return true;
            if (upper == no) return false;
        }
        return null;
    }

    /// <summary>
    /// El mensaje con que se da por mala la llamada a una de ellas con tantos valores entre los paréntesis,
    /// o null si caben.
    /// </summary>
    public static string? CheckArity(string canonical, int count) {
        // The indexer throws KeyNotFoundException for an unknown name, so callers must pass a name
        // that Canonical accepted.
        Info info = ByName[Key(canonical)];
        if (count >= info.Min && count <= info.Max) return null;
        string name = NameIn(info, Loc.Language);
        // A fixed count gets a precise message: MOD with 1 value says it takes 2 values; TODAY
        // with any value says it takes none.
        if (info.Min == info.Max) return info.Min switch {
            0 => Loc.F("{0}() no lleva valores entre los paréntesis.", name),
            1 => Loc.F("{0} lleva un valor entre los paréntesis.", name),
            _ => Loc.F("{0} lleva {1} valores separados por punto y coma.", name, info.Min),
        };
        // For a range, the message states only the side that was broken. ROUND with 3 values
        // reports a maximum of 2.
        return count < info.Min
            ? Loc.F("A {0} le faltan valores entre los paréntesis.", name)
            : Loc.F("{0} lleva como máximo {1} valores.", name, info.Max);
    }

    /// <summary>Los nombres de todas ellas en el idioma actual.</summary>
    public static IEnumerable<string> LocalNames => All.Select(i => NameIn(i, Loc.Language));
    /// <summary>
    /// Builds the lookup key: trimmed, upper-cased, without the _XLFN. or _XLWS. prefix, and
    /// without combining marks. For example, " média " becomes "MEDIA", which equals the Italian
    /// name, so both resolve to AVERAGE.
    /// </summary>
    private static string Key(string name) {
        string key = name.Trim().ToUpperInvariant();
        foreach (string prefix in new[] { "_XLFN.", "_XLWS." })
            if (key.StartsWith(prefix, StringComparison.Ordinal)) key = key[prefix.Length..];
        // Sin acento, en mayúsculas y en una forma, para que el nombre valga escrito con o sin la letra acentuada.
        string decomposed = key.Normalize(NormalizationForm.FormD);
        // FormD splits "Ñ" into "N" plus a combining tilde; dropping the NonSpacingMark characters
        // leaves "N", so "AÑO" and "ANO" give the same key.
        System.Text.StringBuilder sb = new(decomposed.Length);
        foreach (char c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Min and Max bound the number of arguments inclusively; Local holds the translation for each
    /// language code.
    /// </summary>
    private sealed record Info(
        string Name, int Min, int Max,
        Dictionary<string, string> Local, string[] Aliases);
}
