/*
 * Drives the real MainWindow on Avalonia's headless platform to check four things: the active
 * saved playlist fills the channel list, window texts follow the language preference, the pointer
 * hides after resting, and a list posted to the window's receiver becomes the new active playlist.
 * Every test starts from OpenWindow, which saves a two-channel M3U as the only active playlist in
 * a fresh data directory before the window is built. Until polls, because channel loading finishes
 * after the window is shown. xUnit runs classes in the same named collection one at a time, so
 * these tests never overlap with others in the AppData collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using MeltaLio.Native;

[assembly: AvaloniaTestApplication(typeof(MeltaLio.Tests.DesktopTests))]

namespace MeltaLio.Tests;

[Collection("AppData")]
public class DesktopTests
{
    /// <summary>
    /// The assembly's AvaloniaTestApplication attribute points at this class, so the headless test
    /// runner builds the app through this method, rendering with Skia instead of headless drawing.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    [AvaloniaFact]
    public async Task The_window_lists_the_active_playlist_with_the_theme_resources()
    {
        var window = OpenWindow();

        // Two is the channel count of the list that OpenWindow writes.
        await Until(() => Channels(window).ItemCount == 2);
        var resources = (ResourceDictionary)Application.Current!.Resources;
        // The key count pins the theme's resource dictionary, so adding or removing a theme
        // resource means changing this number.
        Assert.Equal(32, resources.Keys.Count);
        Assert.All(resources.Keys, key => Assert.NotNull(resources[key]));
        // "Test" is the name TestData.Entry gives the saved playlist, and 2 is its channel count.
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "Test · 2 kanal");
        window.Close();
    }

    [AvaloniaFact]
    public void The_window_texts_follow_the_language_preference()
    {
        try
        {
            // The language is set before OpenWindow, so the window is built with English texts.
            Preferences.Current.Language = "en";
            var window = OpenWindow();
            // The window holds exactly one Button in its logical tree; this test and the receiver
            // test both rely on that.
            var send = window.GetLogicalDescendants().OfType<Button>().Single();
            Assert.Equal("Send a list from your phone", send.Content);
            // A Turkish tooltip is set by hand, so the next Apply must translate tooltips as well
            // as button content.
            ToolTip.SetTip(send, "Telefondan liste gönder");
            LocalizationUi.Apply(window);
            Assert.Equal("Send a list from your phone", ToolTip.GetTip(send));

            // A second Apply after a language change translates the source texts again.
            Preferences.Current.Language = "tr";
            LocalizationUi.Apply(window);
            // Both texts come back in Turkish, so Apply works from the source texts it kept and
            // not from the English it last wrote.
            Assert.Equal(("Telefondan liste gönder", "Telefondan liste gönder"), (send.Content, ToolTip.GetTip(send)));
            window.Close();
        }
        finally
        {
            // Preferences.Current is shared with every other test, so Turkish is restored even
            // when an assertion fails.
            Preferences.Current.Language = "tr";
        }
    }

    [AvaloniaFact]
    public async Task The_pointer_hides_after_resting_over_the_window_and_returns_on_the_next_move()
    {
        var window = OpenWindow();
        // The move starts the resting period, so the pointer must still be visible right after it.
        window.MouseMove(new Point(100, 100));
        Assert.False(CursorVisibility.IsHidden);

        // Until gives up after about 10 seconds, so the rest delay before hiding has to be shorter
        // than that.
        await Until(() => CursorVisibility.IsHidden);
        window.MouseMove(new Point(120, 100));
        Assert.False(CursorVisibility.IsHidden);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_list_posted_to_the_receiver_becomes_the_active_saved_playlist()
    {
        var window = OpenWindow();
        await Until(() => Channels(window).ItemCount == 2);
        window.GetLogicalDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var address = new Uri(window.GetLogicalDescendants().OfType<TextBlock>().Single(text => text.Text?.StartsWith("http://") == true).Text!);

        // The posted URL points at this local listener, so the app downloads the new list from it.
        using var lists = new HttpListener();
        var port = FreePort();
        lists.Prefixes.Add($"http://127.0.0.1:{port}/");
        lists.Start();
        // The background task answers a single request with a one-channel M3U body.
        _ = Task.Run(async () =>
        {
            var context = await lists.GetContextAsync();
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("#EXTM3U\n#EXTINF:-1,Yeni Kanal\nhttp://host/9.ts\n"));
            context.Response.Close();
        });
        using var phone = new HttpClient();
        // The post goes to the port and query of the shown address; the query carries whatever the
        // receiver needs to accept the form.
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["type"] = "m3u", ["url"] = $"http://127.0.0.1:{port}/yeni.m3u", ["name"] = "Yeni" });
        (await phone.PostAsync($"http://127.0.0.1:{address.Port}/{address.Query}", form)).EnsureSuccessStatusCode();

        // One channel means the posted list replaced the original two-channel list in the window.
        await Until(() => Channels(window).ItemCount == 1);
        Assert.Equal("Yeni Kanal", Assert.IsType<Channel>(Channels(window).Items[0]).Name);
        var saved = PlaylistStore.Load();
        // The earlier playlist stays saved but inactive, and the posted one is saved after it as
        // the active entry.
        Assert.Equal([("Test", false), ("Yeni", true)], saved.Select(entry => (entry.Name, entry.IsActive)));
        window.Close();
    }

    private static MainWindow OpenWindow()
    {
        var data = TestData.NewDataDirectory();
        var list = Path.Combine(data, "liste.m3u");
        File.WriteAllText(list, "#EXTM3U\n#EXTINF:-1,Kanal 1\nhttp://host/1.ts\n#EXTINF:-1,Kanal 2\nhttp://host/2.ts\n");
        var entry = TestData.Entry(list);
        entry.IsActive = true;
        // The playlist is saved before the window is constructed, so the window reads it at start.
        PlaylistStore.Save([entry]);
        var window = new MainWindow();
        window.Show();
        return window;
    }

    private static ListBox Channels(Window window) => window.GetLogicalDescendants().OfType<ListBox>().Single();

    private static async Task Until(Func<bool> done)
    {
        // At most 400 waits of 25 ms, about 10 seconds; the check after the loop turns a timeout
        // into a test failure.
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    private static int FreePort()
    {
        // Port 0 makes the system pick a free loopback port; the probe is stopped at once so
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
