namespace MeltaLio.Core;

/// <summary>
/// Arayüz metinlerinin dili. Koddaki metinler Türkçedir; dil "en" iken T İngilizcesini verir.
/// T bilinen bir metni iki dilden de geçerli dile çevirir, çünkü LocalizationUi dil değişince son
/// yazdığı metni yeniden T'ye verir. Bilinmeyen metin olduğu gibi döner.
/// </summary>
public static class Localization
{
    /// <summary>Every text the project passes to T, Turkish to English.</summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["Ad (isteğe bağlı)"] = "Name (optional)",
        ["Bilgileri buraya yaz; liste doğrudan cihazına eklenir. Hiçbir yerde saklanmaz."] = "Enter the details here; the list is added straight to your device. It is not stored anywhere.",
        ["Bu bağlantının süresi dolmuş"] = "This link has expired",
        ["Bu dosya bir MeltaLio yedeği değil."] = "This file is not a MeltaLio backup.",
        ["Bu yedek parolayla korunuyor."] = "This backup is protected by a password.",
        ["Bu yedek uygulamanın daha yeni bir sürümüyle alınmış."] = "This backup was made with a newer version of the app.",
        ["CANLI"] = "LIVE",
        ["Canlı kanallar yükleniyor..."] = "Loading live channels...",
        ["Cihaza gönder"] = "Send to device",
        ["Cihazdaki QR kodu yeniden okut."] = "Scan the QR code on the device again.",
        ["DİZİ"] = "SERIES",
        ["FİLM"] = "MOVIE",
        ["Filmler yükleniyor..."] = "Loading movies...",
        ["Geçerli bir http veya https adresi girin"] = "Enter a valid http or https address",
        ["Kullanıcı adı"] = "Username",
        ["Liste adresi"] = "List address",
        ["Liste cihazında açılıyor. Bu sayfayı kapatabilirsin."] = "The list is opening on your device. You can close this page.",
        ["Liste gönderildi"] = "List sent",
        ["Liste zaten gönderildi"] = "The list has already been sent",
        ["Listeyi cihaza gönder"] = "Send the list to the device",
        ["M3U bağlantısı"] = "M3U link",
        ["MeltaLio bir oynatıcıdır; kanal ya da içerik sağlamaz. İzleme hakkına sahip olduğun listeyi kendin eklersin."] = "MeltaLio is a player; it provides no channels or content. You add a list that you have the right to watch.",
        ["Oynatma listesi dosyası bulunamadı."] = "The playlist file was not found.",
        ["Oynatma listesi kaydı bozuk."] = "The playlist record is damaged.",
        ["Parola yanlış ya da yedek dosyası bozuk."] = "The password is wrong or the backup file is damaged.",
        ["Sunucu (http://sunucu:port)"] = "Server (http://server:port)",
        ["Sunucu geçerli XMLTV verisi döndürmedi."] = "The server did not return valid XMLTV data.",
        ["Sunucu geçerli bir M3U listesi döndürmedi."] = "The server did not return a valid M3U list.",
        ["Sunucu, kullanıcı adı ve şifreyi kontrol edin"] = "Check the server, username and password",
        ["Sunucunun gönderdiği dosya çok büyük."] = "The file sent by the server is too large.",
        ["Xtream API yanıt vermedi · M3U deneniyor..."] = "The Xtream API did not answer · trying M3U...",
        ["Xtream hesabı reddedildi."] = "The Xtream account was refused.",
        ["Xtream sunucusu beklenmeyen bir yanıt verdi."] = "The Xtream server gave an unexpected answer.",
        ["Yedek bilgisi okunamadı."] = "The backup information could not be read.",
        ["Yedek dosyası beklenenden büyük."] = "The backup file is larger than expected.",
        ["Yedek dosyası bozuk."] = "The backup file is damaged.",
        ["indiriliyor..."] = "downloading...",
        ["İndiriliyor"] = "Downloading",
        ["İsimsiz kanal"] = "Unnamed channel",
        ["Şifre"] = "Password",
    };

    private static readonly Dictionary<string, string> Turkish =
        English.ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.Ordinal);

    /// <summary>The language preference: "en", else "tr".</summary>
    public static string Language => Preferences.Current.Language == "en" ? "en" : "tr";

    public static string T(string text)
        => (Language == "en" ? English : Turkish).GetValueOrDefault(text, text);
}
