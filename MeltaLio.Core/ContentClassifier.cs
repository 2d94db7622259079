using System.Text.RegularExpressions;

namespace MeltaLio.Core;

/// <summary>
/// The integer values are stored in saved catalogs (PlaylistLoader), so new kinds go at the end.
/// </summary>
public enum ContentKind
{
    Live,
    Movie,
    Series,
}

/// <summary>Bir listedeki girdinin canlı yayın, film ya da dizi bölümü olduğuna karar verir.</summary>
public static partial class ContentClassifier
{
    private static readonly string[] MovieExtensions =
        [".mp4", ".mkv", ".avi", ".mov", ".m4v", ".wmv", ".webm", ".flv", ".mpg", ".mpeg"];
    private static readonly string[] SeriesWords = ["dizi", "series", "sezon", "season"];
    private static readonly string[] MovieWords = ["film", "movie", "sinema", "cinema", "vod"];

    public static ContentKind Classify(string url, string group, string name)
    {
        // The Xtream path segment is the provider's own statement of the kind, so it wins.
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
        if (XtreamPath().Match(path) is { Success: true } match)
            return match.Groups["kind"].Value.ToLowerInvariant() switch
            {
                "movie" => ContentKind.Movie,
                "series" => ContentKind.Series,
                _ => ContentKind.Live,
            };

        if (SeriesMetadata.Parse(name).Episode is not null) return ContentKind.Series;
        if (MovieExtensions.Any(extension => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
            return ContentKind.Movie;

        // Turkish capitals (İ, I) fold to the plain i that the word lists use.
        var words = group.Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i').ToLowerInvariant();
        if (SeriesWords.Any(words.Contains)) return ContentKind.Series;
        if (MovieWords.Any(words.Contains)) return ContentKind.Movie;
        return ContentKind.Live;
    }

    [GeneratedRegex(@"/(?<kind>live|movie|series|timeshift)/", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex XtreamPath();
}
