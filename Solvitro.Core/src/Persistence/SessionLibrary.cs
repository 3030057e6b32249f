using Solvitro.Core.Audio;
using Solvitro.Core.Models;

namespace Solvitro.Core.Persistence;

public sealed record SessionHeader(string Id, string Name, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, AppMode? Mode = null, SessionStats? Stats = null);

/// <summary>Session file I/O decoupled from which session is currently live.</summary>
public static class SessionLibrary
{
    public static string SessionsDir
    {
        get
        {
            // The directory is created on every access, so callers never have to check that it
            // exists.
            string dir = Path.Combine(SettingsStore.AppDataDirectory, "sessions");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string PathFor(string id) => Path.Combine(SessionsDir, ValidateId(id) + ".json");

    public static string ValidateId(string id)
    {
        // Separators, a colon and the dot names would let an id point outside the sessions
        // directory, so they are rejected before any path is built.
        if (string.IsNullOrEmpty(id) || id is "." or ".." ||
            id.IndexOfAny(PathishCharacters) >= 0 || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Invalid session id.", nameof(id));
        return id;
    }

    /// <summary>Session headers (file name = id), newest first. Corrupt files are swallowed and
    /// counted rather than crashing the library — one bad save shouldn't hide every other session.</summary>
    public static IReadOnlyList<SessionHeader> List(out int unreadableCount)
    {
        List<SessionHeader> sessions = [];
        unreadableCount = 0;
        // Any exception while loading or summarizing a file counts that file as unreadable and
        // skips it.
        foreach (string file in Directory.EnumerateFiles(SessionsDir, "*.json"))
        {
            try
            {
                PersistedSession loaded = SessionStore.Load(file);
                // The id comes from the file name, not from the stored Id, so a renamed or copied
                // file keeps a header that Load can open.
                string id = Path.GetFileNameWithoutExtension(file);
                sessions.Add(new(id, string.IsNullOrWhiteSpace(loaded.Name) ? "(unnamed)" : loaded.Name, loaded.CreatedAt, loaded.UpdatedAt, loaded.Mode, SessionSummary.Compute(loaded)));
            }
            catch { unreadableCount++; }
        }
        // Sessions are ordered only by UpdatedAt, newest first.
        return sessions.OrderByDescending(h => h.UpdatedAt).ToList();
    }

    public static IReadOnlyList<SessionHeader> List() => List(out _);

    public static PersistedSession Load(string id)
    {
        PersistedSession session = SessionStore.Load(PathFor(id));
        // When the stored Id differs from the file name, the returned session uses the file name
        // so a later Save writes back to the same file.
        return string.Equals(session.Id, id, StringComparison.Ordinal) ? session : session with { Id = id };
    }

    public static void Save(PersistedSession session)
    {
        SessionStore.Save(PathFor(session.Id), session);
    }

    private static readonly char[] PathishCharacters = ['/', '\\', ':'];

    public static void Delete(string id)
    {
        string path = PathFor(id);
        // A session file that is already missing is not an error.
        if (File.Exists(path)) File.Delete(path);
        // The recording is its own file (SessionAudio), optional per session — best-effort:
        // losing the source audio must not fail deleting the session.
        try { SessionAudio.Delete(id); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
