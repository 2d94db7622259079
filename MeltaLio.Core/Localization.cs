/*
 * Translates interface texts to English on request. Code passes its Turkish text to T, which looks
 * it up in a fixed ordinal dictionary only when the saved language preference is "en". Otherwise,
 * or when no entry exists, T returns the text unchanged.
 */
namespace MeltaLio.Core;

/// <summary>
/// Arayüz metinlerinin dili. Koddaki metinler Türkçedir; dil "en" iken T İngilizcesini verir.
/// Bilinmeyen metin olduğu gibi döner.
/// </summary>
public static class Localization
{
    /// <summary>Every text the project passes to T, Turkish to English.</summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["Ad (isteğe bağlı)"] = "Name (optional)",
        ["Bilgileri buraya yaz; liste doğrudan cihazına eklenir. Hiçbir yerde saklanmaz."] = "Enter the details here; the list is added straight to your device. It is not stored anywhere.",
        ["Bu bağlantının süresi dolmuş"] = "This link has expired",
        ["Bu bilgisayarda ev ağı adresi bulunamadı; form yalnız bu bilgisayarda açılır."] = "No home network address was found on this computer; the form opens only on this computer.",
        ["Bu dosya bir MeltaLio yedeği değil."] = "This file is not a MeltaLio backup.",
        ["Bu yedek parolayla korunuyor."] = "This backup is protected by a password.",
        ["Bu yedek uygulamanın daha yeni bir sürümüyle alınmış."] = "This backup was made with a newer version of the app.",
        ["CANLI"] = "LIVE",
        ["Canlı kanallar yükleniyor..."] = "Loading live channels...",
        ["Cihaza gönder"] = "Send to device",
        ["Cihazdaki QR kodu yeniden okut."] = "Scan the QR code on the device again.",
        ["DİZİ"] = "SERIES",
        ["Filmler yükleniyor..."] = "Loading movies...",
        ["FİLM"] = "MOVIE",
        ["Geçerli bir http veya https adresi girin"] = "Enter a valid http or https address",
        ["Henüz liste yok. Telefondan bir liste gönder."] = "No list yet. Send one from your phone.",
        ["indiriliyor..."] = "downloading...",
        ["İndiriliyor"] = "Downloading",
        ["İsimsiz kanal"] = "Unnamed channel",
        ["kanal"] = "channels",
        ["Kullanıcı adı"] = "Username",
        ["Liste adresi"] = "List address",
        ["Liste cihazında açılıyor. Bu sayfayı kapatabilirsin."] = "The list is opening on your device. You can close this page.",
        ["Liste gönderildi"] = "List sent",
        ["Liste yüklenemedi:"] = "The list could not be loaded:",
        ["Liste yükleniyor..."] = "Loading the list...",
        ["Liste zaten gönderildi"] = "The list has already been sent",
        ["Listeyi cihaza gönder"] = "Send the list to the device",
        ["M3U bağlantısı"] = "M3U link",
        ["MeltaLio bir oynatıcıdır; kanal ya da içerik sağlamaz. İzleme hakkına sahip olduğun listeyi kendin eklersin."] = "MeltaLio is a player; it provides no channels or content. You add a list that you have the right to watch.",
        ["Oynatma listesi dosyası bulunamadı."] = "The playlist file was not found.",
        ["Oynatma listesi kaydı bozuk."] = "The playlist record is damaged.",
        ["Parola yanlış ya da yedek dosyası bozuk."] = "The password is wrong or the backup file is damaged.",
        ["Sunucu (http://sunucu:port)"] = "Server (http://server:port)",
        ["Sunucu geçerli bir M3U listesi döndürmedi."] = "The server did not return a valid M3U list.",
        ["Sunucu geçerli XMLTV verisi döndürmedi."] = "The server did not return valid XMLTV data.",
        ["Sunucu, kullanıcı adı ve şifreyi kontrol edin"] = "Check the server, username and password",
        ["Sunucunun gönderdiği dosya çok büyük."] = "The file sent by the server is too large.",
        ["Telefondan liste gönder"] = "Send a list from your phone",
        ["Telefonunla QR kodu okut ya da adresi aç."] = "Scan the QR code with your phone or open the address.",
        ["Xtream API yanıt vermedi · M3U deneniyor..."] = "The Xtream API did not answer · trying M3U...",
        ["Xtream hesabı reddedildi."] = "The Xtream account was refused.",
        ["Xtream sunucusu beklenmeyen bir yanıt verdi."] = "The Xtream server gave an unexpected answer.",
        ["Yedek bilgisi okunamadı."] = "The backup information could not be read.",
        ["Yedek dosyası beklenenden büyük."] = "The backup file is larger than expected.",
        ["Yedek dosyası bozuk."] = "The backup file is damaged.",
        ["Şifre"] = "Password",
    };

    /// <summary>The language preference: "en", else "tr".</summary>
    public static string Language => Preferences.Current.Language == "en" ? "en" : "tr";

    /// <summary>
    /// Language is read from Preferences.Current on every call, so a changed preference applies to
    /// the next T call; any value other than "en", including null or "de", counts as Turkish. The
    /// dictionary is ordinal, so a key must match the Turkish text character for character. Under
    /// "en", "İsimsiz kanal" gives "Unnamed channel". A text that differs in case, in a dotted or
    /// dotless i, or by a trailing space falls through unchanged. So does text that is already
    /// English, such as "Unnamed channel" itself.
    /// </summary>
    public static string T(string text)
        => Language == "en" ? English.GetValueOrDefault(text, text) : text;
}
