/*
 * Checks two parts of the program: guide downloads through PlaylistLoader.LoadEpgAsync, and the
 * receiver page a phone posts lists to. Each guide test gives an HttpClient a FakeHandler, which
 * builds every reply from a function and records the requests it sees. One test checks that the
 * plain and the gzipped reply parse to the same programmes. Another checks that a non-XMLTV reply
 * is refused and leaves nothing in the cache. The receiver test runs PlaylistReceiver on a
 * system-chosen port and drives it over real HTTP, covering its token check, its form, input
 * validation and its one-post limit.
 */
using System.IO.Compression;
using System.Net;
using System.Text;

namespace MeltaLio.Tests;

public class GuideAndReceiverTests
{
    /// <summary>
    /// The DOCTYPE names an external DTD, which XmlTvParser ignores. The first programme has a
    /// +0300 offset; the second has no offset, so it is read as UTC, and it has a title but no
    /// description.
    /// </summary>
    private const string Guide = """
        <?xml version="1.0" encoding="UTF-8"?>
        <!DOCTYPE tv SYSTEM "xmltv.dtd">
        <tv>
          <channel id="haber.tr"><display-name>Haber</display-name></channel>
          <programme start="20260101203000 +0300" stop="20260101213000 +0300" channel="haber.tr">
            <title>Ana Haber</title><desc>Günün haberleri</desc>
          </programme>
          <programme start="20260101213000" stop="20260101220000" channel="haber.tr"><title>Spor</title></programme>
        </tv>
        """;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_guide_is_downloaded_plain_or_gzipped_and_parsed(bool gzipped)
    {
        var bytes = Encoding.UTF8.GetBytes(Guide);
        // With gzip the reply bytes change but the assertions do not, so the loader must detect
        // the compressed reply itself.
        if (gzipped)
        {
            using var buffer = new MemoryStream();
            using (var zip = new GZipStream(buffer, CompressionLevel.Fastest)) zip.Write(bytes);
            bytes = buffer.ToArray();
        }
        using var client = new HttpClient(new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }));
        // The playlist path plays no part here; only EpgUrl decides what is downloaded.
        var entry = TestData.Entry("/tmp/x.m3u");
        entry.EpgUrl = "http://epg.example/guide.xml";

        var guide = await PlaylistLoader.LoadEpgAsync(client, entry, TestData.NewFolder(), false);

        var programmes = guide.Programmes["haber.tr"];
        // Record equality compares all four fields, and DateTimeOffset equality compares instants,
        // so 20:30 +03:00 would also match 17:30Z.
        Assert.Equal(new EpgProgramme(DateTimeOffset.Parse("2026-01-01T20:30:00+03:00"), DateTimeOffset.Parse("2026-01-01T21:30:00+03:00"), "Ana Haber", "Günün haberleri"), programmes[0]);
        // The offset-less start reads as 21:30 UTC, and the missing desc element leaves
        // Description null.
        Assert.Equal(("Spor", null, DateTimeOffset.Parse("2026-01-01T21:30:00Z")), (programmes[1].Title, programmes[1].Description, programmes[1].Start));
    }

    [Fact]
    public async Task A_reply_that_is_not_xmltv_is_refused_and_no_guide_means_no_request()
    {
        var handler = new FakeHandler(_ => FakeHandler.Text("<html><body>hata</body></html>"));
        using var client = new HttpClient(handler);
        var entry = TestData.Entry("/tmp/x.m3u");
        var cache = TestData.NewFolder();

        // An entry with no EpgUrl yields an empty guide without sending any request.
        Assert.Empty((await PlaylistLoader.LoadEpgAsync(client, entry, cache, false)).Programmes);
        Assert.Empty(handler.Requests);
        entry.EpgUrl = "http://epg.example/guide.xml";
        // The HTML reply is refused with InvalidDataException instead of being parsed as a guide.
        await Assert.ThrowsAsync<InvalidDataException>(() => PlaylistLoader.LoadEpgAsync(client, entry, cache, false));
        // A refused reply leaves the cache folder empty.
        Assert.Empty(Directory.GetFiles(cache));
    }

    [Fact]
    public async Task The_receiver_serves_its_form_for_the_token_and_accepts_one_valid_post()
    {
        // Port 0 lets the receiver take a free port, which it reports through Port.
        using var receiver = PlaylistReceiver.Start(0);
        var received = new List<PlaylistEntry>();
        receiver.Received += received.Add;
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{receiver.Port}") };
        Task<HttpResponseMessage> Post(params (string, string)[] form)
            => client.PostAsync($"/?k={receiver.Token}", new FormUrlEncodedContent(form.Select(pair => KeyValuePair.Create(pair.Item1, pair.Item2))));

        // A wrong k value is answered with 403 Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/?k=yanlis")).StatusCode);
        var form = await client.GetStringAsync($"/?k={receiver.Token}");
        // The served form posts back to the same token address.
        Assert.Contains($"action=\"/?k={receiver.Token}\"", form);

        // A javascript: address is refused with an error page, and Received is not raised.
        var invalid = await (await Post(("type", "m3u"), ("url", "javascript:alert(1)"))).Content.ReadAsStringAsync();
        Assert.Contains("class=\"error\"", invalid);
        Assert.Empty(received);

        var accepted = await Post(("type", "xtream"), ("server", "tv.example:8080"), ("user", "ali"), ("pass", "gizli"), ("name", "Ev"));
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        var entry = Assert.Single(received);
        Assert.Equal(("Ev", "http://tv.example:8080", "gizli"), (entry.Name, entry.XtreamServer, entry.XtreamPassword));
        await Post(("type", "m3u"), ("url", "https://lists.example/tv.m3u"));
        // A second valid post after an accepted one raises no further Received event.
        Assert.Single(received);
    }
}
