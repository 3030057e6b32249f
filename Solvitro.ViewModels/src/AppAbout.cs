namespace Solvitro.ViewModels;

/// <summary>
/// Fixed, human-readable attribution surfaced in the About screen: the links, the contact
/// address and the pure version/link math.
/// </summary>
public static class AppAbout
{
    public const string Website = "https://listening-post.example";
    public const string PrivacyPage = "https://listening-post.example/privacy";
    public const string ContactEmail = "hello@listening-post.example";

    /// <summary>
    /// "Version 0.5.0 (abc1234)" from an informational version such as "0.5.0+abc1234…":
    /// the first seven characters of the build metadata are shown in parentheses.
    /// </summary>
    public static string VersionLine(string informationalVersion)
    {
        // Null, empty and all-whitespace input all read as unknown rather than "Version ".
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            return "Version unknown";
        }

        // The index is taken on the trimmed string, so the slices below must trim too or they
        // would be offset by leading spaces.
        var plus = informationalVersion.Trim().IndexOf('+');
        if (plus < 0)
        {
            return "Version " + informationalVersion.Trim();
        }

        var version = informationalVersion.Trim()[..plus];
        var meta = informationalVersion.Trim()[(plus + 1)..];
        if (meta.Length == 0)
        {
            return "Version " + version;
        }

        // Metadata shorter than seven characters is shown whole; "0.5.0+ab" gives "Version 0.5.0
        // (ab)".
        var commit = meta[..Math.Min(7, meta.Length)];
        return $"Version {version} ({commit})";
    }

    /// <summary>
    /// A <c>mailto:</c> link to the contact address with the version line in the subject.
    /// </summary>
    public static string ReportProblemLink(string versionLine)
    {
        // Only the subject is escaped; spaces, parentheses and the dash in the version line are
        // percent-encoded so the link stays one URI.
        return "mailto:" + ContactEmail + "?subject=" + Uri.EscapeDataString("Solvitro problem — " + versionLine);
    }
}
