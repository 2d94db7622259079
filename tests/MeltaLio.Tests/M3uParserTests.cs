/*
 * Checks M3U parsing, content classification and episode-marker reading against small inline lists
 * and temporary files. The first test covers EXTINF attributes, names containing commas, catch-up
 * values, stream ids, EXTGRP groups and bare URLs. Another checks that an EXTGRP group does not
 * outlive its URL and that HLS header tags stop bare-URL entries. The encoding test writes a
 * Windows-1254 file, then a UTF-8 file larger than the parser's sample. The theory rows trace
 * ContentClassifier's order: Xtream path, episode marker, file extension, then group words.
 */
using System.Text;

namespace MeltaLio.Tests;

public class M3uParserTests
{
    [Fact]
    public void Parses_attributes_names_groups_catchup_and_stream_ids()
    {
        // The first entry's name "TRT 1, HD" contains a comma after the attribute list. The last
        // line is a bare URL with no EXTINF, and it still counts as a channel.
        const string playlist = """
            #EXTM3U
            #EXTINF:-1 tvg-id="trt1.tr" tvg-logo="http://logo/trt1.png" group-title="Ulusal, HD" tvg-chno="7" catchup-days="3",TRT 1, HD
            http://host/live/user/pass/1234.ts
            #EXTINF:-1 xui-id="99" catchup-time="172800",Arşiv
            http://host/play?id=5
            #EXTGRP:Belgesel
            #EXTINF:-1,Doğa
            http://host/doga.m3u8
            #EXTINF:-1 group-title="Diziler",Kuruluş S02E05
            http://host/kurulus.mp4
            #EXTINF:-1 group-title="Sinema",Bir Film
            http://host/vod/film.mkv
            http://host/streams/Haber%20Kanal.ts
            """;

        var channels = M3uParser.Parse(new StringReader(playlist));

        Assert.Equal(6, channels.Count);
        var trt = channels[0];
        Assert.Equal(("TRT 1, HD", "Ulusal, HD", "trt1.tr", "http://logo/trt1.png"), (trt.Name, trt.Group, trt.TvgId, trt.LogoUrl));
        // StreamId is the last path segment without its extension ("1234"), and catchup-days 3
        // turns on HasCatchup.
        Assert.Equal((7, 3, "1234", ContentKind.Live, true), (trt.Number, trt.CatchupDays, trt.StreamId, trt.Kind, trt.HasCatchup));
        // xui-id supplies the stream id when the URL has none, and catchup-time 172800 seconds
        // gives 2 days. With no group-title the group is "Diğer".
        Assert.Equal(("99", 2, "Diğer"), (channels[1].StreamId, channels[1].CatchupDays, channels[1].Group));
        // The EXTGRP line gives the group to the next entry, whose EXTINF has no group-title.
        Assert.Equal("Belgesel", channels[2].Group);
        // S02E05 makes it a series, and the title is the text before the marker.
        Assert.Equal((ContentKind.Series, "Kuruluş", 2, 5), (channels[3].Kind, channels[3].Series.Title, channels[3].Series.Season, channels[3].Series.Episode));
        Assert.Equal(ContentKind.Movie, channels[4].Kind);
        // The bare URL is named after its file: %20 is decoded and .ts dropped.
        Assert.Equal(("Haber Kanal", "Diğer", ContentKind.Live), (channels[5].Name, channels[5].Group, channels[5].Kind));
    }

    [Fact]
    public void An_extgrp_does_not_carry_past_a_url_and_hls_headers_stop_bare_urls()
    {
        // a.ts uses the EXTGRP group, but B gets "Diğer". After #EXT-X-VERSION, c.ts is not taken
        // as a channel.
        const string playlist = "#EXTM3U\n#EXTGRP:Spor\nhttp://host/a.ts\n#EXTINF:-1,B\nhttp://host/b.ts\n#EXT-X-VERSION:3\nhttp://host/c.ts\n";

        var channels = M3uParser.Parse(new StringReader(playlist));

        Assert.Equal(["a", "B"], channels.Select(channel => channel.Name));
        Assert.Equal("Diğer", channels[1].Group);
    }

    [Fact]
    public void A_windows_1254_file_is_read_with_turkish_letters()
    {
        var path = Path.Combine(TestData.NewFolder(), "liste.m3u");
        // Code page 1254 is only available on .NET after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.WriteAllBytes(path, Encoding.GetEncoding(1254).GetBytes("#EXTM3U\n#EXTINF:-1 group-title=\"Çocuk\",Şeker Ağacı\nhttp://host/1.ts\n"));

        var channel = Assert.Single(M3uParser.Parse(path));

        Assert.Equal(("Şeker Ağacı", "Çocuk"), (channel.Name, channel.Group));
        Assert.True(M3uParser.IsM3uFile(path));

        // A UTF-8 file over the 1 MiB sample, with a "ş" that cutting the sample's last four bytes would split.
        var head = Encoding.UTF8.GetBytes("#EXTM3U\n#EXTINF:-1,Şeker Ağacı\nhttp://host/1.ts\n#");
        // The head plus the filler is 1048571 bytes, so "ş" fills bytes 1048571–1048572, and the
        // second of those falls inside the last four bytes of the 1 MiB sample.
        File.WriteAllBytes(path, [.. head, .. Enumerable.Repeat((byte)'a', 1024 * 1024 - 5 - head.Length), .. "ş\n#abc\n"u8]);
        // The name still reads correctly, so the file is decoded as UTF-8, not as 1254.
        Assert.Equal("Şeker Ağacı", Assert.Single(M3uParser.Parse(path)).Name);
    }

    /// <summary>
    /// Row 1: /movie/ beats the "Canlı" group. Row 3: /live/ beats both .mp4 and the FİLMLER group.
    /// Row 4: the 1x02 marker decides. Row 5: "YERLİ DİZİLER" folds to "yerli diziler", which
    /// contains "dizi". Rows 6 and 7 fall to the group words.
    /// </summary>
    [Theory]
    [InlineData("http://h/movie/u/p/1.mkv", "Canlı", "Bir şey", ContentKind.Movie)]
    [InlineData("http://h/series/u/p/2.mp4", "", "Ad", ContentKind.Series)]
    [InlineData("http://h/live/u/p/3.mp4", "FİLMLER", "Kanal", ContentKind.Live)]
    [InlineData("http://h/x.ts", "", "Dizi 1x02", ContentKind.Series)]
    [InlineData("http://h/x.ts", "YERLİ DİZİLER", "Bölüm", ContentKind.Series)]
    [InlineData("http://h/x.ts", "Movies", "Ad", ContentKind.Movie)]
    [InlineData("http://h/x.ts", "Haber", "Ad", ContentKind.Live)]
    public void Classifier_puts_xtream_paths_before_names_extensions_and_groups(string url, string group, string name, ContentKind kind)
        => Assert.Equal(kind, ContentClassifier.Classify(url, group, name));

    [Fact]
    public void Series_markers_are_read_in_each_form()
    {
        // A space between the season and episode parts is allowed.
        Assert.Equal(new SeriesMetadata("Dizi", 1, 2), SeriesMetadata.Parse("Dizi S1 E2"));
        // The " - " before the marker is trimmed from the title.
        Assert.Equal(new SeriesMetadata("Dizi", 3, 12), SeriesMetadata.Parse("Dizi - 3x12"));
        // A bare year is not a marker, so the name stays whole with both numbers null.
        Assert.Equal(new SeriesMetadata("Film 2024", null, null), SeriesMetadata.Parse("Film 2024"));
    }
}
