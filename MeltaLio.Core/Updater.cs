using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeltaLio.Core;

/// <summary>Verified update information for the desktop application.</summary>
/// <param name="Version">Available application version.</param>
/// <param name="Tag">Release tag, for example V1.0.0.</param>
/// <param name="Released">UTC release time, when supplied.</param>
/// <param name="Setup">The Windows setup package for this architecture.</param>
/// <param name="NotesUrl">A website page describing the release.</param>
public sealed record UpdateManifest(Version Version, string Tag, DateTimeOffset? Released, UpdatePackage Setup, string NotesUrl);

/// <summary>Verified Android release information.</summary>
/// <param name="VersionName">The semantic application version.</param>
/// <param name="VersionCode">Android's monotonically increasing version number.</param>
/// <param name="Released">UTC release time, when supplied.</param>
/// <param name="Packages">APK packages by ABI, and optionally universal.</param>
/// <param name="NotesUrl">A website page describing the release.</param>
public sealed record AndroidRelease(
    string VersionName, int VersionCode, DateTimeOffset? Released,
    IReadOnlyDictionary<string, UpdatePackage> Packages, string NotesUrl)
{
    /// <summary>Selects the most suitable verified APK for the supplied device ABIs.</summary>
    public UpdatePackage? PackageFor(IEnumerable<string> deviceAbis)
    {
        // The first device ABI with a package wins, so callers list ABIs in preference order. The
        // universal APK is used only when no ABI matches, and the result is null when neither
        // exists.
        foreach (var abi in deviceAbis)
            if (Packages.TryGetValue(abi, out var p)) return p;
        return Packages.GetValueOrDefault("universal");
    }
}

/// <summary>Raised when an update manifest, release list, or downloaded file cannot be trusted.</summary>
public sealed class UpdateVerificationException : Exception
{
    public UpdateVerificationException(string message) : base(message) { }
}

/// <summary>Discovers and verifies signed MeltaLio update manifests.</summary>
public static class Updater
{
    /// <summary>The stable desktop release manifest.</summary>
    public const string ManifestUrl = "https://tvapp.example/releases/latest.json";
    /// <summary>The host that serves installation packages.</summary>
    public const string DownloadHost = "downloads.tvapp.example";
    private const string ProductId = "meltalio";
    /// <summary>The stable Android release manifest.</summary>
    public const string AndroidManifestUrl = "https://tvapp.example/releases/android.json";
    private const string AndroidProductId = "meltalio-android";
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVkF/RE+k7DKU09YJ55jpnFJy7PZN
        tECaUC7oZX1UQnCYsFEHI7Ab03MEoJJKrTnF1JOZqSq1ikJJg0vKYkY40w==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// A payload is accepted if any key in this list verifies it, so more than one signing key can
    /// be trusted at once.
    /// </summary>
    private static readonly string[] TrustedKeys = [PublicKeyPem];

    /// <summary>
    /// Downloads, authenticates, and parses the desktop update manifest.
    /// The manifest URL is a constant; no update source is user-configurable.
    /// </summary>
    public static async Task<UpdateManifest> FetchAsync(HttpClient client, CancellationToken cancellationToken = default)
    {
        // A unique URL keeps a stale CDN copy from hiding a newly published release.
        var url = $"{ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        return Parse(await client.GetStringAsync(url, cancellationToken), TrustedKeys);
    }

    /// <summary>Downloads, authenticates, and parses the Android update manifest.</summary>
    public static async Task<AndroidRelease> FetchAndroidAsync(HttpClient client, CancellationToken cancellationToken = default)
    {
        var url = $"{AndroidManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        return ParseAndroid(await client.GetStringAsync(url, cancellationToken), TrustedKeys);
    }

    /// <summary>Verifies and interprets an Android release manifest.</summary>
    internal static AndroidRelease ParseAndroid(string envelopeJson, string publicKeyPem) =>
        ParseAndroid(envelopeJson, [publicKeyPem]);

