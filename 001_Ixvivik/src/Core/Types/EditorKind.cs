namespace Ixvivik.Core.Types;

/// <summary>
/// Qué control dibujar para editar un campo.
/// </summary>
public enum EditorKind
{
    /// <summary>
    /// This selects which control to draw for a field; the stored data stays the same.
    /// </summary>
    Text,
    Number,
    Date,
    Toggle,
    Choice,
    Link,
    LinkMany,
}
