using System.Diagnostics;
using System.Runtime.Versioning;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Linux system-audio discovery through the <c>pactl</c> command-line tool.
/// </summary>
public static class Pactl
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    /// <summary>Every source <c>pactl</c> lists; empty when the call fails.</summary>
    [SupportedOSPlatform("linux")]
    public static IReadOnlyList<(string Name, string Description)> Sources() =>
        Run("list sources") is { } output ? ParseSources(output) : Array.Empty<(string, string)>();

    /// <summary>
    /// The monitor of the default sink, falling back to the first monitor source.
    /// </summary>
    [SupportedOSPlatform("linux")]
    public static string? DefaultMonitorSource()
    {
        if (Run("info") is { } info &&
            ParseDefaultSink(info) is { } sink)
        {
            return sink + ".monitor";
        }
        return FirstMonitor(Sources());
    }

    /// <summary>
    /// Parses <c>pactl list sources</c>. Each source opens with <c>Source #n</c>; the first
    /// Name and Description lines of each are taken, the description falling back to the name.
    /// </summary>
    public static IReadOnlyList<(string Name, string Description)> ParseSources(string output)
    {
        var found = new List<(string Name, string Description)>();
        string? name = null, description = null;

        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            // A section header ends the previous source, so its fields cannot leak into the next
            // one.
            if (line.StartsWith("Source #", StringComparison.Ordinal))
            {
                Flush(found, ref name, ref description);
                continue;
            }
            // The first match wins; later Name lines in the same section are ignored.
            if (name is null && line.StartsWith("Name:", StringComparison.Ordinal))
            {
                name = line["Name:".Length..].Trim();
            }
            else if (description is null && line.StartsWith("Description:", StringComparison.Ordinal))
            {
                description = line["Description:".Length..].Trim();
            }
        }
        Flush(found, ref name, ref description);
        return found;
    }

    /// <summary>Parses the <c>Default Sink:</c> line of <c>pactl info</c>.</summary>
    public static string? ParseDefaultSink(string output)
    {
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("Default Sink:", StringComparison.Ordinal))
            {
                var sink = line["Default Sink:".Length..].Trim();
                return sink.Length > 0 ? sink : null;
            }
        }
        return null;
    }

    public static string? FirstMonitor(IReadOnlyList<(string Name, string Description)> sources)
    {
        foreach (var (name, _) in sources)
        {
            if (name.EndsWith(".monitor", StringComparison.Ordinal))
            {
                return name;
            }
        }
        return null;
    }

    private static void Flush(List<(string Name, string Description)> into, ref string? name, ref string? description)
    {
        // Sections with no Name are dropped; an empty Description falls back to the name.
        if (!string.IsNullOrEmpty(name))
        {
            into.Add((name, string.IsNullOrEmpty(description) ? name : description));
        }
        name = null;
        description = null;
    }

    /// <summary>Null when <c>pactl</c> is missing, the server is down, or the call wedges past the bound.</summary>
    [SupportedOSPlatform("linux")]
    private static string? Run(string arguments)
    {
        try
        {
            var start = new ProcessStartInfo("pactl", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // pactl localises section text on a non-English desktop; the C locale keeps the keys English.
            start.Environment["LC_ALL"] = "C";

            using var process = Process.Start(start);
            if (process is null)
            {
                return null;
            }
            // Stdout is read during the wait, so a full pipe cannot stall the child and the timeout
            // applies even while output stays open.
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit((int)Timeout.TotalMilliseconds))
            {
                // Kill can throw if the process has already exited; that is ignored.
                try { process.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            return process.ExitCode == 0 ? output.Result : null;
        }
        catch
        {
            return null;
        }
    }
}
