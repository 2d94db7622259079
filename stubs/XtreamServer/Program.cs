// A stand-in for an IPTV provider's Xtream Codes server, for trying MeltaLio's Xtream, remote M3U
// and remote guide paths on this machine. Every answer is built from catalog.json beside it, and
// only for the account that file names. The stream addresses it lists do not play.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

var catalog = JsonSerializer.Deserialize<Catalog>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

var app = WebApplication.CreateBuilder(args).Build();

bool SignedIn(HttpRequest request)
    => request.Query["username"] == catalog.Account.Username && request.Query["password"] == catalog.Account.Password;

string Server(HttpRequest request) => $"{request.Scheme}://{request.Host}";

app.MapGet("/player_api.php", (HttpRequest request) =>
{
    if (!SignedIn(request)) return Results.Json(new { user_info = new { auth = 0 } });
    string? category = request.Query["category_id"];
    bool InCategory(string id) => string.IsNullOrEmpty(category) || category == id;
    var server = Server(request);
    return (string?)request.Query["action"] switch
    {
        null or "" => Results.Json(new { user_info = new { username = catalog.Account.Username, auth = 1, status = "Active" } }),
        "get_live_categories" => Results.Json(catalog.LiveCategories.Select(c => new { category_id = c.Id, category_name = c.Name, parent_id = 0 })),
        "get_vod_categories" => Results.Json(catalog.MovieCategories.Select(c => new { category_id = c.Id, category_name = c.Name, parent_id = 0 })),
        "get_live_streams" => Results.Json(catalog.Live.Where(s => InCategory(s.Category)).Select(s => new
        {
            num = s.Num, name = s.Name, stream_type = "live", stream_id = s.Id, stream_icon = server + s.Logo,
            epg_channel_id = s.EpgId, category_id = s.Category,
            tv_archive = s.ArchiveDays > 0 ? 1 : 0, tv_archive_duration = s.ArchiveDays.ToString(CultureInfo.InvariantCulture),
        })),
        "get_vod_streams" => Results.Json(catalog.Movies.Where(s => InCategory(s.Category)).Select(s => new
        {
            num = s.Num, name = s.Name, stream_type = "movie", stream_id = s.Id, stream_icon = server + s.Logo,
            category_id = s.Category, container_extension = s.Extension,
        })),
        _ => Results.Json(Array.Empty<object>()),
    };
});

// This stub ignores the type and output query parameters. It always writes extended entries with
// .ts live addresses, whereas an Xtream Codes server shapes the list it returns according to those
// parameters.
app.MapGet("/get.php", (HttpRequest request) =>
{
    if (!SignedIn(request)) return Results.StatusCode(StatusCodes.Status401Unauthorized);
    var server = Server(request);
    var account = $"{Uri.EscapeDataString(catalog.Account.Username)}/{Uri.EscapeDataString(catalog.Account.Password)}";
    var list = new StringBuilder("#EXTM3U\n");
    void Add(string name, string tvgId, string logo, string group, string url)
        => list.Append($"#EXTINF:-1 tvg-id=\"{tvgId}\" tvg-name=\"{name}\" tvg-logo=\"{server + logo}\" group-title=\"{group}\",{name}\n{url}\n");
    foreach (var s in catalog.Live)
        Add(s.Name, s.EpgId, s.Logo, CategoryName(catalog.LiveCategories, s.Category), $"{server}/live/{account}/{s.Id}.ts");
    foreach (var s in catalog.Movies)
        Add(s.Name, "", s.Logo, CategoryName(catalog.MovieCategories, s.Category), $"{server}/movie/{account}/{s.Id}.{s.Extension}");
    foreach (var s in catalog.Series)
        Add(s.Name, "", s.Logo, s.Group, $"{server}/series/{account}/{s.Id}.{s.Extension}");
    return Results.Text(list.ToString(), "audio/x-mpegurl", Encoding.UTF8);
});

app.MapGet("/xmltv.php", (HttpRequest request) =>
{
    if (!SignedIn(request)) return Results.StatusCode(StatusCodes.Status401Unauthorized);
    // The catalog gives times of day; the guide puts them on today's date, in UTC.
    string Time(string clock) => DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + clock.Replace(":", "") + "00 +0000";
    string Xml(string text) => WebUtility.HtmlEncode(text);
    var guide = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<tv>\n");
    foreach (var s in catalog.Live)
        guide.Append($"  <channel id=\"{Xml(s.EpgId)}\"><display-name>{Xml(s.Name)}</display-name></channel>\n");
    foreach (var p in catalog.Programmes)
        guide.Append($"  <programme start=\"{Time(p.Start)}\" stop=\"{Time(p.Stop)}\" channel=\"{Xml(p.Channel)}\">" +
                     $"<title>{Xml(p.Title)}</title><desc>{Xml(p.Description)}</desc></programme>\n");
    guide.Append("</tv>\n");
    return Results.Text(guide.ToString(), "application/xml", Encoding.UTF8);
});

app.Run();

static string CategoryName(IEnumerable<Category> categories, string id) => categories.FirstOrDefault(c => c.Id == id)?.Name ?? "";

record Catalog(Account Account, List<Category> LiveCategories, List<LiveStream> Live, List<Category> MovieCategories,
    List<Movie> Movies, List<Episode> Series, List<Programme> Programmes);
record Account(string Username, string Password);
record Category(string Id, string Name);
record LiveStream(int Id, int Num, string Name, string Category, string EpgId, string Logo, int ArchiveDays);
record Movie(int Id, int Num, string Name, string Category, string Extension, string Logo);
record Episode(int Id, string Name, string Group, string Extension, string Logo);
record Programme(string Channel, string Start, string Stop, string Title, string Description);
