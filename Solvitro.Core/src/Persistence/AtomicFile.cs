namespace Solvitro.Core.Persistence;

/// <summary>Write-then-replace helper so a crash or device yank mid-write can't truncate the target.</summary>
public static class AtomicFile
{
    public static void Write(string path, string content)
    {
        // The temp file sits beside the target so the final move stays on the same volume.
        string tmp = path + ".tmp";
        using (FileStream fs = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (StreamWriter w = new(fs))
        {
            w.Write(content);
            w.Flush();
            // Flushing to disk before the move keeps a crash from renaming a file whose bytes
            // never reached the device.
            fs.Flush(flushToDisk: true);
        }
        File.Move(tmp, path, overwrite: true);
    }
}
