/*
 * Builds the whole HTML for the phone-side pages as strings, with no template files. Form and
 * Message each produce only their page-specific body and hand it to Page, which wraps it in the
 * shared doctype, head, inline stylesheet and brand header. Text from users or from the
 * localization table is passed through WebUtility.HtmlEncode before it goes into markup. The
 * M3U/Xtream switch in Form is done entirely in CSS, so the form still works on a browser without
 * JavaScript.
 */
using System.Collections.Generic;
using System.Net;

namespace MeltaLio.Core;

/// <summary>
/// The phone-side page served by <see cref="PlaylistReceiver"/>: a small form and a confirmation.
/// Self-contained on purpose - no assets, no scripts, nothing fetched - so it works unchanged under
/// whatever CSP the desktop window attaches and needs no connection to the public internet.
/// </summary>
internal static class ReceiverPage
{
    // One neutral dark-cinema surface that holds up on very old browsers; no CSS features newer
    // than flexible boxes, and no rule that depends on JavaScript (a TV may have none at all).
    private const string Style =
        ":root{--ink:#0f1114;--panel:#14171b;--rise:#1c2026;--hair:#262b33;--paper:#f2f4f7;--dim:#8b93a1;--signal:#23d1ae}\r\n" +
        "*{box-sizing:border-box}\r\ninput,button{font:inherit}\r\n" +
        "body{margin:0;background:var(--ink);color:var(--paper);font:16px/1.45 system-ui,-apple-system,\"Segoe UI\",Roboto,sans-serif}\r\n" +
        "main{max-width:440px;margin:0 auto;padding:28px 18px 40px}\r\n" +
        ".brand{display:flex;align-items:center;gap:10px;margin-bottom:22px}\r\n" +
        ".logo{width:34px;height:34px;border-radius:9px;background:linear-gradient(135deg,#7cf55a,#23d1ae);display:grid;place-items:center;color:#0a0a0a;font-weight:800}\r\n" +
        ".brand b{font-size:19px;letter-spacing:.5px}\r\nh1{font-size:24px;margin:0 0 6px}\r\np{color:var(--dim);margin:0 0 18px}\r\n" +
        ".tabs{display:flex;gap:8px;margin:0 0 16px}\r\n" +
        ".tabs label{flex:1;text-align:center;padding:10px;border-radius:999px;background:var(--rise);cursor:pointer;font-weight:600}\r\n" +
        "input[type=radio]{display:none}\r\n" +
        "#m3u:checked~.tabs label[for=m3u],#xtream:checked~.tabs label[for=xtream]{background:var(--signal);color:#0a0a0a}\r\n" +
        ".xt{display:none}\r\n#xtream:checked~.xt{display:block}#xtream:checked~.m3u{display:none}\r\n" +
        ".field{margin:0 0 12px}\r\n" +
        ".field span{display:block;font-size:13px;color:var(--dim);margin:0 0 5px}\r\n" +
        ".field input{width:100%;padding:13px 14px;border-radius:12px;border:1px solid var(--hair);background:var(--panel);color:var(--paper);font-size:16px}\r\n" +
        ".field input:focus{outline:none;border-color:var(--signal)}\r\n" +
        "button{width:100%;margin-top:6px;padding:14px;border:0;border-radius:14px;background:var(--signal);color:#0a0a0a;font-size:17px;font-weight:700}\r\n" +
        ".error{background:#2a1416;color:#ff8f8f;border-radius:12px;padding:10px 12px;margin:0 0 14px}\r\n" +
        ".note{font-size:13px;margin-top:18px}";

    /// <summary>
    /// Translates first and encodes second, so a translation containing characters such as &lt; or
    /// &amp; is shown as text instead of being read as markup.
    /// </summary>
    private static string T(string text) => WebUtility.HtmlEncode(Localization.T(text));

    /// <summary>
    /// Callers pass an already-encoded body; Page adds only the fixed shell, the current language
    /// as the lang attribute and the Style constant inlined in a style element, so the page needs
    /// no further request.
    /// </summary>
    private static string Page(string body)
    {
        return
            $"<!doctype html>\r\n<html lang=\"{Localization.Language}\">\r\n<head>\r\n" +
            "<meta charset=\"utf-8\">\r\n" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\r\n" +
            "<meta name=\"robots\" content=\"noindex\">\r\n" +
            "<title>MeltaLio</title>\r\n" +
            $"<style>{Style}</style>\r\n</head>\r\n<body><main>\r\n" +
            "<div class=\"brand\"><div class=\"logo\">b</div><b>MELTALIO</b></div>\r\n" +
            $"{body}\r\n</main></body>\r\n</html>";
    }

