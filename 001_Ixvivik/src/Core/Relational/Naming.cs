namespace Ixvivik.Core.Relational;

/// <summary>
/// Every identifier in the engine's namespace is an opaque, immutable id. Naming is
/// therefore just a function of the id — there is no name table and no name to mangle.
/// </summary>
public static class Naming
{
    /// <summary>
    /// 32 hex digits with no dashes, so every derived identifier stays plain.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    public static string Table(string collectionId) => "c_" + collectionId;

    public static string Column(string fieldId) => "f_" + fieldId;

    public static string Column(string fieldId, string version) => "f_" + fieldId + "_" + version;

    public static string FkColumn(string relationId) => "fk_" + relationId;

    public static string Junction(string relationId) => "r_" + relationId;

    /// <summary>
    /// Doubling inner quotes keeps any identifier a single quoted SQL name.
    /// </summary>
    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
