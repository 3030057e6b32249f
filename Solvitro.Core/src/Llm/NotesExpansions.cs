using System.Text;
using System.Text.RegularExpressions;

namespace Solvitro.Core.Llm;

/// <summary>
/// Protocol for detail expansion: renders the expandable anchors for the model, parses its reply
/// into per-anchor detail lines, and keeps those lines in step with the anchor set. Nothing here
/// writes to `maps/` or needs a provider.
/// </summary>
public static class NotesExpansions
{
    /// <summary>
    /// The most detail lines a single anchor's expansion shows — a <i>ceiling</i>, not a quota.
    /// </summary>
    public const int MaxLinesPerAnchor = 6;

    /// <summary>
    /// The number may be 1 to 3 digits. An optional bullet comes before "[N]", and an optional ':',
    /// '.', '-', en dash or em dash comes after it. The lazy capture plus the trailing \s* keeps
    /// end spaces out of group 2.
    /// </summary>
    private static readonly Regex DetailLine = new(@"^\s*(?:[-*•]\s+)?\[(\d{1,3})\]\s*[:.\-–—]?\s*(.+?)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// This strips a second bullet the model may put after "[N]", for example "[2] - text".
    /// </summary>
    private static readonly Regex LeadingMarker = new(@"^[-*•]\s+", RegexOptions.Compiled);

    /// <summary>
    /// What the model is shown instead of the raw JSON: each expandable anchor as `[N] text`, with
    /// its gathered detail lines beneath it. An empty dictionary (nothing gathered yet) renders
    /// every expandable anchor with no lines, the skeleton the model fills in a pass later.
    /// Non-expandable rows are left as the user wrote them and never appear here.
    /// </summary>
    public static string Render(
        IReadOnlyList<NotesAnchor> anchors,
        IReadOnlyDictionary<string, List<string>>? gathered)
    {
        StringBuilder sb = new();
        foreach (NotesAnchor anchor in anchors)
        {
            if (!anchor.IsExpandable) continue;
            // Anchors are identified to the model by Number, but gathered lines are filed by Key.
            // Parse maps the numbers back through the same anchor list.
            sb.Append('[').Append(anchor.Number).Append("] ").Append(anchor.Text).Append('\n');
            if (gathered is null || !gathered.TryGetValue(anchor.Key, out List<string>? lines)) continue;
            foreach (string line in lines)
            {
                sb.Append("      - ").Append(line).Append('\n');
            }
        }

        // Only the final newline is trimmed, matching Compose, so an empty skeleton renders as an
        // empty string.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Parse the model's expansion reply into a key → ordered, de-duplicated lines.
    /// <paramref name="modelReply"/> is the model's free-form answer — we look for lines of the form
    /// `[N] text` (any leading bullet allowed), where N is an expandable anchor's number, and file the
    /// cleaned text under that anchor's key. Blank values, numbers outside the expandable set, and
    /// unparseable chatter are dropped. Capped per anchor at <see cref="MaxLinesPerAnchor"/> so a
    /// runaway reply can't blow the pane.
    /// </summary>
    public static Dictionary<string, List<string>> Parse(string? modelReply, IReadOnlyList<NotesAnchor> anchors)
    {
        Dictionary<string, List<string>> result = Empty();
        if (string.IsNullOrWhiteSpace(modelReply)) return result;

        Dictionary<int, NotesAnchor> byNumber = new();
        foreach (NotesAnchor anchor in anchors)
            if (anchor.IsExpandable) byNumber[anchor.Number] = anchor;

        foreach (string line in modelReply.ReplaceLineEndings("\n").Split('\n'))
        {
            Match match = DetailLine.Match(line);
            if (!match.Success) continue;
            if (!int.TryParse(match.Groups[1].Value, out int number)) continue;
            // Numbers that don't belong to a current expandable anchor are dropped. This includes
            // anchors that stopped being expandable after the skeleton was sent.
            if (!byNumber.TryGetValue(number, out NotesAnchor anchor)) continue;

            string value = LeadingMarker.Replace(match.Groups[2].Value.Trim(), string.Empty).Trim();
            if (value.Length == 0) continue;

            if (!result.TryGetValue(anchor.Key, out List<string>? existing))
                result[anchor.Key] = existing = [];
            // Duplicates are found by exact, case-sensitive match. Once six lines are kept, later
            // lines for that anchor are ignored, including new ones.
            if (existing.Count < MaxLinesPerAnchor && !existing.Contains(value))
                existing.Add(value);
        }

        return result;
    }

    /// <summary>An empty gathered-set (no keys) — what the host hands <see cref="Render"/> when nothing has been gathered.</summary>
    public static Dictionary<string, List<string>> Empty() => new();

    /// <summary>
    /// Drop any gathered lines whose key isn't in the current expandable set — used after a map
    /// edit (split/delete/reorder) so stale entries from collapsed anchors don't leak back into
    /// the prose. Returns a fresh dictionary; keys that survive keep their lines.
    /// </summary>
    public static Dictionary<string, List<string>> Prune(
        IReadOnlyList<NotesAnchor> anchors,
        IReadOnlyDictionary<string, List<string>> gathered)
    {
        HashSet<string> keep = new();
        foreach (NotesAnchor anchor in anchors)
            if (anchor.IsExpandable) keep.Add(anchor.Key);

        Dictionary<string, List<string>> result = Empty();
        foreach ((string key, List<string> lines) in gathered)
            if (keep.Contains(key)) result[key] = new(lines);
        return result;
    }

    /// <summary>
    /// A stable text fingerprint of the expandable anchor set — used by the host to decide whether
    /// the user has settled into a structure they're willing to pay to expand yet
    /// (<see cref="NotesCadence.ShouldExpandAnchors"/>).
    /// </summary>
    public static string Signature(IReadOnlyList<NotesAnchor> anchors)
    {
        // The keys are sorted, so reordering rows leaves the signature unchanged; only adding,
        // removing or rekeying anchors changes it. The unit-separator character joins keys, which
        // would otherwise run together.
        return string.Join("\u001F", anchors
            .Where(a => a.IsExpandable)
            .Select(a => a.Key)
            .OrderBy(k => k, StringComparer.Ordinal));
    }

    /// <summary>Whether two gathered-sets are the same — same keys, same lines, same order.</summary>
    public static bool Same(
        IReadOnlyDictionary<string, List<string>> a,
        IReadOnlyDictionary<string, List<string>> b)
    {
        // The equal-count check together with the one-way key lookup is enough to prove both sides
        // have the same key set.
        if (a.Count != b.Count) return false;
        foreach ((string key, List<string> aLines) in a)
        {
            if (!b.TryGetValue(key, out List<string>? bLines)) return false;
            if (aLines.Count != bLines.Count) return false;
            for (int i = 0; i < aLines.Count; i++)
                if (!string.Equals(aLines[i], bLines[i], StringComparison.Ordinal)) return false;
        }

        return true;
    }
}
