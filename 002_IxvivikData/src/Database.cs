using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Ixvivik.Core.Formulas;
using Ixvivik.Core.Types;

namespace Ixvivik.Data;

/// <summary>
/// Abstracción de persistencia del mismo modelo relacional. Por ahora
/// hay una implementación sobre SQLite; cambiarla (SQL Server, cliente-
/// servidor) consiste en sustituir esta clase, sin tocar el modelo ni la
/// interfaz. Toda la lógica de negocio habla en términos relacionales.
/// </summary>
public sealed class Database
{
    private readonly string _connectionString;

    /// <summary>Abre (o crea) el catálogo físico en la ruta indicada.</summary>
    public Database(string path)
    {
        DatabasePath = path;
        // Creates the parent folder first because ReadWriteCreate creates the database file but
        // not missing directories; a relative path is resolved against the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>Libera los archivos del catálogo cerrando las conexiones
    /// reutilizables abiertas. Tras liberarlo, cualquier consulta
    /// reabre la ruta como si fuera nueva.</summary>
    public void Release()
    {
        using var connection = new SqliteConnection(_connectionString);
        // ClearPool acts on every pooled connection sharing this connection string, so an open
        // connection that is later disposed is closed instead of being returned to the pool.
        SqliteConnection.ClearPool(connection);
    }

    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        Sql.Run(connection,
            "PRAGMA synchronous = NORMAL; PRAGMA busy_timeout = 5000;");
        // Every connection from Open gets the functions, so any SQL that calls them must run on
        // such a connection.
        RegisterFunctions(connection);
        return connection;
    }

    /// <summary>
    /// Funciones usadas por las vistas. La semántica de NUMERO depende de la
    /// propiedad: dinero a dos decimales, números con todos sus decimales.
    /// Las fechas y las horas se guardan en valores SQLite reales, pero el
    /// motor expone el mismo texto ISO que el resto del modelo.
    /// </summary>
    private static void RegisterFunctions(SqliteConnection c)
    {
        // Captured once per connection: a culture change afterwards only affects connections
        // opened later.
        var culture = CultureInfo.CurrentCulture;
        // Money (money == 1) uses N2 with group separators. Other numbers print whole values below
        // 1e15 without decimals and all others with up to ten decimals, so 3.0 gives "3" and 2.5
        // gives "2.5". NULL and NaN give NULL.
        c.CreateFunction<double?, long, string?>(SqlFunctions.NumberText,
            (x, money) => x is { } value && !double.IsNaN(value) ? money == 1
                ? value.ToString("N2", culture)
                : value.ToString(Math.Abs(value) < 1e15 && value == Math.Floor(value)
                    ? "0"
                    : "0.##########", culture) : null, isDeterministic: true);
        // The argument is a Julian day number. Subtracting 2415018.5 converts it to an OLE
        // Automation date, so 2415020.5 becomes 2, which is 1900-01-01. Values outside the open
        // range, and NULL, give NULL.
        c.CreateFunction<double?, string?>(SqlFunctions.DateText, jd =>
            jd is > 2415020d and < 5373484d
                ? DateTime.FromOADate(jd.Value - 2415018.5).ToString("d", culture)
                : null, isDeterministic: true);
        c.CreateFunction<double?, string?>(SqlFunctions.TimeText, fraction =>
        {
            if (fraction is not { } value || double.IsNaN(value) || double.IsInfinity(value))
                return null;
            // The argument is a fraction of a day. It is rounded to whole minutes and wrapped into
            // one day, so 0.5 gives 720 minutes (12:00) and 1.0 gives 0.
            var minutes = (long)Math.Round(value * 24d * 60d) % 1440L;
            // The C# remainder keeps the sign of the dividend, so -0.25 gives -360, which shifts
            // to 1080 (18:00).
            if (minutes < 0L) minutes += 1440L;
            return TimeType.ToText(TimeSpan.FromMinutes(minutes));
        }, isDeterministic: true);
        c.CreateFunction<string?, string?>(SqlFunctions.Upper, s => s?.ToUpper(culture), isDeterministic: true);
        c.CreateFunction<string?, string?>(SqlFunctions.Lower, s => s?.ToLower(culture), isDeterministic: true);
        c.CreateFunction<string?, string?>(SqlFunctions.Proper, s =>
            s is null ? null : culture.TextInfo.ToTitleCase(s.ToLower(culture)), isDeterministic: true);
        // Trims the ends and collapses runs of plain spaces to one space. Tabs and other
        // whitespace inside the text are left as they are.
        c.CreateFunction<string?, string?>(SqlFunctions.Trim, s =>
            s is null ? null : Spaces.Replace(s.Trim(), " "), isDeterministic: true);
    }

