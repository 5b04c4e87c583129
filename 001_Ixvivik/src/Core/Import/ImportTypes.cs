using Ixvivik.Core.Formulas;

namespace Ixvivik.Core.Import;

/// <summary>One row of a sheet, tied back to its position in the source file.</summary>
public sealed record SheetRow(int Number,
                              object?[] Cells)
{
    /// <summary>Where the row came from, for anything that reports a problem;
    /// null when there is no source, as for rows typed by hand.</summary>
    public string? Origin { get; init; }

    /// <summary>The cells of this row that hold a formula rather than a value, by column.</summary>
    public IReadOnlyDictionary<int, FormulaNode>? Formulas { get; init; }

    /// <summary>The formula in the given column, or null when that cell only holds a value.</summary>
    public FormulaNode? FormulaAt(int column)
        => Formulas is not null && Formulas.TryGetValue(column, out var node) ? node : null;

    /// <summary>Who reports this row: the sheet or file when there is one, and always the row.</summary>
    public string Where => Origin is not null
        ? Localization.Loc.F("{0}, fila {1}", Origin, Number)
        : Localization.Loc.F("Fila {0}", Number);
}

/// <summary>A sheet as it is read from the source: its position and its contents, still as
/// text, with everything else (types, required, unique) left out on purpose.</summary>
public sealed record SheetData(string Name,
                               IReadOnlyList<SheetRow> Rows,
                               int Width)
{
    public bool Hidden { get; init; }

    /// <summary>
    /// Defaulting to an empty list lets FormatOf answer None for every column rather than fail on
    /// null.
    /// </summary>
    public IReadOnlyList<NumberFormatHint> Formats { get; init; } = Array.Empty<NumberFormatHint>();

    /// <summary>The number format of a column, or <see cref="NumberFormatHint.None"/>.</summary>
    public NumberFormatHint FormatOf(int column)
        => column < Formats.Count ? Formats[column] : NumberFormatHint.None;

    public string? Source { get; init; }

    /// <summary>What this sheet is called in the file it came from, as opposed to
    /// <see cref="Name"/>, which an import may have changed for the rule's sake.</summary>
    public string SourceName => Source ?? Name;

    public int FirstColumn { get; init; }
}

/// <summary>An Excel error value stored in a cell (#REF!, #N/A and so on).</summary>
public sealed record ExcelError(string Code)
{
    public override string ToString() => Code;
}

/// <summary>The type an inspection picked for a column, and nothing more.</summary>
public sealed record InferredColumn(string TypeKey, string ConfigJson);

/// <summary>How many of a column's distinct values turn out to match another table.</summary>
public sealed record LinkMatch(int Distinct, int Matched)
{
    /// <summary>
    /// A column counts as a likely link when at least 80% of its distinct values match: 8 of 10 is
    /// likely, 7 of 10 is not. With no distinct values it is never likely.
    /// </summary>
    public bool IsLikely => Distinct > 0 && Matched * 10 >= Distinct * 8;
}

/// <summary>What a sheet holds beyond its data: subtotals, notes and blank lines.
/// The rows stay where they are, so a report can be rebuilt the same way.</summary>
public sealed record RowLayout(IReadOnlyList<SheetRow> Rows,
                               IReadOnlyList<string> Sections,
                               IReadOnlyList<string> SectionNames,
                               int Totals,
                               int Notes,
                               int Blanks)
{
    public bool HasSections => SectionNames.Count > 0;

    /// <summary>
    /// Extras is the count of non-data rows: totals, notes and blanks together.
    /// </summary>
    public int Extras => Totals + Notes + Blanks;

    /// <summary>The block a definition's rows are turned into, in the order they came.</summary>
    public IReadOnlyList<SheetRow> Template { get; init; } = Array.Empty<SheetRow>();
}

