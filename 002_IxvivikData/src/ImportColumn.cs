namespace Ixvivik.Data;

// One column of the target table. A column may also carry extraction context
// (Kind, TargetSheetKey, Formula), set through the init accessors.
public sealed record ImportColumn(string Name, string TypeKey, string ConfigJson, bool IsTitle, int SourceIndex)
{
    /// <summary>
    /// Record equality also compares these init properties, so columns differing only in extraction
    /// context are unequal.
    /// </summary>
    public ImportColumnKind Kind { get; init; }

    public string TargetSheetKey { get; init; }

    public string Formula { get; init; }
}
