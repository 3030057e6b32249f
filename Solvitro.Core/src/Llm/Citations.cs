using System.Text.RegularExpressions;
using Solvitro.Core.Models;

namespace Solvitro.Core.Llm;

/// <summary>
/// The <c>[stamp]</c> a context line carries, and the <c>solvitro:</c> links that a cited stamp
/// becomes in an answer, so a click reveals the transcript line it quotes.
/// </summary>
public static partial class Citations
{
    private const string LinkPrefix = "solvitro:segment/";

    /// <summary>The segment's start as local clock time, such as <c>9:41:07</c>.</summary>
    public static string Stamp(DateTimeOffset time) => time.ToLocalTime().ToString("H:mm:ss");

    /// <summary>
    /// Turns each <c>[stamp]</c> that names a segment into a Markdown link to it; stamps that
    /// match no segment, and ones already linked, stay as they are.
    /// </summary>
    public static string Linkify(string markdown, IEnumerable<TranscriptSegment> segments)
    {
        if (string.IsNullOrEmpty(markdown)) return markdown ?? string.Empty;
        var byStamp = new Dictionary<string, Guid>();
        foreach (var seg in segments) byStamp.TryAdd(Stamp(seg.StartTime), seg.Id);
        if (byStamp.Count == 0) return markdown;
        return StampPattern().Replace(markdown, m =>
            byStamp.TryGetValue(m.Groups[1].Value, out var id) ? $"[{m.Groups[1].Value}]({LinkPrefix}{id:N})" : m.Value);
    }

    public static bool TryParseLink(string url, out Guid segmentId)
    {
        segmentId = Guid.Empty;
        return url is not null
            && url.StartsWith(LinkPrefix, StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(url.AsSpan(LinkPrefix.Length), out segmentId);
    }

    [GeneratedRegex(@"\[(\d{1,2}:\d{2}:\d{2})\](?!\()")]
    private static partial Regex StampPattern();
}