    /// <summary>Verifies and interprets an Android release manifest.</summary>
    internal static AndroidRelease ParseAndroid(string envelopeJson, IReadOnlyList<string> publicKeyPems)
    {
        // The signature covers the raw payload string, and it is checked before any field in the
        // payload is read.
        var json = VerifiedPayload(envelopeJson, publicKeyPems);
        try
        {
            // Parsing errors below become one generic message. The UpdateVerificationExceptions
            // thrown inside the try are not in the catch filter, so they keep their specific
            // messages.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Both manifests are checked against the same keys. This product check keeps a signed
            // desktop manifest from being accepted as an Android one, and the reverse.
            if (root.GetProperty("product").GetString() != AndroidProductId)
                throw new UpdateVerificationException("Güncelleme bilgisi bu uygulamaya ait değil.");
            RejectIfExpired(root);
            var versionName = root.GetProperty("version").GetString() ?? "";
            // A non-integer value throws FormatException and a non-number throws
            // InvalidOperationException; both are caught below.
            var versionCode = root.GetProperty("versionCode").GetInt32();
            if (versionName.Length == 0 || versionCode <= 0)
                throw new UpdateVerificationException("Güncelleme sürümü okunamadı.");
            var packages = new Dictionary<string, UpdatePackage>(StringComparer.Ordinal);
            // Keys are compared case-sensitively. If a name appears twice, the later entry
            // replaces the earlier one.
            foreach (var property in root.GetProperty("packages").EnumerateObject())
                packages[property.Name] = ReadPackage(property.Value);
            if (packages.Count == 0) throw new UpdateVerificationException("Güncelleme dosyası yok.");
            var notes = root.TryGetProperty("notesUrl", out var n) && IsSiteUrl(n.GetString())
                ? n.GetString()!
                : "https://tvapp.example/changelog";
            return new AndroidRelease(versionName, versionCode, ReadReleased(root), packages, notes);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
                                             or InvalidOperationException or FormatException)
        {
            throw new UpdateVerificationException("Güncelleme bilgisi okunamadı.");
        }
    }

    /// <summary>Verifies and interprets a manifest against one trusted key.</summary>
    internal static UpdateManifest Parse(string envelopeJson, string publicKeyPem) =>
        Parse(envelopeJson, [publicKeyPem]);

