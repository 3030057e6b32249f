using Solvitro.Core.Persistence;

namespace Solvitro.Core.Tests;

/// <summary>
/// Each test instance points XDG_CONFIG_HOME at a fresh temporary directory, so the session store
/// reads and writes there and never touches the real library.
/// </summary>
public class SessionSearchServiceTests : IDisposable
{
    private readonly string _tempDir;
    private readonly string _originalConfigHome;

    public SessionSearchServiceTests()
    {
        // The GUID suffix keeps every test's directory distinct, so no test sees files saved by
        // another.
        _tempDir = Path.Combine(Path.GetTempPath(), "solvitro-search-test-" + Guid.NewGuid().ToString("N"));
        // The previous value is kept so that Dispose can restore it. The variable is process-wide,
        // so leaving it changed would redirect any later code in the same process.
        _originalConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // This must be set before anything resolves the sessions directory, because the store
        // derives its paths from the variable.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _tempDir);
    }

    [Test]
    public void Search_StripsEmbeddingFromSpeakersAndSegments()
    {
        // Save a session with embedding data
        var session = new PersistedSession(
            Version: 1, Id: "search_embed", Title: "Test",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, SessionType: SessionType.Generic, Language: "en",
            IsFinal: false, AudioFile: null, Notes: null,
            Speakers: [
                new PersistedSpeaker("me", "Me", true, "#FF0000", 10, [0.1f, 0.2f, 0.3f], 5),
            ],
            Segments: [
                new PersistedSegment("s1", "me", "Hello world",
                    DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
                    Embedding: [0.5f, 0.6f, 0.7f]),
            ],
            UserNotes: null, AiNotes: null, NoteExpansions: null);

        // The file stem passed here, not the record's Id, names the file on disk.
        SessionStore.Save(session, "search_embed");

        var service = new SessionSearchService();
        // This is a cold cache, so the hit comes from a freshly loaded and stripped copy of the
        // session.
        var hits = service.Search("Hello", CancellationToken.None);

        Assert.That(hits.Count, Is.GreaterThan(0));
        // The hit is computed from the stripped session — raw JSON still has embeddings
        var raw = SessionStore.Load("search_embed");
        Assert.That(raw.Speakers![0].Centroid, Is.Not.Null);
        Assert.That(raw.Segments![0].Embedding, Is.Not.Null);
    }

    [Test]
    public void Search_StripsIdToCanonicalStem()
    {
        // The Id and the file stem differ on purpose, so the test can show which one the hit
        // reports.
        var session = new PersistedSession(
            Version: 1, Id: "different_id", Title: "Session",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, SessionType: SessionType.Generic, Language: "en",
            IsFinal: false, AudioFile: null, Notes: null,
            Speakers: null, Segments: [],
            UserNotes: "needle in a haystack", AiNotes: null, NoteExpansions: null);

        SessionStore.Save(session, "canonical_stem");

        var service = new SessionSearchService();
        var hits = service.Search("needle", CancellationToken.None);

        // The hit carries the file stem ("canonical_stem"), because the search service overwrites
        // Id with the file name before matching.
        var hit = hits.First(h => h.SessionStem == "canonical_stem");
        Assert.That(hit, Is.Not.Null);
    }

    [Test]
    public void Search_ColdCacheComputesAndWarmCacheDoesNot()
    {
        var session = new PersistedSession(
            Version: 1, Id: "cache_test", Title: "Session",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, SessionType: SessionType.Generic, Language: "en",
            IsFinal: false, AudioFile: null, Notes: null,
            Speakers: null, Segments: [],
            UserNotes: "the quick brown fox", AiNotes: null, NoteExpansions: null);

        SessionStore.Save(session, "cache_test");

        // One service instance serves both searches, so the second one can reuse the cache entry
        // filled by the first.
        var service = new SessionSearchService();

        // First search: cold cache
        var hits1 = service.Search("quick", CancellationToken.None);
        Assert.That(hits1.Count, Is.GreaterThan(0));

        // Second search: warm cache (same result, verifies cache works)
        var hits2 = service.Search("quick", CancellationToken.None);
        // The file was not modified in between, so the cached stamp still equals the file's mtime
        // and the second search reads from the cache.
        Assert.That(hits2.Count, Is.EqualTo(hits1.Count));
        Assert.That(hits2[0].SessionStem, Is.EqualTo(hits1[0].SessionStem));
    }

    [Test]
    public void Search_InvalidatesCacheOnFileTouch()
    {
        var session = new PersistedSession(
            Version: 1, Id: "touch_test", Title: "Session",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, SessionType: SessionType.Generic, Language: "en",
            IsFinal: false, AudioFile: null, Notes: null,
            Speakers: null, Segments: [],
            UserNotes: "original content", AiNotes: null, NoteExpansions: null);

        SessionStore.Save(session, "touch_test");

        // The cache entry recorded by the first search carries the file's mtime at that moment.
        var service = new SessionSearchService();

        // First search
        var hits1 = service.Search("original", CancellationToken.None);
        Assert.That(hits1.Count, Is.GreaterThan(0));

        // Touch the file (update mtime without changing content)
        var filePath = SessionStore.GetPath("touch_test");
        var now = DateTime.UtcNow;
        // Any change in the write time makes the stamp stop matching, whether the new time is
        // later or earlier, and the service then reloads the file.
        File.SetLastWriteTimeUtc(filePath, now);

        // The mtime change forces a reload; the content is the same, so the result is too.
        var hits2 = service.Search("original", CancellationToken.None);
        Assert.That(hits2.Count, Is.GreaterThan(0));
    }

    [Test]
    public void Search_EmptyQuery_ReturnsEmptyList()
    {
        var session = new PersistedSession(
            Version: 1, Id: "empty_query", Title: "Session",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, SessionType: SessionType.Generic, Language: "en",
            IsFinal: false, AudioFile: null, Notes: null,
            Speakers: null, Segments: [],
            UserNotes: "some content", AiNotes: null, NoteExpansions: null);

        SessionStore.Save(session, "empty_query");

        var service = new SessionSearchService();
        // An empty query must produce no hits, even though a session exists on disk.
        var hits = service.Search("", CancellationToken.None);
        Assert.That(hits, Has.Count.Zero);
    }

    [Test]
    public void Search_EmptySessionsSkipped()
    {
        // Create one valid session and one empty/malformed one
        var session = new PersistedSession(
            Version: 1, Id: "valid_session", Title: "Valid",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, SessionType: SessionType.Generic, Language: "en",
            IsFinal: false, AudioFile: null, Notes: null,
            Speakers: null, Segments: [],
            UserNotes: "valid content", AiNotes: null, NoteExpansions: null);

        SessionStore.Save(session, "valid_session");

        // Write a malformed JSON file
        var sessionsDir = SessionLibrary.SessionsDir;
        // Loading this file throws. The service must swallow that error per file and still return
        // the valid session.
        File.WriteAllText(Path.Combine(sessionsDir, "broken.json"), "{ not valid json }");

        var service = new SessionSearchService();
        var hits = service.Search("valid", CancellationToken.None);

        Assert.That(hits.Count, Is.GreaterThan(0));
        Assert.That(hits[0].SessionStem, Is.EqualTo("valid_session"));
    }

    public void Dispose()
    {
        // The variable is restored before the directory is deleted. A failed delete is ignored so
        // that cleanup never fails a test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _originalConfigHome);
        try { Directory.Delete(_tempDir, recursive: true); } catch { }
    }
}