    public static string Form(string token, IReadOnlyDictionary<string, string>? values = null, string? error = null)
    {
        // A null dictionary or a missing key gives an empty string. The encoded result goes inside
        // double-quoted value attributes, and HtmlEncode also escapes the quote character.
        string Value(string key) => WebUtility.HtmlEncode(values?.GetValueOrDefault(key) ?? "");
        // Only the exact, case-sensitive value "xtream" selects the Xtream tab; "Xtream", any
        // other value, a missing key or no values at all leaves the M3U radio checked.
        var isXtream = values?.GetValueOrDefault("type") == "xtream";
        // With no error the banner is an empty string, so only a blank line is left where it would
        // go.
        var banner = error is null ? "" : "<div class=\"error\">" + WebUtility.HtmlEncode(error) + "</div>";

        // The two radio inputs must stay direct siblings placed before .tabs, .m3u and .xt,
        // because the stylesheet uses :checked~ selectors to highlight the tab and show the
        // matching field group. The password input has no value attribute, so a re-rendered form
        // after an error never sends the password back and the user has to type it again.
        return Page(
            $"<h1>{T("Listeyi cihaza gönder")}</h1>\r\n" +
            $"<p>{T("Bilgileri buraya yaz; liste doğrudan cihazına eklenir. Hiçbir yerde saklanmaz.")}</p>\r\n" +
            $"{banner}\r\n" +
            $"<form method=\"post\" action=\"/?k={token}\" autocomplete=\"off\">\r\n" +
            $"  <input type=\"radio\" name=\"type\" value=\"m3u\" id=\"m3u\" {(isXtream ? "" : "checked")}>\r\n" +
            $"  <input type=\"radio\" name=\"type\" value=\"xtream\" id=\"xtream\" {(isXtream ? "checked" : "")}>\r\n" +
            $"  <div class=\"tabs\"><label for=\"m3u\">{T("M3U bağlantısı")}</label><label for=\"xtream\">Xtream Codes</label></div>\r\n" +
            $"  <label class=\"field\"><span>{T("Ad (isteğe bağlı)")}</span><input name=\"name\" value=\"{Value("name")}\"></label>\r\n" +
            "  <div class=\"m3u\">\r\n" +
            $"    <label class=\"field\"><span>{T("Liste adresi")}</span><input name=\"url\" type=\"url\" inputmode=\"url\" autocapitalize=\"off\" " +
            $"spellcheck=\"false\" placeholder=\"https://…/liste.m3u\" value=\"{Value("url")}\"></label>\r\n" +
            "  </div>\r\n" +
            "  <div class=\"xt\">\r\n" +
            $"    <label class=\"field\"><span>{T("Sunucu (http://sunucu:port)")}</span>" +
            $"<input name=\"server\" inputmode=\"url\" autocapitalize=\"off\" spellcheck=\"false\" value=\"{Value("server")}\"></label>\r\n" +
            $"    <label class=\"field\"><span>{T("Kullanıcı adı")}</span><input name=\"user\" autocapitalize=\"off\" spellcheck=\"false\" value=\"{Value("user")}\"></label>\r\n" +
            $"    <label class=\"field\"><span>{T("Şifre")}</span><input name=\"pass\" type=\"password\" autocapitalize=\"off\" spellcheck=\"false\"></label>\r\n" +
            "  </div>\r\n" +
            $"  <button type=\"submit\">{T("Cihaza gönder")}</button>\r\n</form>\r\n" +
            $"<p class=\"note\">{T("MeltaLio bir oynatıcıdır; kanal ya da içerik sağlamaz. İzleme hakkına sahip olduğun listeyi kendin eklersin.")}</p>");
    }

    /// <summary>
    /// Builds a result page with a heading and one paragraph, for example the confirmation after a
    /// submission.
    /// </summary>
    public static string Message(string title, string text)
    {
        // Both title and text are encoded here, so callers pass plain strings rather than markup.
        return Page($"<h1>{WebUtility.HtmlEncode(title)}</h1>\r\n<p>{WebUtility.HtmlEncode(text)}</p>");
    }
}
