using System.Collections.Generic;

namespace Ixvivik.Data;

/// <summary>
/// A change to record data: the target record's ID, its new values,
/// and optionally a set of link target IDs per link field.
/// </summary>
public sealed record RecordChange(
    string Id,
    IReadOnlyDictionary<string, object> Values,
    IReadOnlyDictionary<string, List<string>> Links = null);
