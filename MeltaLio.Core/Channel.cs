/*
 * Channel models one playlist entry plus its derived display values: catch-up availability,
 * initials, a localized kind badge, parsed series metadata and a 64-bit FNV-1a hash of the URL as
 * its identifier.
 */
namespace MeltaLio.Core;

public readonly record struct XtreamCredentials(string Server, string Username, string Password);

public sealed record Channel(
    string Name,
    string Url,
    string Group,
    string? LogoUrl,
    ContentKind Kind,
    string? TvgId)
{
    public int CatchupDays { get; init; }
    public string? CatchupMode { get; init; }
    public string? CatchupSource { get; init; }
    public string? StreamId { get; init; }
    public int Number { get; init; }
    public bool HasCatchup => CatchupDays > 0 && Kind == ContentKind.Live;
    public DateTimeOffset CatchupStart => DateTimeOffset.Now.AddDays(-CatchupDays);
    /// <summary>
    /// Id and Series are computed once when the record is built, so a `with` expression that
    /// changes Url or Name copies them unchanged.
    /// </summary>
    public string Id { get; } = CreateStableId(Url);

    /// <summary>
    /// Takes the first letter of at most two words, e.g. "news hd extra" gives "NH"; an empty name
    /// gives "".
    /// </summary>
    public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0])).ToUpperInvariant();
    public string Badge => Localization.T(Kind switch { ContentKind.Movie => "FİLM", ContentKind.Series => "DİZİ", _ => "CANLI" });
    public SeriesMetadata Series { get; } = Kind == ContentKind.Series ? SeriesMetadata.Parse(Name) : new SeriesMetadata(Name, null, null);

    private static string CreateStableId(string value)
    {
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;
        var hash = offset;
        foreach (var c in value)
        {
            // XOR before multiply over each UTF-16 char; the result is always 16 uppercase hex
            // digits.
            hash ^= c;
            hash *= prime;
        }
        return hash.ToString("X16");
    }
}
