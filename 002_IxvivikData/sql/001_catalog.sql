-- Catálogo: qué colecciones, campos y vínculos hay, la cola de sincronización y su estado.
-- Idempotente: Database.Initialize lo ejecuta en cada arranque.

CREATE TABLE IF NOT EXISTS _collections (
    id         TEXT PRIMARY KEY NOT NULL,
    name       TEXT NOT NULL,
    icon       TEXT NOT NULL DEFAULT '▦',
    position   INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
);

CREATE TABLE IF NOT EXISTS _fields (
    id            TEXT PRIMARY KEY NOT NULL,
    collection_id TEXT NOT NULL REFERENCES _collections(id) ON DELETE CASCADE,
    name          TEXT NOT NULL CHECK (length(name) BETWEEN 1 AND 80),
    type_key      TEXT NOT NULL CHECK (type_key IN ('text','email','integer','decimal','currency','date','time','boolean','choice','link')),
    config_json   TEXT,
    position      INTEGER NOT NULL DEFAULT 0,
    column_name   TEXT,
    is_title      INTEGER NOT NULL DEFAULT 0 CHECK (is_title IN (0, 1)),
    is_reverse    INTEGER NOT NULL DEFAULT 0 CHECK (is_reverse IN (0, 1)),
    UNIQUE (collection_id, name)
);
CREATE INDEX IF NOT EXISTS ix__fields_collection ON _fields(collection_id, position);

CREATE TABLE IF NOT EXISTS _relations (
    id                 TEXT PRIMARY KEY NOT NULL,
    from_collection_id TEXT NOT NULL,
    to_collection_id   TEXT NOT NULL,
    cardinality        TEXT NOT NULL CHECK (cardinality IN ('many_to_one', 'many_to_many')),
    fk_column          TEXT,
    junction_table     TEXT,
    from_field_id      TEXT NOT NULL,
    to_field_id        TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS _outbox (
    seq           INTEGER PRIMARY KEY AUTOINCREMENT,
    entity        TEXT NOT NULL,
    op            TEXT NOT NULL,
    collection_id TEXT,
    record_id     TEXT,
    payload_json  TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS _sync_state (
    key   TEXT PRIMARY KEY NOT NULL,
    value TEXT
);

CREATE TABLE IF NOT EXISTS _blocks (
    id            TEXT PRIMARY KEY NOT NULL,
    collection_id TEXT,
    pipeline_json TEXT NOT NULL
);
