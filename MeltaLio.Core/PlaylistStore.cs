/*
 * Persists the playlist list as JSON and migrates from an older single-path text file when no JSON
 * file exists. It also supplies helpers that classify ids, network paths and web addresses. Load
 * repairs each entry after parsing, and on failure it falls back to the optional default-entry
 * factory.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace MeltaLio.Core;

/// <summary>Oynatma listelerini diske kaydeden ve eski tekli liste biçiminden geçişi yapan depo.</summary>
public static class PlaylistStore
{
    public static List<PlaylistEntry> Load(Func<PlaylistEntry>? createDefault = null)
    {
        if (File.Exists(AppPaths.PlaylistsFile))
        {
            try
            {
                var playlists = JsonSerializer.Deserialize<List<PlaylistEntry>>(File.ReadAllText(AppPaths.PlaylistsFile)) ?? [];
                // JSON null elements become null entries, and removing them first keeps the repair
                // loop below from dereferencing null.
                playlists.RemoveAll(entry => entry == null);
                foreach (var entry in playlists)
                {
                    // A missing or malformed id is replaced by a 32-character hex Guid, which
                    // itself passes IsValidId.
                    if (!IsValidId(entry.Id)) entry.Id = Guid.NewGuid().ToString("N");
                    entry.Name ??= "";
                    entry.Path ??= "";
                }
                return playlists;
            }
            catch (Exception ex)
            {
                SafeFile.Quarantine(AppPaths.PlaylistsFile, ex);
                // A corrupt file is moved aside, and in this case the legacy text file is not
                // consulted.
                return createDefault is null ? [] : [createDefault()];
            }
        }

        try
        {
            if (File.Exists(AppPaths.LegacyPlaylistFile))
            {
                var legacy = File.ReadAllText(AppPaths.LegacyPlaylistFile).Trim();
                // The legacy file holds one path. It is migrated as the single active playlist
                // only if that path still names an existing file.
                if (File.Exists(legacy))
                    return [new PlaylistEntry { Id = Guid.NewGuid().ToString("N"), Name = Path.GetFileNameWithoutExtension(legacy), Path = legacy, IsActive = true }];
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Eski liste dosyası okunamadı", ex);
        }

        return createDefault is null ? [] : [createDefault()];
    }

    public static void Save(IEnumerable<PlaylistEntry> playlists)
    {
        try { SafeFile.WriteAllText(AppPaths.PlaylistsFile, JsonSerializer.Serialize(playlists, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { AppLog.Write("Oynatma listeleri kaydedilemedi", ex); }
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits or hyphens and rejects null; NotNullWhen lets callers
    /// skip a null check after a true result.
    /// </summary>
    public static bool IsValidId([NotNullWhen(true)] string? id)
        => id is { Length: > 0 and <= 64 }
        && id.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');

    public static bool IsNetworkPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var trimmed = path.Trim();
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal)) return true;
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.IsUnc;
    }

    public static bool IsWebAddress(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
