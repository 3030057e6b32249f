/*
 * Turns a search hit into a display row, precomputing a Detail line from the match count and the
 * local update time.
 */
using Solvitro.Core.Persistence;

namespace Solvitro.ViewModels;

/// <summary>One row of search results, ready for <c>ListBox</c> / item templates.</summary>
public sealed record SessionSearchResultItem(
    string Id,
    string Name,
    string Snippet,
    string Detail,
    DateTimeOffset? MatchStartTime = null)
{
    /// <summary>
    /// Only exactly one match gets the singular; 0 or 3 give "0 matches · " or "3 matches · ".
    /// </summary>
    public SessionSearchResultItem(SessionSearchHit hit)
        : this(
            hit.SessionId,
            hit.SessionName,
            hit.Snippet,
            $"{(hit.MatchCount == 1 ? "1 match · " : $"{hit.MatchCount} matches · ")}{hit.UpdatedAt.LocalDateTime:MMM d, h:mm tt}",
            hit.MatchStartTime)
    {
    }

    /// <summary>
    /// Unlike the list item, a whitespace-only snippet counts here.
    /// </summary>
    public bool HasSnippet => Snippet.Length > 0;

    public override string ToString() => $"{Name}, {Detail}";
}
