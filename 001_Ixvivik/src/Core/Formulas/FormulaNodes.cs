/*
 * Immutable record types for the nodes of a parsed formula tree, each deriving from FormulaNode,
 * plus an exception that carries only a message.
 */
namespace Ixvivik.Core.Formulas;

public sealed record UnaryNode(char Op, FormulaNode Operand) : FormulaNode;

public sealed record BinaryNode(string Op, FormulaNode Left, FormulaNode Right) : FormulaNode;

public sealed record CallNode(string Name, IReadOnlyList<FormulaNode> Args) : FormulaNode;

public sealed record CellNode(string Sheet, int Row, int Column, bool RowAbsolute, bool ColumnAbsolute) : FormulaNode
{
    public const int Outside = -2;

    /// <summary>
    /// A Row of 0 is what makes a reference count as a whole column.
    /// </summary>
    public bool WholeColumn => Row == 0;

    /// <summary>
    /// A whole row is marked by a Column of -1, not 0, so the row and column markers differ.
    /// </summary>
    public bool WholeRow => Column == -1;
}

public sealed record RangeNode(CellNode From, CellNode To) : FormulaNode;

public sealed record HeaderNode(string Header) : FormulaNode;

public sealed record ErrorNode(string Code) : FormulaNode;

public sealed record UnreadableNode(string Text, string Reason) : FormulaNode;

public sealed class FormulaException : Exception
{
    public FormulaException(string message)
        : base(message)
    {
    }
}
