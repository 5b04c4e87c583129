namespace Ixvivik.Data;

/// <summary>What an import created -- the collections that were filled, and how many
/// of each. The host uses it to tell the user what came in.</summary>
public sealed record ImportedCollection(string Id, string Name, int Records);

/// <summary>
/// Collections are listed in creation order, so the first entry is the one to open first;
/// when nothing was created, FirstCollectionId is null. ComputedFields defaults to zero and
/// FormulaWarnings to an empty list unless set.
/// </summary>
public sealed record ImportOutcome(
    IReadOnlyList<ImportedCollection> Collections,
    int RowsImported,
    int CellsBlanked,
    int RecordsAddedByLinks,
    IReadOnlyList<string> Examples)
{
    /// <summary>The collection to open first -- the first one made.</summary>
    public string? FirstCollectionId => Collections.Count > 0 ? Collections[0].Id : null;

    /// <summary>Formula fields that were wired and computed.</summary>
    public int ComputedFields { get; init; }

    /// <summary>Formula fields that were set aside because their formula could not be
    /// evaluated.</summary>
    public IReadOnlyList<string> FormulaWarnings { get; init; } = Array.Empty<string>();
}
