/*
 * Renders transcript segments as Markdown or plain text, with an optional notes section first.
 * Both methods index the speakers once, then walk the segments in the order given, without sorting
 * or filtering, naming each through SpeakerLabel.For and cleaning its text with
 * TranscriptDisplay.FixShouting.
 */
using System.Text;
using Solvitro.Core.Models;
using Solvitro.Core.Speech;

namespace Solvitro.Core.Persistence;

public static class TranscriptExporter
{
    public static string ToMarkdown(
        IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<SpeakerProfile> speakers,
        string? notes = null,
        SpeakerLabelStyle labels = SpeakerLabelStyle.Named,
        string othersLabel = "Other")
    {
        var byId = SpeakerLabel.Index(speakers);
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(notes))
            sb.Append("# Notes\n\n").Append(notes.Trim()).Append("\n\n---\n\n");
        sb.Append("# Transcript\n\n");
        foreach (var seg in segments)
        {
            var name = SpeakerLabel.For(seg, byId, labels, othersLabel);
            // A null label means no attribution, so the bold name and its space are omitted.
            if (name != null)
                sb.Append("**").Append(name).Append("** ");
            // The two spaces before the newline force a Markdown line break, keeping the text on
            // its own line beneath the name and time; the blank line after it ends the paragraph.
            sb.Append("_(").Append(seg.StartTime.ToString("HH:mm:ss")).Append(")_  \n")
              .AppendLine(TranscriptDisplay.FixShouting(seg.Text))
              .AppendLine();
        }
        return sb.ToString();
    }

    public static string ToPlainText(
        IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<SpeakerProfile> speakers,
        string? notes = null,
        SpeakerLabelStyle labels = SpeakerLabelStyle.Named,
        string othersLabel = "Other")
    {
        var byId = SpeakerLabel.Index(speakers);
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(notes))
            sb.Append("NOTES\n=====\n\n").Append(notes.Trim()).Append("\n\nTRANSCRIPT\n==========\n\n");
        foreach (var seg in segments)
        {
            sb.Append('[').Append(seg.StartTime.ToString("HH:mm:ss")).Append("] ");
            var name = SpeakerLabel.For(seg, byId, labels, othersLabel);
            if (name != null)
                sb.Append(name).Append(": ");
            sb.AppendLine(TranscriptDisplay.FixShouting(seg.Text));
        }
        return sb.ToString();
    }
}
