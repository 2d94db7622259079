namespace MeltaLio.Core;

using System.IO;
using System.Text.Json;

/// <summary>Loads and saves the small, app-owned preferences file.</summary>
public static class Preferences
{
    private static readonly string DirectoryPath = AppPaths.DataDirectory;
    private static readonly string FilePath = Path.Combine(DirectoryPath, "preferences.json");
    /// <summary>
    /// Loaded on first access and kept for the life of the process; Save writes this same instance.
    /// </summary>
    private static AppPreferences? _current;

    /// <summary>Current, user-changed preferences (used for runtime application too).</summary>
    public static AppPreferences Current => _current ??= Load();

    private static AppPreferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file containing JSON null also yields defaults.
                return JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(FilePath)) ?? new AppPreferences();
            }
        }
        catch (Exception ex)
        {
            // An unreadable or malformed file is handed to SafeFile.Quarantine, and defaults are
            // used for this session.
            SafeFile.Quarantine(FilePath, ex);
        }

        return new AppPreferences();
    }

    /// <summary>Stores the visible item limits and current language so daily startup works like the last use.</summary>
    public static void Save()
    {
        // Save failures are only logged and never reach the caller.
        try
        {
            SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(
                Current,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            AppLog.Write("Tercihler kaydedilemedi", ex);
        }
    }

}
