using Ixvivik.Core.Import;

namespace Ixvivik.Data;

/// <summary>The data to pour into one new collection: its id, its name, the
/// columns to carry over, and the records themselves.</summary>
public sealed record ImportSheet(string Key, string CollectionName, IReadOnlyList<ImportColumn> Columns, IReadOnlyList<SheetRow> Rows);
