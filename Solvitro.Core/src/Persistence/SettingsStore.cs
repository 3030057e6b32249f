using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Solvitro.Core.Models;

namespace Solvitro.Core.Persistence;

public static class SettingsStore
{
    /// <summary>
    /// Enums are stored by name, so renaming a member makes older files fail to load and fall back
    /// to the backup.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string AppDataDirectory
    {
        get
        {
            var dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Solvitro");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string SettingsPath => Path.Combine(AppDataDirectory, "settings.json");

    /// True when the last Load found settings.json but couldn't read it — the next Save deliberately skips
    /// its .bak copy so the last good backup isn't overwritten with the unreadable file.
    public static bool LoadFailed { get; private set; }

    public static AppSettings Load()
    {
        // Cleared first, so a good load after a failed one lets Save refresh .bak again.
        LoadFailed = false;
        if (!File.Exists(SettingsPath))
            return new AppSettings();
        try
        {
            // A file holding JSON null counts as unreadable, just like malformed JSON.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Options)
                ?? throw new InvalidDataException("settings.json contained no settings object.");
        }
        catch
        {
            // Set even when the backup below loads, so the next Save leaves that .bak untouched.
            LoadFailed = true;
            // Fall back to the last good backup if there is one; else defaults.
            try
            {
                var bak = SettingsPath + ".bak";
                if (File.Exists(bak))
                {
                    var backup = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(bak), Options);
                    if (backup != null)
                        return backup;
                }
            }
            catch
            {
            }
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, Options);
        if (LoadFailed)
        {
            // Settings were unreadable this session and we're about to overwrite them. Keep the old
            // (corrupt) file aside for the user instead of copying it over the backup.
            try
            {
                if (File.Exists(SettingsPath))
                    File.Copy(SettingsPath, SettingsPath + ".corrupt", overwrite: true);
            }
            catch
            {
            }
            // The file now holds freshly written settings, so later saves in this session refresh
            // .bak again.
            LoadFailed = false;
        }
        else
        {
            // Keep a previous-good copy in case the write (below) is interrupted or corrupts.
            try
            {
                // Copy failures are ignored, and the save itself still goes ahead.
                if (File.Exists(SettingsPath))
                    File.Copy(SettingsPath, SettingsPath + ".bak", overwrite: true);
            }
            catch
            {
            }
        }
        AtomicFile.Write(SettingsPath, json);
    }
}
