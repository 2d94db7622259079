using System.Text.RegularExpressions;

namespace MeltaLio.Core;

/// <summary>
/// A series episode's title with its season and episode numbers; both are null when the name has
/// no episode marker.
/// </summary>
public sealed partial record SeriesMetadata(string Title, int? Season, int? Episode)
{
    /// <summary>Reads markers such as "S01E02", "S1 E2" and "1x02"; the title is the text before the marker.</summary>
    public static SeriesMetadata Parse(string name)
    {
        var match = EpisodeMarker().Match(name);
        if (!match.Success) return new SeriesMetadata(name, null, null);
        var title = name[..match.Index].Trim(' ', '-', '.', '_', '|', ':');
        return new SeriesMetadata(
            title.Length > 0 ? title : name,
            int.Parse(match.Groups["season"].Value, System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(match.Groups["episode"].Value, System.Globalization.CultureInfo.InvariantCulture));
    }

    [GeneratedRegex(@"\b(?:S(?<season>\d{1,3})\s*E(?<episode>\d{1,4})|(?<season>\d{1,2})x(?<episode>\d{1,4}))\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EpisodeMarker();
}
