namespace Solvitro.Core.Llm;

/// <summary>
/// Assembles the pre-merge document: a heading, your raw notes exactly as `maps/notes.md` holds
/// them — each expandable row followed by its detail lines — then the model's continuous Markdown
/// body underneath. Without any notes the document is the body alone. Pure (no I/O) so a UI can
/// call it on every notes change without the facade.
/// </summary>
public static class NotesComposer
{
    /// <summary>Heading placed above the user's own notes.</summary>
    public const string UserNotesHeading = "## My notes";

    /// <summary>
    /// Assemble the document shown in the pane and applied through to `maps/`.
    /// </summary>
    public static string Compose(string userNotes, string aiBody, IReadOnlyDictionary<string, List<string>>? expansions)
    {
        // Anchors are parsed from the raw notes, so a note made only of whitespace or non-anchor
        // text yields no rows and drops the heading entirely.
        IReadOnlyList<NotesAnchor> anchors = NotesAnchorParser.Parse(userNotes);
        string body = (aiBody ?? string.Empty).Trim();
        // Without anchors, the result is just the trimmed model body, with no heading. A null body
        // plus no anchors gives an empty string.
        if (anchors.Count == 0) return body;

        System.Text.StringBuilder sb = new();
        sb.Append(UserNotesHeading).Append("\n\n");
        foreach (NotesAnchor anchor in anchors)
        {
            // The raw row is written exactly as the user typed it. Only the detail lines below it
            // are generated.
            sb.Append(anchor.Raw).Append('\n');
            // Expansions are looked up by anchor key, not by number. Entries whose keys match no
            // current anchor are simply never emitted.
            if (anchor.IsExpandable && expansions != null && expansions.TryGetValue(anchor.Key, out List<string>? lines))
            {
                foreach (string line in lines) { sb.Append(anchor.ChildIndent).Append("- ").Append(line).Append('\n'); }
            }
        }
        // The blank line separates the notes block from the model's prose. When the body is empty,
        // nothing follows the last row.
        if (body.Length > 0) { sb.Append('\n').Append(body).Append('\n'); }
        // This strips the trailing newline from the final row or from the body, so the document
        // never ends in a newline.
        return sb.ToString().TrimEnd('\n');
    }
}
