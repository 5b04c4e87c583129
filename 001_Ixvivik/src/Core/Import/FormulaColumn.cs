namespace Ixvivik.Core.Import;

/// <summary>
/// One column of a new table as formulas address it: its stable key, its name, whether it is
/// included, and whether it is stored as a percent.
/// </summary>
public sealed record FormulaColumn(string Key, string Name, bool Included, bool Percent);
