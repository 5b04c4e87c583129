namespace Ixvivik.Core.Formulas;

/// <summary>
/// El árbol de una fórmula: una variable calculada o una condición.
/// </summary>
public abstract record FormulaNode;

/// <summary>
/// Number literals are held as double, so integer formulas share floating-point precision.
/// </summary>
public sealed record NumberNode(double Value) : FormulaNode;
public sealed record TextNode(string Value) : FormulaNode;
public sealed record BoolNode(bool Value) : FormulaNode;

/// <summary>Un campo o una variable del modelo. No distingue cuál.</summary>
public sealed record FieldNode(string Key) : FormulaNode {
    /// <summary>Una referencia por número (#3), no por nombre.</summary>
    public bool IsId => Key.StartsWith('#');
}

/// <summary>Un campo leído a través de otro que lo enlaza: "Enlace[Campo]", "#8[#14]".</summary>
public sealed record LookupNode(FieldNode Link, FieldNode Field) : FormulaNode;
