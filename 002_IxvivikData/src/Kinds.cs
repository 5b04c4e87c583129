/*
 * Integer-valued enumerations for the kinds of backup and of import column.
 */
namespace Ixvivik.Data;

public enum BackupKind
{
    Automatic = 0,
    Manual = 1,
    BeforeRestore = 2,
    BeforeAccount = 3,
}

public enum ImportColumnKind
{
    Value = 0,
    LinkToSheet = 1,
    NewCollection = 2,
}
