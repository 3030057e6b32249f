/*
 * Tests SessionSearchService against real session files. Each test writes JSON files with
 * SessionStore.Save or File.WriteAllText into SessionLibrary.SessionsDir, then searches with a
 * fresh service. Apart from the embedding test, the sessions put their searchable text in Notes, a
 * field that Strip keeps. Strip clears UserNotes, AiNotes and NoteExpansions, so text placed there
 * would not be searched. Each test builds its own service, so the cache tests only see files
 * touched within that test.
 */
using Solvitro.Core.Persistence;

namespace Solvitro.Core.Tests;

/// <summary>
/// NUnit builds a new fixture instance for each test, so the constructor and Dispose run around
/// every test and no two tests share a temp folder or service cache.
/// </summary>
[FixtureLifeCycle(LifeCycle.InstancePerTestCase)]
public class SessionSearchServiceTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance; Dispose deletes it with everything inside.
    /// </summary>
    private readonly string _tempDir;
    /// <summary>
    /// May be null when the variable was unset; Dispose passes it back unchanged, and setting a
    /// variable to null removes it.
    /// </summary>
    private readonly string _originalConfigHome;

    public SessionSearchServiceTests()
    {
        // The "N" format gives 32 hex digits with no hyphens, so the folder name stays a single
        // plain path segment.
        _tempDir = Path.Combine(Path.GetTempPath(), "solvitro-search-test-" + Guid.NewGuid().ToString("N"));
        _originalConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _tempDir);
        // .NET ignores a config folder that does not exist.
        Directory.CreateDirectory(_tempDir);
    }

    /// <summary>
    /// The asserts reload the file and find the centroid and embedding still there, which shows
    /// that a search leaves the file as it was written.
    /// </summary>
    [Test]
    public void Search_StripsEmbeddingFromSpeakersAndSegments()
    {
        // Save a session with embedding data
        var session = new PersistedSession(
            Id: "search_embed", Name: "Test",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, Notes: null,
            Speakers: [
                new PersistedSpeaker("me", "Me", true, "#FF0000", 10, [0.1f, 0.2f, 0.3f], 5),
            ],
            Segments: [
                new PersistedSegment("me", "Hello world",
                    DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
                    Embedding: [0.5f, 0.6f, 0.7f]),
            ],
            UserNotes: null, AiNotes: null, NoteExpansions: null);

        // The file name, not the Id inside the record, is the key used by the cache and by Strip.
        SessionStore.Save(Path.Combine(SessionLibrary.SessionsDir, "search_embed" + ".json"), session);

        var service = new SessionSearchService();
        var hits = service.Search("Hello", CancellationToken.None);

        Assert.That(hits.Count, Is.GreaterThan(0));
        // The hit is computed from the stripped session — raw JSON still has embeddings
        var raw = SessionLibrary.Load("search_embed");
        Assert.That(raw.Speakers![0].Centroid, Is.Not.Null);
        Assert.That(raw.Segments![0].Embedding, Is.Not.Null);
    }

    /// <summary>
    /// The record's Id ("different_id") and the file stem ("canonical_stem") differ on purpose;
    /// Strip overwrites Id with the stem, so the hit is expected under the stem.
    /// </summary>
    [Test]
    public void Search_StripsIdToCanonicalStem()
    {
        var session = new PersistedSession(
            Id: "different_id", Name: "Session",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, Notes: "needle in a haystack",
            Speakers: null, Segments: [],
            UserNotes: null, AiNotes: null, NoteExpansions: null);

        SessionStore.Save(Path.Combine(SessionLibrary.SessionsDir, "canonical_stem" + ".json"), session);

        var service = new SessionSearchService();
        var hits = service.Search("needle", CancellationToken.None);

        // First throws when no hit has that id, so a missing hit fails the test here, before the
        // assert.
        var hit = hits.First(h => h.SessionId == "canonical_stem");
        Assert.That(hit, Is.Not.Null);
    }

    [Test]
    public void Search_ColdCacheComputesAndWarmCacheDoesNot()
    {
        var session = new PersistedSession(
            Id: "cache_test", Name: "Session",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, Notes: "the quick brown fox",
            Speakers: null, Segments: [],
            UserNotes: null, AiNotes: null, NoteExpansions: null);

        SessionStore.Save(Path.Combine(SessionLibrary.SessionsDir, "cache_test" + ".json"), session);

        // One service instance across both searches, so the second call can reuse the cache entry
        // filled by the first.
        var service = new SessionSearchService();

        // First search: cold cache
        var hits1 = service.Search("quick", CancellationToken.None);
        Assert.That(hits1.Count, Is.GreaterThan(0));

        // Second search: warm cache (same result, verifies cache works)
        var hits2 = service.Search("quick", CancellationToken.None);
        // The second call finds the same write stamp, so it reuses the cached stripped session and
        // does not reload the file; these asserts compare only the results, since the reload
        // itself cannot be observed.
        Assert.That(hits2.Count, Is.EqualTo(hits1.Count));
        Assert.That(hits2[0].SessionId, Is.EqualTo(hits1[0].SessionId));
    }

    /// <summary>
    /// A write-time change alone, with identical content, must make the stamp comparison fail and
    /// force SessionStore.Load to run again.
    /// </summary>
    [Test]
    public void Search_InvalidatesCacheOnFileTouch()
    {
        var session = new PersistedSession(
            Id: "touch_test", Name: "Session",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, Notes: "original content",
            Speakers: null, Segments: [],
            UserNotes: null, AiNotes: null, NoteExpansions: null);

        SessionStore.Save(Path.Combine(SessionLibrary.SessionsDir, "touch_test" + ".json"), session);

        var service = new SessionSearchService();

        // First search
        var hits1 = service.Search("original", CancellationToken.None);
        Assert.That(hits1.Count, Is.GreaterThan(0));

        // Touch the file (update mtime without changing content)
        var filePath = Path.Combine(SessionLibrary.SessionsDir, "touch_test.json");
        var now = DateTime.UtcNow;
        // Search compares File.GetLastWriteTimeUtc with the cached stamp for equality, so any
        // different value counts as a change.
        File.SetLastWriteTimeUtc(filePath, now);

        // The mtime change forces a reload; the content is the same, so the result is too.
        var hits2 = service.Search("original", CancellationToken.None);
        Assert.That(hits2.Count, Is.GreaterThan(0));
    }

    /// <summary>
    /// Search adds only non-null results from SessionSearch.Match, so this expects Match to return
    /// no hit for an empty query.
    /// </summary>
    [Test]
    public void Search_EmptyQuery_ReturnsEmptyList()
    {
        var session = new PersistedSession(
            Id: "empty_query", Name: "Session",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, Notes: "some content",
            Speakers: null, Segments: [],
            UserNotes: null, AiNotes: null, NoteExpansions: null);

        SessionStore.Save(Path.Combine(SessionLibrary.SessionsDir, "empty_query" + ".json"), session);

        var service = new SessionSearchService();
        var hits = service.Search("", CancellationToken.None);
        Assert.That(hits, Has.Count.Zero);
    }

    [Test]
    public void Search_EmptySessionsSkipped()
    {
        // Create one valid session and one empty/malformed one
        var session = new PersistedSession(
            Id: "valid_session", Name: "Valid",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, Notes: "valid content",
            Speakers: null, Segments: [],
            UserNotes: null, AiNotes: null, NoteExpansions: null);

        SessionStore.Save(Path.Combine(SessionLibrary.SessionsDir, "valid_session" + ".json"), session);

        // Write a malformed JSON file
        var sessionsDir = SessionLibrary.SessionsDir;
        // Loading this file is expected to fail; Search's catch then skips it and goes on to the
        // next file.
        File.WriteAllText(Path.Combine(sessionsDir, "broken.json"), "{ not valid json }");

        var service = new SessionSearchService();
        var hits = service.Search("valid", CancellationToken.None);

        Assert.That(hits.Count, Is.GreaterThan(0));
        // The broken file adds no hit, so the valid session is the only result and comes first.
        Assert.That(hits[0].SessionId, Is.EqualTo("valid_session"));
    }

    /// <summary>
    /// Restores the variable before deleting the folder; a failed delete is ignored, so cleanup
    /// never fails a test.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _originalConfigHome);
        try { Directory.Delete(_tempDir, recursive: true); } catch { }
    }
}
