using System.Text.RegularExpressions;

namespace Solvitro.Core.Llm;

/// <summary>How one line of the user's notes was classified.</summary>
public enum NotesAnchorKind
{
    /// <summary>`#` to `######` at the start of the line. No recursion: a subheading is its own entry, not a child of the one
    /// above it.</summary>
    Heading,

    /// <summary>A `-`, `*`, `+`, `N.` or `N)` item. Its sub-lines sit at <see cref="NotesAnchor.ChildIndent"/>.</summary>
    Bullet = 2,

    /// <summary>Any other line with text. No parent/child notion: a paragraph directly under a bullet stays a sibling.</summary>
    Paragraph,

    /// <summary>A line with no text.</summary>
    Blank,
}

/// <summary>
/// One notes line. <see cref="Raw"/> is the line exactly as written, indent and marker and all.
/// </summary>
/// <param name="Text">The line's own text, trimmed (for a bullet, without its marker).</param>
/// <param name="ChildIndent">The whitespace that introduces one of this line's sub-lines; empty for headings and blanks.</param>
public sealed record NotesAnchor(
    string Raw,
    string Text,
    string ChildIndent,
    NotesAnchorKind Kind,
    int Number)
{
    /// <summary>Numbered lines (bullets with text, and paragraphs) are expandable.</summary>
    public bool IsExpandable => Number > 0;

    /// <summary>The caller's dedup / reveal key: the line's text.</summary>
    public string Key => Text;
}

/// <summary>
/// Classifies each line of the user's notes as a heading, bullet, paragraph or blank, numbering bullets with text and
/// paragraphs in order.
/// </summary>
public static class NotesAnchorParser
{
    /// <summary>
    /// A marker needs at least one space or tab after it, so "-x" or "1.5" stays a paragraph.
    /// </summary>
    private static readonly Regex BulletLine = new(@"^([ \t]*)([-*+]|\d+[.)])([ \t]+)(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// A run of up to six hashes must end the line or be followed by whitespace; "#tag" is a
    /// paragraph and "#######" is not a heading.
    /// </summary>
    private static readonly Regex HeadingLine = new(@"^[ \t]*#{1,6}(?:[ \t].*)?$", RegexOptions.Compiled);

    /// <summary>Classifies every line. One forward pass.</summary>
    public static IReadOnlyList<NotesAnchor> Parse(string userNotes)
    {
        var anchors = new List<NotesAnchor>();
        if (string.IsNullOrWhiteSpace(userNotes)) return anchors;

        // One counter numbers bullets and paragraphs together: "- a", "text", "- b" get 1, 2, 3.
        int lastNumber = 0;

        foreach (var line in userNotes.ReplaceLineEndings("\n").Split('\n'))
        {
            // Blank lines keep their raw whitespace so Raw still reproduces the line.
            if (string.IsNullOrWhiteSpace(line)) anchors.Add(new(line, string.Empty, string.Empty, NotesAnchorKind.Blank, 0));
            else if (HeadingLine.IsMatch(line)) anchors.Add(new(line, line.Trim(), string.Empty, NotesAnchorKind.Heading, 0));
            else
            {
                var bullet = BulletLine.Match(line);
                if (bullet.Success)
                {
                    var text = bullet.Groups[4].Value.Trim();
                    // Sub-lines align under the bullet's text: "  - item" gives an indent of two
                    // spaces plus two, four in all.
                    var indent = bullet.Groups[1].Value + new string(' ', bullet.Groups[2].Value.Length + bullet.Groups[3].Value.Length);
                    // A bullet with only a marker gets number 0 and is not expandable.
                    anchors.Add(new(line, text, indent, NotesAnchorKind.Bullet, text.Length > 0 ? ++lastNumber : 0));
                }
                else
                {
                    // The leading whitespace is the line's own indent, recorded so it renders as authored.
                    var indent = line[..^line.TrimStart().Length];
                    // A paragraph's sub-lines sit two spaces deeper than its own indent.
                    anchors.Add(new(line, line.Trim(), indent + "  ", NotesAnchorKind.Paragraph, ++lastNumber));
                }
            }
        }
        return anchors;
    }
}
