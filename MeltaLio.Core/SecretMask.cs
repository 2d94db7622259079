using System.Text.RegularExpressions;

namespace MeltaLio.Core;

/// <summary>Günlük dosyasına yazılan dizgelerden oynatma listesi ve XMLTV parolalarını ayıklar.</summary>
public static partial class SecretMask
{
    private const string Hidden = "***";

    /// <summary>Günlük dosyasına yazmadan önce bilinen parola alanlarını gizler.</summary>
    public static string Text(string? text)
    {
        // A null input becomes "", so callers always get a string.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        text = UserInfoPattern().Replace(text, "${scheme}" + Hidden + "@");
        text = XtreamPathPattern().Replace(text, "${prefix}" + Hidden + "/" + Hidden + "/");
        return QueryValuePattern().Replace(text, "${key}" + Hidden);
    }

    /// <summary>Yerel dosyalar dışındaki adreslerde, kullanıcı adı ve parolayla gelebilen sorgu kısmını gizler.</summary>
    public static string Url(string? url)
    {
        if (string.IsNullOrEmpty(url)) return url ?? "";
        // Unparsable, file and UNC values are returned as given, without passing through Text.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile || uri.IsUnc)
            return url;
        // The whole query becomes "***". Text still masks user info and Xtream path segments
        // before the '?'.
        return Text(uri.Query.Length > 1 ? url[..url.IndexOf('?')] + "?" + Hidden : url);
    }

    /// <summary>Xtream Codes oynatma adresinin kullanıcı adı/parola yolunu gizler.</summary>
    [GeneratedRegex(@"(?<prefix>/(?:live|movie|series|timeshift)/)[^/\s?#]+/[^/\s?#]+/", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex XtreamPathPattern();

    /// <summary>Adres sorgusundaki kullanıcı, parola, token, anahtar ve benzeri değer alanlarını gizler.</summary>
    [GeneratedRegex(
        @"(?<key>\b(?:username|user|password|pass|pwd|token|auth|key|apikey|api_key)=)[^&\s""'<>]+",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex QueryValuePattern();

    /// <summary>Servis adresinin URL içinde kullanıcı adı/parola biçiminde gönderilen hesap bilgisini gizler.</summary>
    [GeneratedRegex(@"(?<scheme>[a-z][a-z0-9+.-]*://)[^/\s@]+@", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UserInfoPattern();
}
