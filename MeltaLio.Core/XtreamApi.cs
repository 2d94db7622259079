/*
 * Talks to an Xtream Codes provider. TryBuildUrls turns a typed server and account into the M3U
 * playlist and XMLTV guide addresses, and LoadCatalogAsync reads the player_api.php category and
 * stream lists into Channel records. Every JSON answer passes through ReadArrayAsync, which throws
 * on a refusal or an unexpected shape. Text and Number read fields that arrive either as JSON
 * strings or as numbers. Stream addresses are built from the server, the escaped account and the
 * stream id, not taken from the answer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

namespace MeltaLio.Core;

/// <summary>Xtream Codes hesabının adresleri ve player_api.php üzerinden canlı kanal ve film kataloğu.</summary>
public static class XtreamApi
{
    /// <summary>
    /// Used for a stream whose category_id is missing or not in the category list, and for a
    /// category sent without a name.
    /// </summary>
    private const string DefaultGroup = "Diğer";

    /// <summary>
    /// Null becomes an empty string, and only surrounding whitespace is removed, so spaces inside a
    /// password are kept.
    /// </summary>
    public static string CleanCredential(string? value) => (value ?? "").Trim();

    /// <summary>
    /// Builds the account's playlist and guide addresses. A server typed without a scheme gets
    /// "http://"; anything but http and https is refused.
    /// </summary>
    public static bool TryBuildUrls(string server, string username, string password,
        out string playback, out string epg, out string display, out string cleanServer)
    {
        // All outputs are assigned first so every false return still leaves them empty, as out
        // parameters require.
        playback = epg = display = cleanServer = "";
        // These checks do not trim, so a whitespace-only value passes here unless it was cleaned
        // with CleanCredential first.
        if (server.Length == 0 || username.Length == 0 || password.Length == 0) return false;
        if (!server.Contains("://", StringComparison.Ordinal)) server = "http://" + server;
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;

        cleanServer = $"{uri.Scheme}://{uri.Authority}";
        var account = AccountQuery(username, password);
        playback = $"{cleanServer}/get.php?{account}&type=m3u_plus&output=ts";
        epg = $"{cleanServer}/xmltv.php?{account}";
        // The display text is the host alone, without the port.
        display = uri.Host;
        return true;
    }

    /// <summary>
    /// All three stored fields must be non-blank; they are passed on as stored, without trimming.
    /// </summary>
    public static bool TryGetCredentials(PlaylistEntry entry, [NotNullWhen(true)] out XtreamCredentials? credentials)
    {
        credentials = null;
        if (string.IsNullOrWhiteSpace(entry.XtreamServer) || string.IsNullOrWhiteSpace(entry.XtreamUsername)
            || string.IsNullOrWhiteSpace(entry.XtreamPassword))
            return false;
        credentials = new XtreamCredentials(entry.XtreamServer, entry.XtreamUsername, entry.XtreamPassword);
        return true;
    }

    /// <summary>
    /// Live channels and movies from the provider API. Throws on a refused login, an error status or
    /// an answer that is not the expected JSON, so that the caller's fallbacks run.
    /// </summary>
    public static async Task<List<Channel>> LoadCatalogAsync(
        HttpClient client, XtreamCredentials? credentials, IProgress<string>? progress = null)
    {
        // A null credential throws at once, before any request is made.
        var (server, username, password) = credentials ?? throw new ArgumentNullException(nameof(credentials));
        // Every request URL is this prefix plus an action name, so the account travels in the
        // query of each call.
        var api = $"{server}/player_api.php?{AccountQuery(username, password)}&action=";
        // This is the path form of the account used in stream addresses. Escaping keeps a slash or
        // space in the username or password from splitting the path.
        var account = $"{Uri.EscapeDataString(username)}/{Uri.EscapeDataString(password)}";
        var channels = new List<Channel>();

        progress?.Report(Localization.T("Canlı kanallar yükleniyor..."));
        // Categories are read before streams so each stream's category_id can be mapped to a name.
        // Live and movie categories use separate maps, because their ids are separate lists.
        var liveGroups = await ReadCategoriesAsync(client, api + "get_live_categories");
        foreach (var stream in await ReadArrayAsync(client, api + "get_live_streams"))
        {
            var id = Text(stream, "stream_id");
            // Entries without a stream_id are skipped because the stream address needs it; a
            // missing name falls back to the id.
            if (id is null) continue;
            channels.Add(new Channel(
                Text(stream, "name") ?? id,
                $"{server}/live/{account}/{id}.ts",
                liveGroups.GetValueOrDefault(Text(stream, "category_id") ?? "", DefaultGroup),
                Text(stream, "stream_icon"),
                ContentKind.Live,
                Text(stream, "epg_channel_id"))
            {
                // Catch-up days count only when tv_archive is exactly 1. For example, tv_archive
                // "1" with tv_archive_duration "7" gives 7, while tv_archive 0 gives 0 whatever
                // the duration says.
                StreamId = id,
                Number = Number(stream, "num"),
                CatchupDays = Number(stream, "tv_archive") == 1 ? Number(stream, "tv_archive_duration") : 0,
            });
        }

        progress?.Report(Localization.T("Filmler yükleniyor..."));
        var movieGroups = await ReadCategoriesAsync(client, api + "get_vod_categories");
        foreach (var stream in await ReadArrayAsync(client, api + "get_vod_streams"))
        {
            var id = Text(stream, "stream_id");
            if (id is null) continue;
            // The file extension comes from container_extension, or mp4 when it is absent; movies
            // carry no guide id.
            channels.Add(new Channel(
                Text(stream, "name") ?? id,
                $"{server}/movie/{account}/{id}.{Text(stream, "container_extension") ?? "mp4"}",
                movieGroups.GetValueOrDefault(Text(stream, "category_id") ?? "", DefaultGroup),
                Text(stream, "stream_icon"),
                ContentKind.Movie,
                null)
            {
                StreamId = id,
                Number = Number(stream, "num"),
            });
        }
        // Live channels come first, then movies, each in the provider's order. Any failing request
        // throws, so no partial list is returned.
        return channels;
    }

    /// <summary>The account part that every provider address carries in its query.</summary>
    private static string AccountQuery(string username, string password)
        => $"username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}";

    /// <summary>
    /// A repeated category_id keeps the last name read, and categories without an id are left out.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadCategoriesAsync(HttpClient client, string url)
    {
        var groups = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var category in await ReadArrayAsync(client, url))
            if (Text(category, "category_id") is { } id)
                groups[id] = Text(category, "category_name") ?? DefaultGroup;
        return groups;
    }

    /// <summary>
    /// EnsureSuccessStatusCode makes an error status throw, and JsonDocument.Parse throws on a body
    /// that is not JSON. Both happen before the shape checks below.
    /// </summary>
    private static async Task<List<JsonElement>> ReadArrayAsync(HttpClient client, string url)
    {
        using var response = await client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = document.RootElement;
        // A refused account answers with its user_info object instead of a list.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("user_info", out _))
            throw new UnauthorizedAccessException(Localization.T("Xtream hesabı reddedildi."));
        if (root.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException(Localization.T("Xtream sunucusu beklenmeyen bir yanıt verdi."));
        // Non-object entries are dropped. Each kept element is cloned because the JsonDocument is
        // disposed when this method returns, and uncloned elements would then be unusable.
        return root.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.Object)
            .Select(static item => item.Clone()).ToList();
    }

    /// <summary>Providers send numbers as JSON numbers or as strings; an empty value is null.</summary>
    private static string? Text(JsonElement item, string name)
    {
        // Examples: "num": 12 gives "12", "num": " 12 " gives "12", and a field holding "", null
        // or true gives null.
        if (!item.TryGetProperty(name, out var value)) return null;
        var text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// A missing field, a non-integer such as "7.5", or a value beyond the int range all give 0.
    /// </summary>
    private static int Number(JsonElement item, string name)
        => int.TryParse(Text(item, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
}
