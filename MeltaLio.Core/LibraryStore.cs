/*
 * Reads and writes the library state as indented JSON, returning an empty state when the file is
 * missing, holds null or cannot be read.
 */
using System.Text.Json;

namespace MeltaLio.Core;

/// <summary>Favori ve en son oynatılanlar listesini kaydeder.</summary>
public static class LibraryStore
{
    public static LibraryState Load()
    {
        try
        {
            if (File.Exists(AppPaths.LibraryFile))
                return JsonSerializer.Deserialize<LibraryState>(File.ReadAllText(AppPaths.LibraryFile)) ?? new();
        }
        catch (Exception ex)
        {
            // A file that fails to parse is renamed aside, so the next save starts fresh instead
            // of overwriting it.
            SafeFile.Quarantine(AppPaths.LibraryFile, ex);
        }
        return new();
    }

    public static void Save(LibraryState state)
    {
        try { SafeFile.WriteAllText(AppPaths.LibraryFile, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }
}