    /// <summary>Verifies and interprets a manifest against one of the trusted keys.</summary>
    internal static UpdateManifest Parse(string envelopeJson, IReadOnlyList<string> publicKeyPems)
    {
        var json = VerifiedPayload(envelopeJson, publicKeyPems);

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.GetProperty("product").GetString() != ProductId)
                throw new UpdateVerificationException("Güncelleme bilgisi bu uygulamaya ait değil.");
            RejectIfExpired(root);
            // All leading v or V characters are removed. Version.TryParse needs at least
            // major.minor, so "v1" is rejected.
            if (!Version.TryParse((root.GetProperty("version").GetString() ?? "").TrimStart('v', 'V'), out var fullVersion))
                throw new UpdateVerificationException("Güncelleme sürümü okunamadı.");
            var version = new Version(fullVersion.Major, fullVersion.Minor, Math.Max(fullVersion.Build, 0));
            var setup = ReadPackage(root.GetProperty("setup"));
            // Release notes should be on the website, but never a javascript: URL or another surface.
            var notes = root.TryGetProperty("notesUrl", out var n) && IsSiteUrl(n.GetString())
                ? n.GetString()!
                : "https://tvapp.example/changelog";
            // The tag always has a lowercase "v" and three parts, for example "v1.2.3".
            return new UpdateManifest(version, "v" + version.ToString(3), ReadReleased(root), setup, notes);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException)
        {
            throw new UpdateVerificationException("Güncelleme bilgisi okunamadı.");
        }
    }

    private static DateTimeOffset? ReadReleased(JsonElement root) => ReadDate(root, "released");

    /// <summary>
    /// Non-string or unparseable values give null. AssumeUniversal reads a timestamp without an
    /// offset as UTC.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonElement root, string name) => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
        && DateTimeOffset.TryParse(element.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var date)
            ? date
            : null;

    /// <summary>Rejects a manifest after its signed expiration time.</summary>
    private static void RejectIfExpired(JsonElement root)
    {
        // A manifest with no readable "expires" field never expires.
        if (ReadDate(root, "expires") is { } expires && expires < DateTimeOffset.UtcNow)
            throw new UpdateVerificationException("Güncelleme bilgisinin süresi dolmuş.");
    }

    /// <summary>Returns a signed payload after validating its detached signature.</summary>
    private static string VerifiedPayload(string envelopeJson, IReadOnlyList<string> publicKeyPems)
    {
        string payload;
        byte[] signature;
        try
        {
            using var envelope = JsonDocument.Parse(envelopeJson);
            // The payload is kept as a JSON string rather than a nested object, so the signed text
            // reaches the verifier unchanged and is not reserialized.
            payload = envelope.RootElement.GetProperty("payload").GetString() ?? throw new FormatException();
            signature = Convert.FromBase64String(
                envelope.RootElement.GetProperty("signature").GetString() ?? throw new FormatException());
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException)
        {
            throw new UpdateVerificationException("Güncelleme bilgisi okunamadı.");
        }

        // The signer must sign the UTF-8 bytes of exactly this string.
        var bytes = Encoding.UTF8.GetBytes(payload);
        foreach (var pem in publicKeyPems)
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            // The signature must be raw r||s concatenation; a DER-encoded signature fails here.
            if (key.VerifyData(bytes, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return payload;
        }

        // This is also reached when the key list is empty.
        throw new UpdateVerificationException("Güncelleme bilgisinin imzası doğrulanamadı.");
    }

    private static UpdatePackage ReadPackage(JsonElement element)
    {
        var url = element.GetProperty("url").GetString();
        var size = element.GetProperty("size").GetInt64();
        var sha256 = element.GetProperty("sha256").GetString() ?? "";
        // A null url fails this check, so url is non-null below.
        if (!IsTrustedDownload(url))
            throw new UpdateVerificationException("Güncelleme dosyası güvenilir bir adreste değil.");
        // A SHA-256 digest is 32 bytes, which is 64 hex characters.
        if (size <= 0 || sha256.Length != 64 || !IsHex(sha256))
            throw new UpdateVerificationException("Güncelleme dosyasının bilgileri eksik.");
        // The digest is stored lowercase to match the lowercase hex produced in VerifyFileAsync.
        return new UpdatePackage(url!, size, sha256.ToLowerInvariant());
    }

    /// <summary>Allows package downloads only from the dedicated release host and folder.</summary>
    public static bool IsTrustedDownload(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
        && uri.Host.Equals(DownloadHost, StringComparison.OrdinalIgnoreCase)
        && uri.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal);

    /// <summary>
    /// The host must match exactly, so subdomains fail. Non-https schemes such as javascript: fail
    /// the scheme test.
    /// </summary>
    private static bool IsSiteUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.Host.Equals("tvapp.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Validates an installer against its detached, verified manifest metadata.
    /// The installer is not launched unless both size and digest match.
    /// </summary>
    public static async Task VerifyFileAsync(string path, UpdatePackage package, CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(path);
        // The size is checked first, so a truncated or oversized file is rejected without being
        // hashed.
        if (!info.Exists || info.Length != package.Size)
            throw new UpdateVerificationException("İndirilen dosya eksik.");
        // FileShare.Read stops other writers while the file is hashed. The stream uses a 1 MiB
        // buffer with asynchronous I/O.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, true);
        var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
        // Both sides are 64 lowercase hex characters. A length mismatch makes FixedTimeEquals
        // return false.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sha256), Encoding.ASCII.GetBytes(package.Sha256)))
            throw new UpdateVerificationException("İndirilen dosya doğrulanamadı.");
    }

    private static bool IsHex(string value)
    {
        // Uri.IsHexDigit accepts both letter cases. An empty string returns true, but callers
        // check the length first.
        foreach (var c in value)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }
}
