/*
 * Checks the stores and loaders that share the app data directory. PlaylistStore is checked for
 * saving, reloading, id repair and its recovery from a corrupt settings file; LibraryStore is
 * checked for a round trip. PlaylistLoader is checked for building URL and Xtream entries and for
 * loading channels: from local files, from remote lists through a cache, and from Xtream accounts.
 * The Xtream helper fakes a server whose API can refuse the login while get.php still serves the
 * shared Playlist text. The class joins the AppData collection, so it never runs at the same time
 * as the desktop tests.
 */
using System.Net;

namespace MeltaLio.Tests;

[Collection("AppData")]
public class PlaylistTests
{
    /// <summary>
    /// One grouped live channel, and one episode under a /series/ path that the Xtream tests use as
    /// the playlist's series entry.
    /// </summary>
    private const string Playlist = "#EXTM3U\n#EXTINF:-1 group-title=\"Haber\",Kanal 1\nhttp://host/1.ts\n#EXTINF:-1,Dizi S01E01\nhttp://host/series/u/p/7.mp4\n";

    [Fact]
    public void Playlists_are_saved_and_reloaded_with_bad_ids_replaced()
    {
        TestData.NewDataDirectory();
        var entry = PlaylistLoader.CreateUrlEntry(" https://www.example.com/list.m3u ", null)!;
        entry.IsActive = true;
        // "../../x" is an id that loading must replace.
        PlaylistStore.Save([entry, new PlaylistEntry { Id = "../../x", Name = "Kötü", Path = "/tmp/a.m3u" }]);

        var loaded = PlaylistStore.Load();

        Assert.Equal(("example.com", "https://www.example.com/list.m3u", true, true), (loaded[0].Name, loaded[0].Path, loaded[0].IsActive, loaded[0].IsRemote));
        Assert.Equal(entry.Id, loaded[0].Id);
        // The id is replaced with a valid one rather than the entry being dropped.
        Assert.True(PlaylistStore.IsValidId(loaded[1].Id));
        Assert.NotEqual("../../x", loaded[1].Id);
    }

    [Fact]
    public void A_corrupt_settings_file_is_set_aside_and_the_legacy_list_is_read_next()
    {
        var data = TestData.NewDataDirectory();
        var list = Path.Combine(data, "eski.m3u");
        File.WriteAllText(list, Playlist);
        File.WriteAllText(AppPaths.LegacyPlaylistFile, list);
        // The broken JSON makes the next Load set the file aside as settings.json.corrupt-*.
        File.WriteAllText(AppPaths.PlaylistsFile, "{ bozuk");

        // With the settings file set aside, the entry from the given factory is returned.
        Assert.Equal("Varsayılan", Assert.Single(PlaylistStore.Load(() => new PlaylistEntry { Name = "Varsayılan" })).Name);
        Assert.Single(Directory.GetFiles(data, "settings.json.corrupt-*"));
        // On the second Load there is no settings file, so the path saved in the legacy file is
        // read. The entry is named from that file and marked active.
        var legacy = Assert.Single(PlaylistStore.Load());
        Assert.Equal(("eski", list, true), (legacy.Name, legacy.Path, legacy.IsActive));
    }

    [Fact]
    public void The_library_is_saved_and_reloaded()
    {
        TestData.NewDataDirectory();
        var state = new LibraryState();
        // An instant with a +03:00 offset; the later equality compares instants, not offsets.
        state.Items["abc"] = new LibraryItem { IsFavorite = true, LastWatchedAt = DateTimeOffset.Parse("2026-01-02T03:04:05+03:00") };
        LibraryStore.Save(state);

        var item = LibraryStore.Load().Items["abc"];

        Assert.Equal((true, DateTimeOffset.Parse("2026-01-02T03:04:05+03:00")), (item.IsFavorite, item.LastWatchedAt));
    }