    private static readonly Regex Spaces = new(" {2,}", RegexOptions.Compiled);

    /// <summary>Tipos de campo que forman parte del modelo abierto.</summary>
    private static readonly string[] FieldTypes =
    [
        "text", "email", "integer", "decimal", "currency", "date", "time",
        "boolean", "choice", "link",
    ];

    /// <summary>
    /// Crea el esquema si no existe (idempotente) y deja el catálogo permi-
    /// tiendo <see cref="FieldTypes"/>. Los scripts usan IF NOT EXISTS, así
    /// que siempre son seguros de re-ejecutar: la migración de catálogos
    /// anteriores corre aquí y nunca toca una base al día.
    /// </summary>
    public void Initialize()
    {
        var assembly = typeof(Database).Assembly;
        // Scripts run in ordinal order of their resource names, so the file naming sets the order
        // in which the schema is built.
        foreach (var resource in assembly.GetManifestResourceNames()
            .Where(n => n.EndsWith(".sql", System.StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, System.StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var reader = new System.IO.StreamReader(stream);
            // Each script gets its own connection and is applied before the next one is read.
            using var connection = Open();
            Sql.Run(connection, reader.ReadToEnd());
        }
        // Runs after the scripts, so _fields already exists on a new catalog.
        AllowNewFieldTypes();
    }

    /// <summary>
    /// Catálogos creados antes de un tipo nuevo llevan una restricción desfa-
    /// sada en _fields; se amplía reconstruyendo la tabla y copiando los
    /// datos (en SQLite no se altera un CHECK). Con foreign_keys
    /// apagado durante la operación: desde SQLite 3.25 el renombrado ya no
    /// reescribe las referencias que apuntan a la tabla.
    /// </summary>
    private void AllowNewFieldTypes()
    {
        string? ddl;
        using var connection = Open();
        ddl = Sql.Scalar(connection,
            "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = '_fields'");
        // A NULL ddl means no _fields table exists. A table whose definition already quotes every
        // type is left untouched, so the rebuild happens at most once per new type.
        if (ddl is null || FieldTypes.All(t => ddl.Contains("'" + t + "'", System.StringComparison.Ordinal)))
            return;
        var inList = string.Join(",", FieldTypes.Select(t => "'" + t + "'"));
        Sql.Run(connection, "PRAGMA foreign_keys = OFF;");
        using (var tx = connection.BeginTransaction())
        {
            // The column list must match the old table exactly. The copy fails and rolls back if a
            // row has a type_key outside the new list.
            Sql.Run(connection, $"""
                CREATE TABLE _fields_new (
                    id            TEXT PRIMARY KEY NOT NULL,
                    collection_id TEXT NOT NULL REFERENCES _collections(id) ON DELETE CASCADE,
                    name          TEXT NOT NULL CHECK (length(name) BETWEEN 1 AND 80),
                    type_key      TEXT NOT NULL CHECK (type_key IN ({inList})),
                    config_json   TEXT,
                    position      INTEGER NOT NULL DEFAULT 0,
                    column_name   TEXT,
                    is_title      INTEGER NOT NULL DEFAULT 0 CHECK (is_title IN (0, 1)),
                    is_reverse    INTEGER NOT NULL DEFAULT 0 CHECK (is_reverse IN (0, 1)),
                    UNIQUE (collection_id, name)
                );
                INSERT INTO _fields_new(id, collection_id, name, type_key, config_json, position, column_name, is_title, is_reverse)
                    SELECT id, collection_id, name, type_key, config_json, position, column_name, is_title, is_reverse FROM _fields;
                DROP TABLE _fields;
                ALTER TABLE _fields_new RENAME TO _fields;
                CREATE INDEX IF NOT EXISTS ix__fields_collection ON _fields(collection_id, position);
                """, tx);
            tx.Commit();
        }
        // If the rebuild throws, this line is skipped, but the connection is then disposed and the
        // setting does not outlive it.
        Sql.Run(connection, "PRAGMA foreign_keys = ON;");
    }
}
