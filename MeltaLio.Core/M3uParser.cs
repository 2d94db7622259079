/*
 * M3uParser turns an M3U playlist into Channel records. It reads line by line and holds the latest
 * #EXTINF and #EXTGRP lines until a URL line arrives, then builds one Channel from them.
 * Attributes come from quoted key="value" pairs, and the display name is the text after the first
 * comma outside quotes. Catch-up days, stream id and channel number are derived from the
 * attributes with fixed fallbacks. For files, the encoding is guessed from the first mebibyte
 * before the reader is opened.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MeltaLio.Core;

public static partial class M3uParser
{
    private const string DefaultGroup = "Diğer";

    /// <summary>
    /// Registers the code-page provider so that DetectEncoding can return code page 1254 on .NET
    /// Core.
    /// </summary>
    static M3uParser() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }

    public static List<Channel> Parse(string path)
    {
        // The detected encoding is only a default; a byte order mark in the file still takes
        // precedence.
        using var reader = new StreamReader(path, DetectEncoding(path), true, 1024 * 1024);
        return Parse(reader);
    }

    public static List<Channel> Parse(TextReader reader)
    {
        var items = new List<Channel>(10000);
        string? pending = null;
        string? pendingGroup = null;
        var headerSeen = false;

        while (reader.ReadLine() is { } line)
        {
            // These tag checks must come before the generic '#' skip below, or those lines would
            // be dropped as comments.
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase)) { pending = line; continue; }
            if (line.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase)) { pendingGroup = line[8..].Trim(); continue; }
            // Once any #EXT-X- tag has been seen, bare URLs without #EXTINF are no longer turned
            // into channels.
            if (line.StartsWith("#EXT-X-", StringComparison.OrdinalIgnoreCase)) { headerSeen = true; continue; }
            if (string.IsNullOrWhiteSpace(line) || line[0] == '#') continue;

            var url = line.Trim();
            if (pending is null)
            {
                if (!headerSeen && url.Contains("://", StringComparison.Ordinal))
                {
                    var name = NameFromUrl(url);
                    items.Add(new Channel(name, url, DefaultGroup, null, ContentClassifier.Classify(url, DefaultGroup, name), null));
                }
                // Clears the #EXTGRP value so it cannot attach to a later entry.
                pendingGroup = null;
                continue;
            }

            var attrs = ReadAttributes(pending);
            var displayName = ReadDisplayName(pending);
            var groupAttribute = attrs.GetValueOrDefault("group-title");
            // Group precedence: non-empty group-title, then #EXTGRP, then the default group.
            var group = groupAttribute is { Length: > 0 } ? groupAttribute
                : pendingGroup is { Length: > 0 } ? pendingGroup
                : DefaultGroup;
            var numberText = attrs.GetValueOrDefault("tvg-chno");
            items.Add(new(
                displayName,
                url,
                group,
                Empty(attrs.GetValueOrDefault("tvg-logo")),
                ContentClassifier.Classify(url, group, displayName),
                Empty(attrs.GetValueOrDefault("tvg-id")))
            {
                CatchupDays = ReadCatchupDays(attrs),
                CatchupMode = attrs.GetValueOrDefault("catchup"),
                CatchupSource = attrs.GetValueOrDefault("catchup-source"),
                StreamId = Empty(attrs.GetValueOrDefault("xui-id")) ?? StreamIdFromUrl(url) ?? Empty(numberText),
                Number = int.TryParse(numberText, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var number) && number > 0 ? number : 0
            });
            // Both are reset after each entry; a second #EXTINF before a URL simply replaces the
            // first.
            pending = null;
            pendingGroup = null;
        }
        return items;
    }

    // Tırnaklı attribute değerlerinin içindeki virgüller isim ayracı sayılmaz;
    // tırnak dışındaki ilk virgülden sonrası kanal adıdır.
    internal static string ReadDisplayName(string line)
    {
        char quote = '\0';
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
                continue;
            }
            // A quote opens only right after '='. For example, `#EXTINF:-1 tvg-name="A, B",News`
            // skips the comma inside the quotes and returns "News".
            if ((c == '"' || c == '\'') && i > 0 && line[i - 1] == '=')
            {
                quote = c;
                continue;
            }
            if (c == ',') return Clean(line[(i + 1)..]);
        }

        // Reached when no comma appears outside quotes, for example with an unclosed quote; then
        // the last comma is used.
        var comma = line.LastIndexOf(',');
        return comma >= 0 && comma < line.Length - 1
            ? Clean(line[(comma + 1)..])
            : Localization.T("İsimsiz kanal");

        static string Clean(string value)
        {
            var trimmed = value.Trim();
            return trimmed.Length > 0 ? trimmed : Localization.T("İsimsiz kanal");
        }
    }

    internal static int ReadCatchupDays(string line) => ReadCatchupDays(ReadAttributes(line));
    /// <summary>
    /// The first listed attribute holding a positive integer wins. For example,
    /// catchup-time="172800" gives 2 days, and 3600 is raised to 1 day.
    /// </summary>
    private static int ReadCatchupDays(Dictionary<string, string> attributes)
    {
        // timeshift/catchup-days/tvg-rec gün cinsindendir. catchup-time ise geleneksel
        // Xtream catchup formatında geri alma saniyesidir; gün için 86400'e bölünür.
        foreach (var name in new[] { "timeshift", "catchup-days", "tvg-rec", "catchup-time" })
            if (attributes.GetValueOrDefault(name) is { Length: > 0 } value
                && int.TryParse(value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var days) && days > 0)
                return name == "catchup-time" ? Math.Max(1, days / 86_400) : days;
        return 0;
    }

    internal static string? ReadAttribute(string line, string name) =>
        ReadAttributes(line).GetValueOrDefault(name);

    // Yalnız tırnaklı anahtar="değer" çiftleri okunur; anahtar satır başında veya
    // boşluktan sonra başlamalıdır. Tırnak dışındaki ilk virgül başlık ayracıdır.
    internal static Dictionary<string, string> ReadAttributes(string line)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var position = 0;
        while (position < line.Length)
        {
            var equal = line.IndexOf('=', position);
            // An '=' at the very end cannot start a quoted value, so parsing stops.
            if (equal < 0 || equal + 1 >= line.Length) break;
            var quote = line[equal + 1];
            if (quote is not ('"' or '\''))
            {
                position = equal + 1;
                continue;
            }

            var keyStart = equal;
            // The key runs back to a whitespace, ',' or ':'; keys stopped by ',' or ':' (as in
            // `#EXTINF:key="v"`) are rejected below.
            while (keyStart > 0 && !char.IsWhiteSpace(line[keyStart - 1])
                && line[keyStart - 1] != ',' && line[keyStart - 1] != ':')
                keyStart--;

            var closing = line.IndexOf(quote, equal + 2);
            if (closing < 0) break;

            var key = line[keyStart..equal];
            if (key.Length > 0 && (keyStart == 0 || char.IsWhiteSpace(line[keyStart - 1])))
                result.TryAdd(key, line[(equal + 2)..closing].Trim());

            position = closing + 1;
            var nextEqual = line.IndexOf('=', position);
            var nextComma = line.IndexOf(',', position);
            // Stops when a comma comes before the next '=', because the title starts there.
            if (nextComma >= 0 && (nextEqual < 0 || nextComma < nextEqual)) break;
        }
        return result;
    }

    private static string? Empty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Matches a trailing all-digit path segment with an optional extension of up to five
    /// characters, e.g. "/live/u/p/12345.ts" gives "12345".
    /// </summary>
    [GeneratedRegex(@"/(?<id>\d+)(?:\.[A-Za-z0-9]{1,5})?$")]
    private static partial Regex StreamIdPattern();

    private static string? StreamIdFromUrl(string url)
    {
        // The query and fragment are cut off first, so "…/77.ts?token=1" still yields "77".
        var stop = url.IndexOfAny(['?', '#']);
        var path = stop >= 0 ? url[..stop] : url;
        var match = StreamIdPattern().Match(path);
        return match.Success ? match.Groups["id"].Value : null;
    }

    private static string NameFromUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(uri.AbsolutePath.TrimEnd('/')));
            if (name.Length > 0)
                return name;
            if (uri.Host.Length > 0) return uri.Host;
        }
        return Localization.T("İsimsiz kanal");
    }

    private static Encoding DetectEncoding(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var buffer = new byte[1024 * 1024];
            var count = stream.ReadAtLeast(buffer, buffer.Length, false);
            var span = buffer.AsSpan(0, count);
            // Son UTF-8 karakteri okuma parçasının sınırında kesilebilir; parça o karakterin ilk
            // baytından (devam baytı olmayan son bayttan) kesilir.
            if (count == buffer.Length) span = span[..span.LastIndexOfAnyExceptInRange((byte)0x80, (byte)0xBF)];
            // The strict decoder throws on invalid UTF-8, which selects code page 1254; any other
            // failure keeps UTF-8.
            new UTF8Encoding(false, true).GetCharCount(span);
            return Encoding.UTF8;
        }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(1254); }
        catch { return Encoding.UTF8; }
    }

    public static bool IsM3uFile(string path)
    {
        // Seven bytes is the length of "#EXTM3U", so shorter files cannot qualify.
        if (!File.Exists(path) || new FileInfo(path).Length < 7) return false;
        try
        {
            using var reader = new StreamReader(path, Encoding.UTF8, true, 4096);
            // Blank lines count toward the five; only the first non-blank line is tested, with a
            // leading BOM character removed.
            for (var i = 0; i < 5; i++)
            {
                var line = reader.ReadLine();
                if (line is null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;
                return line.TrimStart('\uFEFF').StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { }
        return false;
    }
}
