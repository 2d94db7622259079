using System.Net.Http;
using System.Text.Json;

namespace MeltaLio.Core;

/// <summary>
/// Turns a playlist entry into channels. Xtream entries go through the provider API and an on-disk
/// catalog, and every other entry goes through a resolved M3U file.
/// </summary>
public static class PlaylistLoader
{
    /// <summary>
    /// Bump whenever the Channel row schema changes — old catalogs are
    /// simply re-fetched (one slow load) instead of mis-read.
    /// </summary>
    private const int CatalogFormat = 1;

    /// <summary>
    /// For Xtream entries the order is: saved catalog, then API plus playlist series, then saved
    /// catalog again, then plain M3U. forceRefresh skips only the first read, so the fallback reads
    /// still use the saved copy after a forced refresh fails.
    /// </summary>
    public static async Task<List<Channel>> LoadChannelsAsync(
        HttpClient client,
        PlaylistEntry entry,
        string cacheDirectory,
        bool forceRefresh,
        IProgress<string>? progress = null)
    {
        // Xtream lists come from a one-line server call, not a multi-hundred
        // megabyte file.
        if (entry.IsXtream && XtreamApi.TryGetCredentials(entry, out XtreamCredentials? credentials))
        {
            var catalogPath = CatalogPath(entry, cacheDirectory);

            // A remembered catalog is useful only when its identity still
            // matches this entry.
            if (!forceRefresh)
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // A null result covers a missing, old-format, corrupt or empty catalog, and all of
                // these fall through to a network load.
                var cached = await Task.Run(() => ReadCatalog(catalogPath));
                if (cached is not null)
                {
                    AppLog.Write($"Xtream kataloğu önbellekten: {cached.Count:N0} içerik, {watch.ElapsedMilliseconds} ms");
                    return cached;
                }
            }

            try
            {
                // Any exception here lands in the outer catch, where the saved catalog and then
                // the M3U path take over.
                var channels = await XtreamApi.LoadCatalogAsync(client, credentials, progress);

                try
                {
                    // Series have no Xtream endpoint, so their playlist
                    // supplements (never replaces) the API catalog. A failed
                    // playlist fetch falls back to the last saved catalog.
                    var playlistPath = await PlaylistSource.ResolvePlaylistAsync(
                        client, entry, cacheDirectory, forceRefresh, progress);
                    var playlist = await Task.Run(() => M3uParser.Parse(playlistPath));
                    // Only Series rows are taken, because the API already supplied live and VOD.
                    channels.AddRange(playlist.Where(static channel => channel.Kind == ContentKind.Series));
                }
                catch
                {
                    // This is the previous catalog, read before the write below replaces it, so
                    // its series rows survive one failed playlist fetch.
                    var snapshot = await Task.Run(() => ReadCatalog(catalogPath));
                    if (snapshot is not null)
                    {
                        channels.AddRange(snapshot.Where(static channel => channel.Kind == ContentKind.Series));
                    }
                }

                var unique = channels.GroupBy(static channel => channel.Url, StringComparer.OrdinalIgnoreCase)
                    .Select(static group => group.First())
                    .ToList();
                // Written after deduplication so the catalog matches what is returned.
                // WriteCatalog swallows its own failures, so this await never throws.
                await Task.Run(() => WriteCatalog(catalogPath, unique));
                return unique;
            }
            catch
            {
                // If the account URL changes its API surface, the ordinary M3U
                // endpoint may still be available. A stale-but-complete saved
                // catalog is also better than turning a network fault into an
                // empty channel list.
                var snapshot = await Task.Run(() => ReadCatalog(catalogPath));
                if (snapshot is not null)
                {
                    return snapshot;
                }

                // Falls through to the M3U path below, and if that also fails the exception
                // reaches the caller.
                progress?.Report(Localization.T("Xtream API yanıt vermedi · M3U deneniyor..."));
            }
        }

        // Non-Xtream entries, and Xtream entries whose credentials cannot be read, start here.
        var path = await PlaylistSource.ResolvePlaylistAsync(client, entry, cacheDirectory, forceRefresh, progress);

