namespace Solvitro.Core.Llm;

/// <summary>
/// The kind of structural element in the notes that generated output is placed against.
/// </summary>
public enum NotesAnchorKind
{
    /// <summary>The anchor line is empty.</summary>
    Blank,
    /// <summary>
    /// The anchor line is a heading.
    /// </summary>
    Heading,
    /// <summary>
    /// The anchor line is a list bullet.
    /// </summary>
    Bullet,
    Paragraph,
}