/// <summary>Turns the words a sheet is made of into the words an app is made of.</summary>
public static class ImportNaming
{
    /// <summary>
    /// The plural of a one word name, keeping the case the word came in with:
    /// <c>Espacio</c> is <c>Espacios</c> and <c>ESPACIO</c> is <c>ESPACIOS</c>.
    /// A word ending in a vowel takes <c>S</c>, one ending in a consonant takes
    /// <c>ES</c>. Languages other than Spanish and English keep the word as it is.
    /// </summary>
    public static string Plural(string singular)
    {
        var word = singular.Trim();
        // An empty or blank word returns here, before the last character is read.
        if (word.Length == 0) return word;

        if (Localization.Loc.Language == "en") return EnglishPlural(word);
        if (Localization.Loc.Language != "es") return word;

        // The suffix's case follows only the last letter, so "EspaciO" gets an upper case "S".
        var last = char.ToLowerInvariant(word[^1]);
        if (last is 's' or 'x') return word;                     // invariable
        // A final z is replaced rather than kept: "lápiz" becomes "lápices".
        if (last == 'z')                                          // lápiz -> lápices
            return word[..^1] + (char.IsUpper(word[^1]) ? "CES" : "ces");

        // Words ending in a vowel, including accented á, é and ó, take a bare s.
        if ("aeiouáéó".Contains(last))
            return word + (char.IsUpper(word[^1]) ? "S" : "s");

        return word + (char.IsUpper(word[^1]) ? "ES" : "es");
    }

    /// <summary>
    /// The plural of an English one word name: an ending in s, x, z and the sibilants
    /// takes es, a consonant before a final y gives way to ies, and everything else
    /// takes a plain s, irregular nouns included.
    /// </summary>
    private static string EnglishPlural(string word)
    {
        // As in Spanish, the case of the suffix follows only the last letter.
        bool upper = char.IsUpper(word[^1]);
        string lower = word.ToLowerInvariant();

        if (lower.EndsWith("s") || lower.EndsWith("x") || lower.EndsWith("ch") ||
            lower.EndsWith("sh") || lower.EndsWith("z"))
            return word + (upper ? "ES" : "es");

        // The length check keeps lower[^2] in range. "city" becomes "cities", while "day" becomes
        // "days".
        if (lower.EndsWith("y") && lower.Length > 1 &&
            !"aeiou".Contains(lower[^2]))
            return word[..^1] + (upper ? "IES" : "ies");

        return word + (upper ? "S" : "s");
    }

    /// <summary>A name that no other one already takes, built by adding a number the
    /// way a copied file is named.</summary>
    public static string Unique(string name, Func<string, bool> taken)
    {
        if (!taken(name)) return name;

        // Numbering starts at 2, so the first clash gives "Name (2)". The loop only ends when the
        // taken callback rejects a candidate.
        for (var n = 2; ; n++)
        {
            // The invariant culture keeps the number in plain digits whatever the user's culture.
            var candidate = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{name} ({n})");
            if (!taken(candidate)) return candidate;
        }
    }

    /// <summary>A series title, tidied for display: trailing colons are dropped,
    /// and a block that came in all upper case is put in sentence case.</summary>
    public static string Calm(string text)
    {
        // The second Trim removes the space a colon leaves behind, so "Notas :" becomes "Notas".
        var trimmed = text.Trim().TrimEnd(':').Trim();
        var letters = trimmed.Where(char.IsLetter).ToList();
        // Text with fewer than two letters, or with any lower case letter, is returned only
        // trimmed. Only text written entirely in upper case is recased, and this check also
        // guarantees the text is not empty before indexing its first character.
        if (letters.Count < 2 || letters.Any(char.IsLower)) return trimmed;

        // "RESUMEN ANUAL:" becomes "Resumen anual". Both steps use the current culture, so letters
        // are cased by the user's language rules.
        var lower = trimmed.ToLower(System.Globalization.CultureInfo.CurrentCulture);
        return char.ToUpper(lower[0], System.Globalization.CultureInfo.CurrentCulture) + lower[1..];
    }
}
