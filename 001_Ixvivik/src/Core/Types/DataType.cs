using System.Globalization;
using System.Text.Json;
using Ixvivik.Core.Localization;

namespace Ixvivik.Core.Types;

/// <summary>
/// Resultado de interpretar lo que ha escrito la persona. Nunca lanza
/// excepciones: los mensajes ya vienen traducidos y listos para mostrar.
/// </summary>
public readonly record struct ParseResult(bool Ok, object? Value, string? Error)
{
    /// <summary>
    /// Success with a null value means "store null", which is not the same as a failure.
    /// </summary>
    public static ParseResult Success(object? value) => new(true, value, null);
    /// <summary>
    /// The value on failure is always null; only Error carries meaning.
    /// </summary>
    public static ParseResult Fail(string error) => new(false, null, error);
}

/// <summary>
/// Tipo de dato de un campo. Una única definición, tres usos: leer lo que
/// escribe una persona, guardarlo y mostrarlo.
/// </summary>
public abstract class DataType
{
    /// <summary>Identificador estable. No se cambia nunca: los esquemas lo guardan.</summary>
    public abstract string Key { get; }

    /// <summary>Nombre que ve la persona, en su idioma.</summary>
    public abstract string DisplayName { get; }

    /// <summary>Tipo de SQLite con el que se guarda de verdad.</summary>
    public abstract string SqlType { get; }

    /// <summary>Qué editor se le ofrece al usuario para este campo.</summary>
    public abstract EditorKind Editor { get; }

    /// <summary>
    /// Lo que se escribe → el valor con el que se guarda, o
    /// <see cref="ParseResult.Value"/> a null para guardar el valor nulo.
    /// Si no se entiende, <see cref="ParseResult.Ok"/> es falso y
    /// <see cref="ParseResult.Error"/> trae el mensaje.
    /// </summary>
    public abstract ParseResult Parse(string input);

    /// <summary>Valor guardado → texto que se enseña en pantalla.</summary>
    public abstract string Format(object? stored);

    /// <summary>¿Es un número?</summary>
    public virtual bool IsNumeric => false;

    /// <summary>¿Se ordena bien? Fecha, hora y los números se comparan tal cual; el texto, no.</summary>
    public virtual bool IsOrderable => false;

    /// <summary>¿Es texto de verdad?</summary>
    public virtual bool IsTextual => false;

    /// <summary>¿Se puede buscar y ordenar por ello?</summary>
    public virtual bool IsFilterable => true;

    /// <summary>Solo para los campos de elección.</summary>
    public virtual IReadOnlyList<string> Options => Array.Empty<string>();

    /// <summary>
    /// Condición de integridad para la columna, o null. Se escribe en SQL;
    /// la aplica la base de datos, no <see cref="Parse"/>.
    /// </summary>
    public virtual string? CheckSql(string quotedColumn) => null;

    /// <summary>
    /// Null, empty and whitespace-only input all count as blank. Most Parse methods turn that into
    /// a successful null.
    /// </summary>
    protected static bool IsBlank(string? s) => string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Whether each of the culture's group separators in the text is followed by exactly three
    /// digits: where "." groups thousands, "1.500" reads as 1500 but "12.5" is not read as 125.
    /// </summary>
    protected static bool GroupedByThree(string text, CultureInfo culture) =>
        text.Split(culture.NumberFormat.NumberGroupSeparator).Skip(1)
            .All(part => part.Length >= 3 && part[..3].All(char.IsDigit) && (part.Length == 3 || !char.IsDigit(part[3])));
}

/// <summary>Fábrica de tipos a partir de sus piezas en texto.</summary>
public static class DataTypeRegistry
{
    /// <summary>Los tipos que se ofrecen a la persona al crear un campo.</summary>
    public static IReadOnlyList<(string Key, string Label)> Catalog =>
    [
        ("text", Loc.T("Texto corto")),
        ("email", Loc.T("Correo electrónico")),
        ("integer", Loc.T("Número entero")),
        ("decimal", Loc.T("Número decimal")),
        ("currency", Loc.T("Moneda")),
        ("date", Loc.T("Fecha")),
        ("time", Loc.T("Hora")),
        ("boolean", Loc.T("Sí / No")),
        ("choice", Loc.T("Lista de opciones"))
    ];

    /// <summary>Construye el tipo. La clave la identifica y las piezas son planas.</summary>
    public static DataType Create(string key, string? configJson = null)
    {
        JsonElement? cfg = null;
        if (!string.IsNullOrWhiteSpace(configJson))
        {
            // Malformed JSON throws JsonException from here. Create does not return a fallback for
            // it.
            using var doc = JsonDocument.Parse(configJson);
            // Clone is needed because the document is disposed at the end of this block, and the
            // element must outlive it.
            cfg = doc.RootElement.Clone();
        }
        // An unknown key throws. "link" can be built here even though Catalog does not offer it.
        return key switch
        {
            "text" => new ShortTextType(GetInt(cfg, "max", 120)),
            "email" => new EmailType(),
            "integer" => new IntegerType(),
            "decimal" => new DecimalType(),
            "currency" => new CurrencyType(GetString(cfg, "symbol") ?? "$"),
            "date" => new DateType(),
            "time" => new TimeType(),
            "boolean" => new BooleanType(),
            "choice" => new ChoiceType(GetStrings(cfg, "options")),
            "link" => new LinkType(GetString(cfg, "relationId") ?? "", GetString(cfg, "targetCollectionId") ?? "", GetBool(cfg, "many"), GetBool(cfg, "reverse")),
            _ => throw new ArgumentException("Tipo de dato desconocido: " + key)
        };
    }

    private static string? GetString(JsonElement? cfg, string name) =>
        cfg is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A missing, non-numeric or out-of-int-range "max" falls back to the default.
    /// </summary>
    private static int GetInt(JsonElement? cfg, string name, int fallback) =>
        cfg is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : fallback;

    /// <summary>
    /// Only a JSON true gives true; a missing value, "true" as a string, or 1 all give false.
    /// </summary>
    private static bool GetBool(JsonElement? cfg, string name) =>
        cfg is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-string entries are skipped. A missing or non-array "options" gives an empty list, and a
    /// choice field built from it rejects every non-blank input.
    /// </summary>
    private static List<string> GetStrings(JsonElement? cfg, string name) =>
        cfg is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : [];
}