        return await Task.Run(() => M3uParser.Parse(path));
    }

    /// <summary>
    /// Age of the stored catalog, so the caller can show "last updated 3h ago"
    /// and offer a manual refresh. Null when nothing is stored yet.
    /// </summary>
    public static TimeSpan? CatalogAge(PlaylistEntry entry, string cacheDirectory)
    {
        var path = CatalogPath(entry, cacheDirectory);
        // The write time is that of the last completed write, since only a finished temp file is
        // moved into place.
        return File.Exists(path) ? DateTime.UtcNow - File.GetLastWriteTimeUtc(path) : null;
    }

    private static string CatalogPath(PlaylistEntry entry, string cacheDirectory)
        => PlaylistSource.CachePath(cacheDirectory, entry, ".catalog.json");

    /// <summary>
    /// Short keys keep a large catalog small. Optional members are omitted when null or zero, and
    /// ReadCatalog maps absent keys back to null or 0. Renaming any key needs CatalogFormat bumped.
    /// </summary>
    internal static void WriteCatalog(string path, IReadOnlyList<Channel> channels)
    {
        // Catalog is a cache: losing one costs a refetch, never correctness.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a sibling file and moving it over means a crash mid-write leaves the
            // previous catalog intact instead of a truncated one.
            var temp = path + ".tmp";
            // A larger stream buffer turns the tens of thousands of small
            // property writes below into far fewer write syscalls.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("v", CatalogFormat);
                writer.WriteStartArray("c");
                foreach (var channel in channels)
                {
                    writer.WriteStartObject();
                    writer.WriteString("n", channel.Name);
                    writer.WriteString("u", channel.Url);
                    writer.WriteString("g", channel.Group);
                    if (channel.LogoUrl is not null) writer.WriteString("l", channel.LogoUrl);
                    // Stored as the enum's integer value, so renumbering ContentKind changes the
                    // meaning of saved catalogs unless CatalogFormat is bumped.
                    writer.WriteNumber("k", (int)channel.Kind);
                    if (channel.TvgId is not null) writer.WriteString("t", channel.TvgId);
                    if (channel.CatchupDays > 0) writer.WriteNumber("cd", channel.CatchupDays);
                    if (channel.CatchupMode is not null) writer.WriteString("cm", channel.CatchupMode);
                    if (channel.CatchupSource is not null) writer.WriteString("cs", channel.CatchupSource);
                    if (channel.StreamId is not null) writer.WriteString("s", channel.StreamId);
                    if (channel.Number > 0) writer.WriteNumber("no", channel.Number);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // The cache is optional: a provider-wide Live/VOD/Series catalog can
            // place this write on the critical path, while losing it costs only
            // a later refetch rather than correctness or browse availability.
        }
    }

    /// <summary>
    /// Returns null for a missing, unreadable, malformed, wrong-format or empty catalog, and
    /// callers treat all of these as nothing saved.
    /// </summary>
    internal static List<Channel>? ReadCatalog(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // File.ReadAllBytes preallocates the buffer from the file length,
            // where a growing MemoryStream reallocates across the whole image.
            var bytes = File.ReadAllBytes(path);
            var read = watch.ElapsedMilliseconds;
            using var document = JsonDocument.Parse(bytes);
            var parsed = watch.ElapsedMilliseconds;
            var root = document.RootElement;
            // A missing or different "v" rejects the whole file rather than reading rows of
            // another layout.
            if (!root.TryGetProperty("v", out var format) || format.GetInt32() != CatalogFormat) return null;
            var channels = new List<Channel>(root.GetProperty("c").GetArrayLength());
            foreach (var item in root.GetProperty("c").EnumerateArray())
            {
                channels.Add(new Channel(
                    item.GetProperty("n").GetString(),
                    item.GetProperty("u").GetString(),
                    item.GetProperty("g").GetString() ?? "",
                    Optional(item, "l"),
                    (ContentKind)item.GetProperty("k").GetInt32(),
                    Optional(item, "t"))
                {
                    CatchupDays = item.TryGetProperty("cd", out var cd) ? cd.GetInt32() : 0,
                    CatchupMode = Optional(item, "cm"),
                    CatchupSource = Optional(item, "cs"),
                    StreamId = Optional(item, "s"),
                    Number = item.TryGetProperty("no", out var number) ? number.GetInt32() : 0
                });
            }
            AppLog.Write($"Katalog: okuma {read} ms, JSON {parsed - read} ms, kanallar {watch.ElapsedMilliseconds - parsed} ms");
            // An empty list maps to null so an empty saved catalog never stands in for a network
            // load.
            return channels.Count > 0 ? channels : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? Optional(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) ? value.GetString() : null;

    public static async Task<EpgSnapshot> LoadEpgAsync(HttpClient client, PlaylistEntry entry, string cacheDirectory, bool forceRefresh)
    {
        // Without a guide URL an empty snapshot is returned and nothing is fetched.
        if (string.IsNullOrWhiteSpace(entry.EpgUrl))
        {
            return new EpgSnapshot();
        }

        var path = await PlaylistSource.ResolveEpgAsync(client, entry, cacheDirectory, forceRefresh);

        return await Task.Run(() => XmlTvParser.Parse(path));
    }

    public static PlaylistEntry? CreateUrlEntry(string url, string? name)
    {
        url = url.Trim();
        // Only absolute http and https addresses are accepted, and anything else yields null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        return new PlaylistEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(name) ? uri.Host.Replace("www.", "", StringComparison.OrdinalIgnoreCase) : name.Trim(),
            Path = url
        };
    }

    public static PlaylistEntry? CreateXtreamEntry(string server, string username, string password, string? name)
    {
        // The cleaned values are both used for the URLs and stored, so the entry holds exactly
        // what the URLs were built from.
        server = XtreamApi.CleanCredential(server);
        username = XtreamApi.CleanCredential(username);
        password = XtreamApi.CleanCredential(password);
        if (!XtreamApi.TryBuildUrls(server, username, password,
                out var playback,
                out var epg,
                out var display,
                out var cleanServer))
        {
            return null;
        }

        return new PlaylistEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(name) ? display : name.Trim(),
            Path = playback,
            EpgUrl = epg,
            SourceKind = PlaylistSourceKind.Xtream,
            DisplayServer = display,
            XtreamServer = cleanServer,
            XtreamUsername = username,
            XtreamPassword = password
        };
    }

    public static void DeleteCache(PlaylistEntry entry, string cacheDirectory)
    {
        if (!PlaylistStore.IsValidId(entry.Id))
        {
            return;
        }

        // GUIDs only: a persisted entry whose Id escaped its cache directory
        // ("../../victim") would otherwise delete arbitrary local files.
        foreach (var suffix in new[]
                 {
                     ".m3u",
                     ".xml",
                     ".catalog.json"
                 })
        {

            try
            {
                // File.Delete does not throw for a missing file, so entries that never cached an
                // EPG or catalog need no existence check.
                File.Delete(Path.Combine(cacheDirectory, entry.Id + suffix));
            }
            catch
            {
                // A locked cache file should not prevent removing the entry.
            }
        }
    }
}
