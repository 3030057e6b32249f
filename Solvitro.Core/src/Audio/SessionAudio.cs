using System.IO;
using Solvitro.Core.Persistence;

namespace Solvitro.Core.Audio;

/// <summary>
/// Session audio lives in the app's own data directory, one folder per session named by the
/// session's validated id, so deleting a session reaches its audio with one path join.
/// </summary>
public static class SessionAudio
{
    /// <summary>The folder that holds every session's audio folder.</summary>
    public static string RootDirectory => Path.Combine(SettingsStore.AppDataDirectory, "audio");

    /// <summary>
    /// The id is validated before the join, so a bad id never yields a path outside the audio root.
    /// </summary>
    public static string DirectoryFor(string sessionId) => Path.Combine(RootDirectory, SessionLibrary.ValidateId(sessionId));

    /// <summary>The one place a clip's file name becomes a path. A stored file name is not trusted:
    /// anything that is not a plain file name (path separators, "." or "..", invalid characters)
    /// yields null instead of a path outside the session's folder.</summary>
    public static string PathFor(string sessionId, AudioClip clip)
    {
        var name = clip.File;
        // Path.GetFileName strips any directory part, so a name that differs from its own file
        // name carried a separator; the explicit separator and colon check also covers the
        // characters the current platform would allow.
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name is "." or ".." ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(['/', '\\', ':']) >= 0)
            return null;
        return Path.Combine(DirectoryFor(sessionId), name);
    }

    /// <summary>The clips whose files still exist on disk.</summary>
    public static List<AudioClip> Existing(string sessionId, IEnumerable<AudioClip> clips) =>
        (clips ?? []).Where(c => PathFor(sessionId, c) is { } path && File.Exists(path)).ToList();

    /// <summary>Deletes one session's audio folder with everything in it. Failures are not
    /// swallowed.</summary>
    public static void Delete(string sessionId)
    {
        // Removing a session that never recorded audio is a no-op rather than an error.
        var path = DirectoryFor(sessionId);
        if (Directory.Exists(path))
            Directory.Delete(path, true);
    }

    /// <summary>Deletes every session's audio and returns the number of bytes that were on disk.</summary>
    public static long DeleteAll()
    {
        // Measured before deleting, because the tree is gone afterwards.
        var bytes = TotalBytes();
        if (Directory.Exists(RootDirectory))
            Directory.Delete(RootDirectory, true);
        return bytes;
    }

    /// <summary>Total bytes of audio on disk, across all sessions.</summary>
    public static long TotalBytes() => !Directory.Exists(RootDirectory) ? 0
        : new DirectoryInfo(RootDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    /// <summary>Removes every audio folder under <paramref name="root"/> whose name is not one of
    /// <paramref name="sessionIds"/>. A folder that cannot be deleted right now is left for a later
    /// call. Returns the number of folders removed.</summary>
    public static int RemoveOrphans(string root, IReadOnlySet<string> sessionIds)
    {
        // A root that does not exist yet means nothing is orphaned.
        if (!Directory.Exists(root)) return 0;
        int removed = 0;
        foreach (var dir in new DirectoryInfo(root).EnumerateDirectories())
            if (!sessionIds.Contains(dir.Name))
                try { dir.Delete(true); removed++; } catch (IOException) { }
        return removed;
    }

    /// <summary>Deletes clips older than <paramref name="retentionDays"/>, then any session folder
    /// left empty. A zero or negative retention keeps everything. A clip that cannot be deleted is
    /// skipped. Returns the number of clips removed.</summary>
    public static int Sweep(int retentionDays, DateTime nowUtc) => Sweep(RootDirectory, retentionDays, nowUtc);

    /// <summary>Path-taking overload; the one above uses the data-directory default.</summary>
    public static int Sweep(string root, int retentionDays, DateTime nowUtc)
    {
        if (retentionDays <= 0 || !Directory.Exists(root)) return 0;
        // Compared against LastWriteTimeUtc, so nowUtc must be UTC; with 30 days, a file last
        // written 31 days ago is removed.
        var cutoff = nowUtc - TimeSpan.FromDays(retentionDays);
        int removed = 0;
        foreach (var dir in new DirectoryInfo(root).EnumerateDirectories())
        {
            // Only WAV files are aged out; any other file keeps its folder alive.
            foreach (var file in dir.EnumerateFiles("*.wav"))
                if (file.LastWriteTimeUtc < cutoff)
                    try { file.Delete(); removed++; } catch (IOException) { }

            // Unlike the clip deletes, a failure here is not caught and ends the sweep.
            if (!dir.EnumerateFileSystemInfos().Any()) dir.Delete();
        }
        return removed;
    }
}
