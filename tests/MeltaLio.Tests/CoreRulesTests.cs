/*
 * Checks core rules that need no shared data: release notes loaded from shipped files and parsed
 * from Markdown, masking of secrets in logged text and URLs, and normalization of stream
 * addresses. PreferenceTests belongs to the AppData collection. It changes the shared
 * Preferences.Current and resets it in finally blocks, leaving Turkish selected and statistics off
 * for later tests.
 */
using System.Net;

namespace MeltaLio.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Shipped_release_notes_load_in_each_language()
    {
        var english = ReleaseNotes.Load("1.0.0", "en")!;
        // As the summary assertion shows, asking for "de" gives the Turkish notes.
        var turkish = ReleaseNotes.Load("1.0.0", "de")!;

        Assert.Equal(("https://media-app.example/en/changelog#v1.0.0", "Lists"), (english.PageUrl, english.Sections[0].Lead));
        Assert.Single(english.Sections);
        Assert.StartsWith("MeltaLio'nun ilk sürümü", turkish.Summary);
        // A version with no shipped notes gives null.
        Assert.Null(ReleaseNotes.Load("0.0.1", "tr"));
    }

    [Fact]
    public void Markdown_notes_drop_front_matter_installation_and_early_bullets()
    {
        var notes = ReleaseNotes.Parse("2.0.0", "---\nbaşlık: x\n---\n- erken\nÖzet\nsatırı\r\n\n## Yeni\nMetin.\n* **Hız:** daha hızlı\n## Kurulum\n- çalıştır\n### Boş\n");

        // Per these assertions, the front matter and the bullet before the summary are dropped,
        // and the two summary lines are joined with a space. The Kurulum section and the empty ###
        // heading are left out. The section's lead is the bold label without its colon.
        Assert.Equal("Özet satırı", notes.Summary);
        var section = Assert.Single(notes.Sections);
        Assert.Equal(("Yeni", "Hız"), (section.Title, section.Lead));
        Assert.Equal([new ReleaseNoteBlock(ReleaseNoteBlockKind.Paragraph, "Metin."), new ReleaseNoteBlock(ReleaseNoteBlockKind.Bullet, "**Hız:** daha hızlı")], section.Blocks);
    }

    [Fact]
    public void Secrets_are_masked_in_log_text_and_urls()
    {
        // The user info, the two path segments after live, and each query value are replaced with
        // ***, while the host and file name stay.
        Assert.Equal("http://***@h/live/***/***/1.ts?token=***", SecretMask.Text("http://a:b@h/live/ali/gizli/1.ts?token=xyz"));
        Assert.Equal("get.php?username=***&password=***&type=m3u", SecretMask.Text("get.php?username=ali&password=gizli&type=m3u"));
        // Url replaces the whole query when it holds account data, and leaves a plain file path
        // unchanged.
        Assert.Equal("http://h/xmltv.php?***", SecretMask.Url("http://h/xmltv.php?username=ali&x=1"));
        Assert.Equal("/home/ali/liste.m3u", SecretMask.Url("/home/ali/liste.m3u"));
    }

    /// <summary>
    /// In these rows, surrounding spaces are trimmed and an absolute file path counts as local.
    /// Script, gopher, protocol-relative and bare relative addresses are rejected with an empty
    /// result.
    /// </summary>
    [Theory]
    [InlineData(" rtmp://h/app ", true, "rtmp://h/app", false)]
    [InlineData("/home/ali/film.mkv", true, "/home/ali/film.mkv", true)]
    [InlineData("javascript:alert(1)", false, "", false)]
    [InlineData("gopher://h/x", false, "", false)]
    [InlineData("//server/share/x.ts", false, "", false)]
    [InlineData("film.mkv", false, "", false)]
    public void Stream_addresses_are_checked_and_normalised(string address, bool valid, string location, bool local)
    {
        Assert.Equal(valid, StreamAddress.TryNormalize(address, out var normalized, out var isLocal));
        Assert.Equal((location, local), (normalized, isLocal));
    }
}

[Collection("AppData")]
public class PreferenceTests
{
    [Fact]
    public void T_maps_known_texts_to_english_and_leaves_unknown_ones()
    {
        try
        {
            Preferences.Current.Language = "en";
            // English input passes through unchanged, and a text unknown to the dictionary returns
            // itself.
            Assert.Equal(("Unnamed channel", "Unnamed channel", "?"), (Localization.T("İsimsiz kanal"), Localization.T("Unnamed channel"), Localization.T("?")));
            Preferences.Current.Language = "tr";
            Assert.Equal("İsimsiz kanal", Localization.T("İsimsiz kanal"));
        }
        finally
        {
            Preferences.Current.Language = "tr";
        }
    }

    [Fact]
    public async Task The_statistics_ping_goes_once_a_day_only_when_enabled()
    {
        var status = HttpStatusCode.InternalServerError;
        // The handler reads the captured status variable at each request, so changing the variable
        // changes the answers that follow.
        var handler = new FakeHandler(_ => new HttpResponseMessage(status));
        using var client = new HttpClient(handler);
        var preferences = Preferences.Current;
        try
        {
            preferences.UsageStatistics = false;
            await UsageStats.SendDailyAsync(client, "1.0.0");
            Assert.Empty(handler.Requests);

            preferences.UsageStatistics = true;
            preferences.UsageStatisticsLastSent = null;
            await UsageStats.SendDailyAsync(client, "1.0.0");
            // A failed ping (500) records no sent date, so the next call tries again.
            Assert.Null(preferences.UsageStatisticsLastSent);

            status = HttpStatusCode.OK;
            await UsageStats.SendDailyAsync(client, "1.0.0");
            await UsageStats.SendDailyAsync(client, "1.0.0");
            // Only the first of the two OK calls sends a ping, so there are two requests in total:
            // the failed one and one success. The recorded date is today's UTC date.
            Assert.Equal(2, handler.Requests.Count);
            Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), preferences.UsageStatisticsLastSent);
        }
        finally
        {
            preferences.UsageStatistics = false;
            preferences.UsageStatisticsLastSent = null;
        }
    }
}
