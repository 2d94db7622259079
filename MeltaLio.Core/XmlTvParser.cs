using System.Globalization;
using System.Xml;

namespace MeltaLio.Core;

/// <summary>One guide entry.</summary>
public sealed record EpgProgramme(DateTimeOffset Start, DateTimeOffset Stop, string Title, string? Description);

/// <summary>The parsed guide: programmes by XMLTV channel id (a channel's TvgId).</summary>
public sealed class EpgSnapshot
{
    public Dictionary<string, List<EpgProgramme>> Programmes { get; } = new(StringComparer.Ordinal);
}

/// <summary>Reads an XMLTV guide file, which may be very large, as a stream.</summary>
public static class XmlTvParser
{
    public static XmlReader OpenReader(string path)
        => XmlReader.Create(path, new XmlReaderSettings
        {
            // Guides come from outside: a DTD is ignored and nothing external is resolved.
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreWhitespace = true,
        });

    public static EpgSnapshot Parse(string path)
    {
        var snapshot = new EpgSnapshot();
        using var reader = OpenReader(path);
        while (reader.ReadToFollowing("programme"))
        {
            var channel = reader.GetAttribute("channel");
            var start = ParseTime(reader.GetAttribute("start"));
            var stop = ParseTime(reader.GetAttribute("stop"));
            string? title = null, description = null;
            using (var programme = reader.ReadSubtree())
            {
                while (!programme.EOF)
                {
                    // Reading an element's content already moves past it, so Read only otherwise.
                    if (programme.NodeType != XmlNodeType.Element || programme.Name is not ("title" or "desc"))
                    {
                        programme.Read();
                        continue;
                    }
                    var isTitle = programme.Name == "title";
                    var text = programme.ReadElementContentAsString();
                    // The first title and description win; later ones are usually translations.
                    if (isTitle) title ??= text;
                    else description ??= text;
                }
            }
            if (string.IsNullOrEmpty(channel) || start is null || stop is null) continue;
            if (!snapshot.Programmes.TryGetValue(channel, out var list))
                snapshot.Programmes[channel] = list = [];
            list.Add(new EpgProgramme(start.Value, stop.Value, title ?? "", description));
        }
        return snapshot;
    }

    /// <summary>XMLTV times look like "20260101203000 +0300"; without an offset the time is UTC.</summary>
    private static DateTimeOffset? ParseTime(string? value)
    {
        if (value is null || value.Length < 14) return null;
        if (!DateTime.TryParseExact(value[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            return null;
        var zone = value[14..].Trim();
        var offset = TimeSpan.Zero;
        if (zone.Length == 5 && zone[0] is '+' or '-'
            && int.TryParse(zone.AsSpan(1, 2), CultureInfo.InvariantCulture, out var hours)
            && int.TryParse(zone.AsSpan(3, 2), CultureInfo.InvariantCulture, out var minutes))
            offset = (zone[0] == '-' ? -1 : 1) * new TimeSpan(hours, minutes, 0);
        return new DateTimeOffset(time, offset);
    }
}
