using System.Net.Http.Json;

namespace MeltaLio.Core;

/// <summary>
/// Website usage statistics that are sent only when enabled in the preferences.
/// They carry traffic only, never user content.
/// </summary>
public static class UsageStats
{
    private const string Endpoint = "https://stats.tvapp.example/api/send";
    private const string WebsiteId = "YOUR_WEBSITE_ID";

    /// <summary>Sends at most one pageview per UTC day when statistics are enabled.</summary>
    public static async Task SendDailyAsync(HttpClient client, string appVersion, string? variant = null)
    {
        var prefs = Preferences.Current;
        if (!prefs.UsageStatistics || WebsiteId.Length == 0) return;
        // The UTC date in invariant culture gives a stable key to compare with the saved value,
        // whatever the device locale.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var android = OperatingSystem.IsAndroid();
        // Once a ping has succeeded today, no request is made.
        if (prefs.UsageStatisticsLastSent == today) return;
        var payload = new
        {
            type = "event",
            payload = new
            {
                // These host/paths/titles are URLs inside this app, not the real website.
                website = WebsiteId,
                hostname = "app.tvapp.example",
                url = android ? "/android/v" + appVersion + (string.IsNullOrEmpty(variant) ? "" : "/" + variant) : "/v" + appVersion,
                title = android ? "MeltaLio Android " + appVersion : "MeltaLio " + appVersion,
                language = prefs.Language == "en" ? "en-US" : "tr-TR",
                referrer = "",
                credentialless = ""
            }
        };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = JsonContent.Create(payload)
            };
            // The Android TV platform is reported only when variant is "tv".
            var platform = android
                ? (variant == "tv" ? "Linux; Android; TV" : "Linux; Android")
                : OperatingSystem.IsLinux() ? "X11; Linux x86_64" : "Windows NT 10.0; Win64; x64";
            request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (" + platform + ") MeltaLio/" + appVersion);
            using var response = await client.SendAsync(request);
            // The day is not recorded after a failed status, so a later call on the same day tries
            // again.
            if (!response.IsSuccessStatusCode) return;
            // The day is saved only after the server accepts the ping.
            prefs.UsageStatisticsLastSent = today;
            Preferences.Save();
        }
        catch
        {
            // Statistics are optional and must never affect playback.
        }
    }
}
