using Ixvivik.Core.Localization;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Schema;

/// <summary>How a record presents itself: its title, and a line of the fields that give it context.</summary>
public static class RecordText
{
    /// <summary>The title shown when a record has none.</summary>
    public static string Untitled => Loc.T("(sin título)");

    /// <summary>The record's title.</summary>
    public static string Title(Collection collection, RecordRow row)
        => collection.TitleField is { } field && row.Display.TryGetValue(field.Id, out var value)
           && !string.IsNullOrWhiteSpace(value)
            ? value
            : Untitled;

    /// <summary>
    /// The fields of a record worth seeing at a glance — everything except the title and any
    /// reverse link — loudest first: a linked record and an amount say more than a number and a check.
    /// </summary>
    public static IEnumerable<string> SummaryParts(Collection collection, RecordRow row, Field? skip = null)
    {
        // The title field is left out of the summary, since the title already shows it.
        var titleField = collection.TitleField;

        return collection.Fields
            .Where(f => f != titleField && f != skip && !f.IsReverse)
            .OrderBy(SummaryPriority)
            .Select(f =>
            {
                // A boolean is read from the stored value, not the display text, so an unset check
                // adds nothing to the line.
                if (f.Type is BooleanType)
                {
                    var set = row.Values.GetValueOrDefault(f.Id) is long l && l == 1;  // bool is stored as 1/0
                    return set ? f.Name : "";   // a check mark reads better as a word than as "no"
                }
                // A number reads under its own name: "19" alone says nothing.
                if (f.Type is IntegerType or DecimalType)
                {
                    // An empty number is dropped rather than shown as its bare name.
                    return row.Display.GetValueOrDefault(f.Id) is { Length: > 0 } shown ? f.Name + " " + shown : "";
                }
                // A missing display value becomes empty and is then filtered out below.
                return row.Display.GetValueOrDefault(f.Id) ?? "";
            })
            .Where(v => v.Length > 0);
    }

    /// <summary>The loudest <paramref name="parts"/> fields, on one line.</summary>
    public static string Summary(Collection collection, RecordRow row, Field? skip = null, int parts = 3)
        => string.Join("  ·  ", SummaryParts(collection, row, skip).Take(parts));

    /// <summary>
    /// Which fields say the most about a record, at a glance. The consequential ones come first,
    /// whatever the user's column order happens to be.
    /// </summary>
    private static int SummaryPriority(Field field) => field.Type switch
    {
        LinkType => 0,    // — works with whom
        CurrencyType => 1, // — with how much
        DateType or TimeType => 2, // — when
        ChoiceType => 3, // — doing what
        IntegerType or DecimalType => 4, // (under its own name — see SummaryParts)
        BooleanType => 5, // (rendered as its name — see SummaryParts)
        ShortTextType => 6, // — in a few words
        _ => 7,
    };

    /// <summary>The whole record as one comparable string — what a search reads.</summary>
    public static string SearchText(RecordRow row)
        => TextSearch.Normalize(string.Join(" \u0001 ", row.Display.Values));
}

/// <summary>Comparing text the way the user means it: ignoring case and accents.</summary>
public static class TextSearch
{
    /// <summary>Lower-cased and with the marks stripped off — "ESPLÁ" becomes "espla".</summary>
    public static string Normalize(string text)
    {
        // FormD splits "á" into "a" plus a combining acute, so dropping the mark leaves the base
        // letter: "ESPLÁ" gives "espla".
        var decomposed = text.Normalize(System.Text.NormalizationForm.FormD);
        var kept = new System.Text.StringBuilder(decomposed.Length);

        foreach (var c in decomposed)
        {
            // NFD splits an accented letter into the letter and its mark; the mark doesn't belong to it.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                // Invariant lower-casing keeps the result the same whatever the interface language
                // is.
                kept.Append(char.ToLowerInvariant(c));
            }
        }

        return kept.ToString();
    }

    /// <summary>The query's words, each to be sought on its own.</summary>
    public static string[] Terms(string? query)
        => string.IsNullOrWhiteSpace(query)
            ? []
            : Normalize(query).Split(' ',
                  StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>All of the query's words appear — in any order, or together or apart.</summary>
    public static bool Contains(string normalized, string[] terms)
    {
        // Each term is sought on its own, so "garcia ana" also finds "Ana García".
        foreach (var term in terms)
        {
            // Ordinal comparison is enough because both sides have already gone through Normalize.
            if (!normalized.Contains(term, StringComparison.Ordinal))
            {
                return false;
            }
        }

        // An empty term list matches every record, so a blank query hides nothing.
        return true;
    }
}