    [Fact]
    public void Entries_are_made_from_urls_and_xtream_accounts()
    {
        // ftp addresses are refused, as is a blank username in the Xtream case below.
        Assert.Null(PlaylistLoader.CreateUrlEntry("ftp://host/list.m3u", null));
        Assert.Null(PlaylistLoader.CreateXtreamEntry("ftp://host", "u", "p", null));
        Assert.Null(PlaylistLoader.CreateXtreamEntry("host", " ", "p", null));

        // The server has spaces, a port and a trailing slash but no scheme. The username is
        // padded, and the password holds an '&'.
        var entry = PlaylistLoader.CreateXtreamEntry(" tv.example.com:8080/ ", " ali ", "a&b", null)!;

        Assert.Equal(("tv.example.com", "http://tv.example.com:8080", "ali", "a&b", true), (entry.Name, entry.XtreamServer, entry.XtreamUsername, entry.XtreamPassword, entry.IsXtream));
        Assert.Equal("http://tv.example.com:8080/get.php?username=ali&password=a%26b&type=m3u_plus&output=ts", entry.Path);
        Assert.Equal("http://tv.example.com:8080/xmltv.php?username=ali&password=a%26b", entry.EpgUrl);
    }

    [Fact]
    public async Task Channels_load_from_a_local_file()
    {
        var path = Path.Combine(TestData.NewFolder(), "liste.m3u");
        File.WriteAllText(path, Playlist);
        // Any network request throws, so the load must succeed from the file alone.
        using var client = new HttpClient(new FakeHandler(_ => throw new InvalidOperationException("no network")));

        var channels = await PlaylistLoader.LoadChannelsAsync(client, TestData.Entry(path), TestData.NewFolder(), false);

        Assert.Equal(["Kanal 1", "Dizi S01E01"], channels.Select(channel => channel.Name));
        // A missing local file surfaces as FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => PlaylistLoader.LoadChannelsAsync(client, TestData.Entry(path + ".yok"), TestData.NewFolder(), false));
    }

    [Fact]
    public async Task A_remote_list_is_cached_and_a_reply_that_is_not_m3u_keeps_the_cache()
    {
        var reply = Playlist;
        var handler = new FakeHandler(_ => FakeHandler.Text(reply));
        using var client = new HttpClient(handler);
        var cache = TestData.NewFolder();
        var entry = TestData.Entry("https://lists.example/tv.m3u");

        Assert.Equal(2, (await PlaylistLoader.LoadChannelsAsync(client, entry, cache, false)).Count);
        Assert.Equal(2, (await PlaylistLoader.LoadChannelsAsync(client, entry, cache, false)).Count);
        // One request in total: the second load came from the cache.
        Assert.Single(handler.Requests);

        reply = "<html>hata</html>";
        // The true argument forces a download, and an HTML reply is refused with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => PlaylistLoader.LoadChannelsAsync(client, entry, cache, true));
        // The refused reply did not overwrite the cached list.
        Assert.Equal(2, (await PlaylistLoader.LoadChannelsAsync(client, entry, cache, false)).Count);
        // The cache holds exactly one file, named after the entry id.
        Assert.Equal([entry.Id + ".m3u"], Directory.GetFiles(cache).Select(Path.GetFileName));
    }

