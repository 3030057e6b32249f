using System;
using System.IO;

namespace Solvitro.Core.Models;

/// <summary>
/// Where AI model files live. By default the root is the first <c>models</c> folder holding the
/// model set, found by walking up from the running executable. An absolute
/// <see cref="AppSettings.ModelsRoot"/> is used as-is.
/// </summary>
public static class ModelPaths
{
    /// <summary>
    /// The per-user fallback is worked out on every call, even when a model set is found further
    /// up.
    /// </summary>
    public static string ResolveRoot(string appBaseDir, AppSettings settings)
        => ResolveRoot(appBaseDir, settings, PerUserRoot(appBaseDir, settings));

    /// <summary>
    /// Pure and injectable for tests: walk up from <paramref name="appBaseDir"/> looking for a
    /// candidate root that holds the model set (the ASR encoder under its settings path is the
    /// marker), fall back to <paramref name="perUserRoot"/>, then to <c>&lt;appBaseDir&gt;/&lt;root&gt;</c>.
    /// </summary>
    public static string ResolveRoot(string appBaseDir, AppSettings settings, string? perUserRoot)
    {
        // A rooted ModelsRoot is returned as-is, without checking that it exists or holds models.
        if (Path.IsPathRooted(settings.ModelsRoot))
            return settings.ModelsRoot;

        // The walk stops at the file-system root, where Parent is null, so the search always ends.
        for (DirectoryInfo? dir = new(appBaseDir); dir != null; dir = dir.Parent)
        {
            // The nearest ancestor wins, so a models folder next to the executable hides one
            // higher up.
            string candidate = Path.Combine(dir.FullName, settings.ModelsRoot);
            if (HoldsModels(candidate, settings))
                return candidate;
        }

        // Reached only when no ancestor holds the encoder; the folder may not exist yet and is
        // meant as a download target.
        if (perUserRoot != null)
            return Path.GetFullPath(perUserRoot);

        return Path.GetFullPath(Path.Combine(appBaseDir, settings.ModelsRoot));
    }

    /// <summary>
    /// A rooted path ignores root, and GetFullPath folds any "..", so a relative path can still
    /// resolve outside root.
    /// </summary>
    public static string Resolve(string root, string relativeOrAbsolute) =>
        Path.IsPathRooted(relativeOrAbsolute)
            ? relativeOrAbsolute
            : Path.GetFullPath(Path.Combine(root, relativeOrAbsolute));

    /// <summary>
    /// A candidate root holds the models when the folder exists and the ASR encoder is present
    /// under its settings path.
    /// </summary>
    private static bool HoldsModels(string candidate, AppSettings settings) =>
        Directory.Exists(candidate) && File.Exists(Resolve(candidate, settings.EncoderPath));

    /// <summary>
    /// The root an in-app download must use when no model set is found: for an installed copy,
    /// the models folder under the install root (see <see cref="InstalledAppRoot"/>); otherwise,
    /// off Windows, the per-user data folder (<c>$HOME/.local/share/Solvitro/models</c>). On Windows
    /// without an install root, and when the platform reports no usable folder, it is null.
    /// </summary>
    private static string? PerUserRoot(string appBaseDir, AppSettings settings)
    {
        // An installed copy keeps its models beside the install, so they sit outside the "current"
        // folder.
        if (InstalledAppRoot(appBaseDir) is { } installRoot)
            return Path.Combine(installRoot, settings.ModelsRoot);
        // Returning null here sends ResolveRoot to its last fallback, the models folder under the
        // app's base directory.
        if (OperatingSystem.IsWindows())
            return null;
        // DoNotVerify returns the path even when the folder does not exist yet.
        string? data = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        return string.IsNullOrEmpty(data) ? null : Path.Combine(data, AppFolderName, settings.ModelsRoot);
    }

    /// <summary>
    /// The Squirrel install root for an executable that runs from a <c>current</c> folder, or null
    /// (portable checkout / no install root), which keeps the existing portable behaviour.
    /// The folder name AND an <c>Update.exe</c> in the parent folder are BOTH required: the
    /// directory name alone is too weak — a portable checkout may merely sit in a folder named
    /// "current".
    /// </summary>
    public static string? InstalledAppRoot(string appBaseDir)
    {
        // The trailing separator is trimmed so that Name returns "current" rather than an empty
        // string.
        var directory = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(appBaseDir)));
        if (!string.Equals(directory.Name, SquirrelCurrentFolder, StringComparison.OrdinalIgnoreCase) ||
            directory.Parent is not { } appDir)
            return null;
        // Both checks are needed; a folder named "current" without an Update.exe beside it is
        // treated as a portable copy.
        return File.Exists(Path.Combine(appDir.FullName, SquirrelUpdateExe)) ? appDir.FullName : null;
    }

    private const string AppFolderName = "Solvitro";
    private const string SquirrelCurrentFolder = "current";
    private const string SquirrelUpdateExe = "Update.exe";
}
