namespace Solvitro.Core.Persistence;

/// <summary>Last-resort crash sink: a plain appended text file in the app data directory. The app
/// runs with <c>WinExe</c> on Windows, so unhandled-exception diagnostics printed to the console
/// are invisible — a persisted log is the only way to find out why it closed. Best-effort and
/// exception-safe: it must never itself throw out of a crash handler.</summary>
public static class CrashLog
{
    public static string LogPath => Path.Combine(SettingsStore.AppDataDirectory, "crash.log");

    public static void Write(string context, Exception? ex)
    {
        try
        {
            FileInfo info = new(LogPath);
            // Past 512 KiB (524288 bytes) the old log is dropped entirely and the new entry starts
            // a fresh file.
            if (info.Exists && info.Length > 512 * 1024)
                info.Delete(); // keep the log from growing forever; one rotation, not a log service
            // Appending creates the file if it is missing, and a null exception is still logged
            // with a placeholder.
            File.AppendAllText(
                LogPath,
                $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {context}: {ex?.ToString() ?? "(no exception object)"}{Environment.NewLine}");
        }
        catch
        {
            // The crash logger can't be allowed to become the crash.
        }
    }
}
