using System.Collections.Concurrent;

namespace Solvitro.Core.Persistence;

/// <summary>
/// Full-text search across session .json files on disk.
/// </summary>
public sealed class SessionSearchService
{
    /// <summary>
    /// StampUtc holds the file's last write time as it was when the session was loaded. Any
    /// difference later means the cached copy is stale.
    /// </summary>
    private record CacheEntry(DateTime StampUtc, PersistedSession Stripped);

    // Cache: filename (without .json) → (mtime UTC, stripped PersistedSession)
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();

    /// <summary>
    /// Speakers, embeddings and the note buffers are removed, so the cache keeps only what matching
    /// needs. Id is replaced by the file stem, so a hit names the file, not the stored Id.
    /// </summary>
    private static PersistedSession Strip(PersistedSession session, string id) => session with
    {
        Id = id,
        Speakers = [],  // No embeddings for search
        Segments = (session.Segments ?? []).Select(s => s with { Embedding = null }).ToList(),
        UserNotes = null,
        AiNotes = null,
        NoteExpansions = null,
    };

    /// <summary>
    /// Search all session files for the given query text.
    /// </summary>
    /// <param name="query">Search query.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of matching hits, ordered by match count descending then date.</returns>
    public IReadOnlyList<SessionSearchHit> Search(string query, CancellationToken ct)
    {
        // Hits are collected from one pass over the directory. Sessions that cannot be read add
        // nothing.
        var hits = new List<SessionSearchHit>();

        foreach (var filePath in Directory.EnumerateFiles(SessionLibrary.SessionsDir, "*.json"))
        {
            // The cancellation check sits outside the try block, so the catch below cannot swallow
            // a cancellation raised here.
            ct.ThrowIfCancellationRequested();
            try
            {
                var id = Path.GetFileNameWithoutExtension(filePath);
                // The stamp is read before loading. If the file changes while it is being loaded,
                // the next search sees a different stamp and reloads.
                var stamp = File.GetLastWriteTimeUtc(filePath);

                // Inequality is enough to trigger a reload, so the cache is also refreshed when a
                // file's mtime moves backwards.
                if (!_cache.TryGetValue(id, out var cached) || cached.StampUtc != stamp)
                {
                    var session = SessionStore.Load(filePath);
                    cached = new CacheEntry(stamp, Strip(session, id));
                    // The cache is keyed by file stem. An entry is overwritten in place and is
                    // never removed when its file disappears.
                    _cache[id] = cached;
                }

                if (SessionSearch.Match(cached.Stripped, query) is { } hit)
                    hits.Add(hit);
            }
            catch
            {
                // Skip unreadable session files
            }
        }

        // More matches rank first. Among hits with equal match counts, the most recently updated
        // session comes first.
        return hits
            .OrderByDescending(h => h.MatchCount)
            .ThenByDescending(h => h.UpdatedAt)
            .ToList();
    }
}