    [Fact]
    public async Task An_xtream_account_loads_api_channels_with_playlist_series_then_reuses_the_catalog()
    {
        var entry = PlaylistLoader.CreateXtreamEntry("http://xt.example", "u", "p", "Xt")!;
        var apiUp = true;
        var handler = new FakeHandler(request => Xtream(request, apiUp));
        using var client = new HttpClient(handler);
        var cache = TestData.NewFolder();

        var channels = await PlaylistLoader.LoadChannelsAsync(client, entry, cache, false);

        // Live streams come first, then VOD, then the series episode taken from the get.php
        // playlist.
        Assert.Equal(["Haber TV", "Film", "Dizi S01E01"], channels.Select(channel => channel.Name));
        var live = channels[0];
        // The live URL is built as server/live/user/pass/id.ts. tv_archive_duration "4" gives
        // CatchupDays 4, and num gives Number.
        Assert.Equal(("http://xt.example/live/u/p/11.ts", "Haberler", "haber.tr", "http://logo/h.png", 5, 4, "11"),
            (live.Url, live.Group, live.TvgId, live.LogoUrl, live.Number, live.CatchupDays, live.StreamId));
        // container_extension supplies the .mkv, and category_id 2 maps to the "Aksiyon" category.
        Assert.Equal(("http://xt.example/movie/u/p/21.mkv", "Aksiyon", ContentKind.Movie), (channels[1].Url, channels[1].Group, channels[1].Kind));
        Assert.Equal(ContentKind.Series, channels[2].Kind);

        var requests = handler.Requests.Count;
        Assert.Equal(3, (await PlaylistLoader.LoadChannelsAsync(client, entry, cache, false)).Count);
        // The second load sends no requests; the saved catalog is reused.
        Assert.Equal(requests, handler.Requests.Count);

        // A refused login on a forced refresh falls back to the saved catalog.
        apiUp = false;
        Assert.Equal(3, (await PlaylistLoader.LoadChannelsAsync(client, entry, cache, true)).Count);
    }

    [Fact]
    public async Task An_xtream_account_whose_api_fails_with_no_catalog_falls_back_to_its_playlist()
    {
        var entry = PlaylistLoader.CreateXtreamEntry("http://xt.example", "u", "p", "Xt")!;
        var progress = new List<string>();
        using var client = new HttpClient(new FakeHandler(request => Xtream(request, false)));

        // With no saved catalog and the login refused, the channels come from the get.php
        // playlist.
        var channels = await PlaylistLoader.LoadChannelsAsync(client, entry, TestData.NewFolder(), false, new Progress(progress));

        Assert.Equal(["Kanal 1", "Dizi S01E01"], channels.Select(channel => channel.Name));
        Assert.Contains("Xtream API yanıt vermedi · M3U deneniyor...", progress);
    }

    /// <summary>
    /// get.php always gets the Playlist text. When apiUp is false every API call returns auth 0.
    /// Otherwise the reply depends on the text after "action=", which is taken to the end of the
    /// URL.
    /// </summary>
    private static HttpResponseMessage Xtream(HttpRequestMessage request, bool apiUp)
    {
        var url = request.RequestUri!.ToString();
        if (url.Contains("get.php")) return FakeHandler.Text(Playlist);
        if (!apiUp) return FakeHandler.Text("""{"user_info":{"auth":0}}""");
        // The fake server mixes numbers and strings for ids (stream_id 11 against "21",
        // category_id "1" against 2), so the loader must accept both forms. Any unlisted action
        // gets an empty body.
        return FakeHandler.Text(url[(url.IndexOf("action=") + 7)..] switch
        {
            "get_live_categories" => """[{"category_id":"1","category_name":"Haberler"}]""",
            "get_live_streams" => """[{"num":5,"name":"Haber TV","stream_id":11,"stream_icon":"http://logo/h.png","epg_channel_id":"haber.tr","category_id":"1","tv_archive":"1","tv_archive_duration":"4"}]""",
            "get_vod_categories" => """[{"category_id":2,"category_name":"Aksiyon"}]""",
            "get_vod_streams" => """[{"num":"1","name":"Film","stream_id":"21","category_id":"2","container_extension":"mkv"}]""",
            _ => "",
        });
    }

    /// <summary>
    /// Reports are added at once on the caller's thread, unlike Progress&lt;T&gt;, which can post
    /// them later through a synchronization context.
    /// </summary>
    private sealed class Progress(List<string> reports) : IProgress<string>
    {
        public void Report(string value) => reports.Add(value);
    }
}
