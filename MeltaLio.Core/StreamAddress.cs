/*
 * Validates a typed or pasted stream address and returns a normalised location. Addresses with a
 * scheme must use a listed protocol, UNC paths and file URIs that carry a host are refused, and
 * only fully qualified local paths are accepted without a scheme.
 */
using System.Text.RegularExpressions;

namespace MeltaLio.Core;

/// <summary>Metin kutusuna yazılan veya yapıştırılan akış adresini (HTTP/HTTPS, RTMP, RTSP, RTP, MMS, UDP, SRT
/// ağ protokolleri ve yerel dosyalar) doğrulayan ve normalleştiren tek sınır denetimi.</summary>
public static partial class StreamAddress
{
    private static readonly HashSet<string> AllowedSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "http", "https",
        "rtmp", "rtmps", "rtmpt", "rtmpe", "rtmpte",
        "rtsp", "rtsps", "rtp", "udp", "mms", "mmsh", "mmst", "mmsu",
        "srt",
        "file",
    };

    public static bool TryNormalize(string? address, out string location, out bool isLocalPath)
    {
        location = "";
        isLocalPath = false;
        if (string.IsNullOrWhiteSpace(address)) return false;

        var trimmed = address.Trim();
        // Network shares, including //host forms, are rejected before any scheme check.
        if (PlaylistStore.IsNetworkPath(trimmed)) return false;

        if (SchemePattern().Match(trimmed) is { Success: true } schemeMatch)
        {
            if (!AllowedSchemes.Contains(schemeMatch.Groups["scheme"].Value)) return false;
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                if (uri.IsUnc || uri.IsFile && uri.Host.Length > 0) return false;
                location = uri.AbsoluteUri;
            }
            else
            {
                // A listed scheme that Uri cannot parse is still accepted and kept as the trimmed
                // text.
                location = trimmed;
            }
            return true;
        }

        try
        {
            // Relative paths such as music\a.mp3 fall through to false.
            if (Path.IsPathFullyQualified(trimmed))
            {
                location = trimmed;
                isLocalPath = true;
                return true;
            }
        }
        catch (ArgumentException)
        {
            return false;
        }

        return false;
    }

    [GeneratedRegex(@"^(?<scheme>[A-Za-z][A-Za-z0-9+.-]*)://")]
    private static partial Regex SchemePattern();
}
