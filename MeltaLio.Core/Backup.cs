/*
 * Builds, inspects and restores backup packages: a ZIP of the known data files, the local playlist
 * files named in settings and a manifest, optionally wrapped in AES-GCM under a password-derived
 * key. Creation reads the data directory and re-reads its own output through the same summary code
 * that checks imports. Restoring takes two steps: ScheduleRestore checks an archive and parks it
 * as a pending file, then ApplyPendingRestore, called at a later start-up, waits for other
 * instances, takes an automatic backup of the current state, relinks playlist paths and overwrites
 * the data files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MeltaLio.Core;

/// <summary>
/// Ayarların, kütüphanenin ve koleksiyonların taşınabilir yedeği. Bir yedek; veri dosyalarını,
/// yerel liste dosyalarını ve bir manifest içeren bir ZIP paketidir. Bağlantılı listelerin
/// kendileri kapsam dışıdır: yerel listeler ise bağımsız dosyalar olduğundan taşınırlar.
/// Parola varsa tüm paket AES-256-GCM ile şifrelenir; anahtar PBKDF2-SHA256 ile türetilir.
/// </summary>
public static class Backup
{
    public const string Extension = ".bgyedek";

    private const int FormatVersion = 1;
    private const string ManifestName = "manifest.json";
    private const string LocalPlaylistFolder = "local-playlists/";
    /// <summary>
    /// 400 MiB (419,430,400 bytes) is a cap on the summed declared uncompressed size of the
    /// accepted entries in ReadArchive, not on the package file size.
    /// </summary>
    private const long MaxUncompressedBytes = 400L * 1024 * 1024;
    /// <summary>
    /// Local playlist files over 150 MiB (157,286,400 bytes) are left out of a new backup rather
    /// than failing it.
    /// </summary>
    private const long MaxLocalPlaylistBytes = 150L * 1024 * 1024;

    /// <summary>
    /// Encrypted layout is header, 16-byte salt, 12-byte nonce, 16-byte tag, then ciphertext, so
    /// the smallest valid encrypted file is the header length plus 44 bytes.
    /// </summary>
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, KeyIterations = 600_000;
    private const int AutomaticBackupsToKeep = 5;
    private static readonly byte[] EncryptedHeader = Encoding.ASCII.GetBytes("BGYEDEK-ENC1");
    private static readonly string[] DataFiles =
        ["settings.json", "preferences.json", "library.json", "collections.json", "catalog.txt"];

    /// <summary>
    /// Anchored on both ends, so a match's Value is the whole entry name and can be used to index
    /// the entry dictionary; ids are 1 to 64 letters, digits or hyphens, with an .m3u or .m3u8
    /// extension in any case.
    /// </summary>
    private static readonly Regex LocalPlaylistEntry = new(
        @"^local-playlists/(?<id>[A-Za-z0-9-]{1,64})(?<ext>\.m3u8?)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static string DataDirectory => AppPaths.DataDirectory;
    public static string AutomaticBackupDirectory => AutomaticBackupsIn(DataDirectory);

    private static string AutomaticBackupsIn(string directory) => Path.Combine(directory, "backups");
    private static string PendingRestoreIn(string directory) => Path.Combine(directory, "pending-restore.zip");
    private static string ImportedPlaylistsIn(string directory) => Path.Combine(directory, "imported-playlists");

    /// <summary>
    /// Uses the local date, so two backups on the same day get the same suggested name.
    /// </summary>
    public static string SuggestedFileName => $"BG-IPTV-Yedek-{DateTime.Now:yyyy-MM-dd}{Extension}";

    /// <summary>O anki veriden derlenmiş bir paket ve özeti.</summary>
    public static byte[] CreateArchive(string appVersion, out BackupSummary summary)
        => BuildArchive(DataDirectory, appVersion, out summary);

    /// <summary>Paketi, parola verilmişse şifreleyerek, dosyaya yazar.</summary>
    public static void WriteFile(string destination, byte[] archive, string password)
    {
        // An empty or null password writes the plain ZIP bytes unchanged.
        var bytes = string.IsNullOrEmpty(password) ? archive : Encrypt(archive, password);
        // Writing to a sibling .tmp file and then moving it means an interrupted write never
        // leaves a half-written file under the destination name.
        var temp = destination + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, destination, overwrite: true);
    }

    private static byte[] BuildArchive(string directory, string appVersion, out BackupSummary summary)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer alive after the archive is disposed at the end of this block,
        // which is when the ZIP central directory is written; ToArray must come after that.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var name in DataFiles)
            {
                var path = Path.Combine(directory, name);
                if (File.Exists(path)) zip.CreateEntryFromFile(path, name, CompressionLevel.Optimal);
            }

            // Playlist paths come from the settings currently on disk; unreadable or missing
            // settings yield no playlist entries.
            foreach (var (id, path) in LocalPlaylists(ReadJson(Path.Combine(directory, "settings.json"))))
            {
                if (new FileInfo(path).Length > MaxLocalPlaylistBytes) continue;
                // The entry name uses the playlist id and the lowercased extension, so
                // "C:\lists\tv.M3U8" for id "abc" is stored as "local-playlists/abc.m3u8".
                zip.CreateEntryFromFile(
                    path, LocalPlaylistFolder + id + Path.GetExtension(path).ToLowerInvariant(), CompressionLevel.Optimal);
            }

            var manifest = new JsonObject
            {
                ["format"] = FormatVersion,
                ["createdAt"] = DateTimeOffset.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                ["appVersion"] = appVersion,
            };
            // The writer is declared after the archive inside the block, so it is disposed and
            // flushed before the archive is.
            using var writer = new StreamWriter(zip.CreateEntry(ManifestName, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            writer.Write(manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        var archive = buffer.ToArray();
        // The summary is computed by parsing the bytes just produced, so a new backup passes the
        // same checks an imported one must pass.
        summary = Summarize(archive, false);
        return archive;
    }

    /// <summary>Dosyayı açar; şifreliyse parolasız <see cref="BackupPasswordException"/> atar.</summary>
    public static BackupSummary Inspect(string path, string password, out byte[] archive)
    {
        var bytes = File.ReadAllBytes(path);
        var encrypted = IsEncrypted(bytes);
        if (encrypted)
        {
            if (string.IsNullOrEmpty(password)) throw new BackupPasswordException(false);
            bytes = Decrypt(bytes, password);
        }
        // The decrypted ZIP is handed back so the caller can schedule a restore without asking for
        // the password again.
        archive = bytes;
        return Summarize(bytes, encrypted);
    }

    public static bool IsEncrypted(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[EncryptedHeader.Length];
        // A file shorter than the header returns false instead of throwing.
        return stream.Read(header, 0, header.Length) == header.Length && header.AsSpan().SequenceEqual(EncryptedHeader);
    }

    private static bool IsEncrypted(byte[] bytes)
        => bytes.Length > EncryptedHeader.Length && bytes.AsSpan(0, EncryptedHeader.Length).SequenceEqual(EncryptedHeader);

    private static BackupSummary Summarize(byte[] zip, bool encrypted)
    {
        // JSON parse failures and GetValue calls on a node of the wrong type surface as the same
        // "corrupt backup" InvalidDataException.
        try { return SummarizeArchive(zip, encrypted); }
        catch (JsonException ex) { throw new InvalidDataException(Localization.T("Yedek dosyası bozuk."), ex); }
        catch (InvalidOperationException ex) { throw new InvalidDataException(Localization.T("Yedek dosyası bozuk."), ex); }
    }

    private static BackupSummary SummarizeArchive(byte[] zip, bool encrypted)
    {
        var entries = ReadArchive(zip);
        // The manifest is the one required entry; a ZIP without it is rejected as not being a
        // backup.
        if (!entries.TryGetValue(ManifestName, out var manifestBytes))
            throw new InvalidDataException(Localization.T("Bu dosya bir MeltaLio yedeği değil."));
        var manifest = JsonNode.Parse(manifestBytes) as JsonObject
            ?? throw new InvalidDataException(Localization.T("Yedek bilgisi okunamadı."));
        var format = manifest["format"]?.GetValue<int>() ?? 0;
        // A missing format reads as 0 and is rejected along with any version above FormatVersion.
        if (format is < 1 or > FormatVersion)
            throw new InvalidDataException(Localization.T("Bu yedek uygulamanın daha yeni bir sürümüyle alınmış."));
        var createdAt = DateTimeOffset.TryParse(manifest["createdAt"]?.GetValue<string>(),
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind,
            out var date) ? date : DateTimeOffset.MinValue;
        // The playlist count is the number of elements in the settings array, whatever their
        // shape; a settings file that is not an array rejects the whole backup.
        var playlists = entries.TryGetValue("settings.json", out var settings) ? RequireArray(settings, "settings.json").Count : 0;
        if (entries.TryGetValue("preferences.json", out var preferences)
            && JsonSerializer.Deserialize<AppPreferences>(preferences) is null)
            throw new InvalidDataException("preferences.json");
        var watched = 0;
        var favorites = 0;
        if (entries.TryGetValue("library.json", out var library)
            && JsonNode.Parse(library) is JsonObject root && root["Items"] is JsonObject items)
        {
            // Items is an object keyed by item; an item counts as watched when LastWatchedAt holds
            // any value, while a JSON null there is not counted.
            foreach (var item in items)
            {
                var value = item.Value;
                if (value?["IsFavorite"]?.GetValue<bool>() == true) favorites++;
                if (value?["LastWatchedAt"] is JsonValue) watched++;
            }
        }
        var collections = entries.TryGetValue("collections.json", out var rawCollections)
            && JsonNode.Parse(rawCollections) is JsonObject cs ? cs.Count : 0;
        return new BackupSummary(createdAt, manifest["appVersion"]?.GetValue<string>() ?? "?",
            playlists, favorites, watched, collections, encrypted);
    }

    public static void ScheduleRestore(byte[] archive) => ScheduleRestore(DataDirectory, archive);

    private static void ScheduleRestore(string directory, byte[] archive)
    {
        // Validation happens before anything is written, so a malformed archive throws here and no
        // pending file is created.
        Summarize(archive, false); // sözleşme tanımayan bir dosya sıraya bile girmez
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(PendingRestoreIn(directory), archive);
    }

    /// <summary>Uygulama kapanıp depolama serbest bırakıldıktan sonra bekleyen yedeği uygular.</summary>
    public static void ApplyPendingRestore(string appVersion)
    {
        // Checking before WaitForPreviousInstance means a normal start with nothing pending incurs
        // no wait.
        if (!File.Exists(PendingRestoreIn(DataDirectory))) return; // en olağan durum: bekleyen yedek yoksa önceki örnek beklenmez

        WaitForPreviousInstance();
        ApplyPendingRestore(DataDirectory, appVersion);
    }

    private static void ApplyPendingRestore(string directory, string appVersion)
    {
        var pending = PendingRestoreIn(directory);
        if (!File.Exists(pending)) return;
        try
        {
            var archive = File.ReadAllBytes(pending);
            Summarize(archive, false);
            var entries = ReadArchive(archive);

            // Önce mevcut hâlin otomatik yedeği: pişman olunursa buradan dönülebilir.
            var backups = AutomaticBackupsIn(directory);
            Directory.CreateDirectory(backups);
            // The automatic backup of the current state is taken before any data file is
            // overwritten, and it is stored unencrypted.
            var current = BuildArchive(directory, appVersion, out _);
            File.WriteAllBytes(Path.Combine(backups, $"otomatik-{DateTime.Now:yyyyMMdd-HHmmss}{Extension}"), current);
            PruneAutomaticBackups(backups);

            // Ayarlardaki bilgisayara özel yolları önce gerçek kurulumdaki yerlerine bağlarız:
            // başka bilgisayardan gelen yedekte geçersiz olan her yol burada silinir ya da
            // düzeltilerek yazılır.
            var settings = entries.TryGetValue("settings.json", out var playlists) ? playlists : null;
            if (settings is not null) settings = RelinkLocalPlaylists(directory, settings, entries);
            // Every known data file is rewritten or removed, so a file absent from the backup is
            // deleted here rather than left from the current state.
            foreach (var name in DataFiles)
            {
                var destination = Path.Combine(directory, name);
                var content = name == "settings.json" ? settings : entries.GetValueOrDefault(name);
                if (content is null)
                {
                    if (File.Exists(destination)) File.Delete(destination);
                    continue;
                }
                var temp = destination + ".tmp";
                File.WriteAllBytes(temp, content);
                File.Move(temp, destination, overwrite: true);
            }
            AppLog.Write("Yedek geri yüklendi", null);
        }
        catch (Exception ex) { AppLog.Write("Yedek geri yüklenemedi", ex); }
        finally
        {
            // The pending file is removed on success and on failure alike, so a restore that fails
            // is logged once and not retried on the next start.
            try { File.Delete(pending); }
            catch (Exception ex) { AppLog.Write("Bekleyen yedek silinemedi", ex); }
        }
    }

    private static byte[] RelinkLocalPlaylists(
        string directory, byte[] settings, IReadOnlyDictionary<string, byte[]> files)
    {
        // Mutates the parsed tree in place; the original bytes are returned untouched when no item
        // needed a change.
        var playlists = RequireArray(settings, "settings.json");
        var changed = false;
        foreach (var node in playlists)
        {
            if (node is not JsonObject item) continue;
            var id = item["Id"] is JsonValue value && value.TryGetValue<string>(out var raw) ? raw : null;
            if (!PlaylistStore.IsValidId(id)) // eski bir yedekte geçerli kimlik olmayabilir
            {
                // A replacement id is a GUID in "N" form, 32 hex digits, which the local playlist
                // pattern also accepts.
                id = Guid.NewGuid().ToString("N");
                item["Id"] = id;
                changed = true;
            }
            if (item["Path"] is JsonValue path && path.TryGetValue<string>(out var pathText) && PlaylistStore.IsNetworkPath(pathText))
            {
                item["Path"] = "";
                changed = true;
            }
            if (item["EpgUrl"] is JsonValue url && url.TryGetValue<string>(out var urlText)
                && urlText.Length > 0 && !PlaylistStore.IsWebAddress(urlText))
            {
                item["EpgUrl"] = null;
                changed = true;
            }
            // Lookup ignores case: for settings id "abc" the entry "local-playlists/ABC.M3U8"
            // matches and is written as imported-playlists/abc.m3u8 using the settings id and
            // lowercased extension.
            var match = files.Keys.Select(key => LocalPlaylistEntry.Match(key))
                .FirstOrDefault(m => m.Success && m.Groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (match is null) continue;
            var folder = ImportedPlaylistsIn(directory);
            Directory.CreateDirectory(folder);
            var destination = Path.Combine(folder, id + match.Groups["ext"].Value.ToLowerInvariant());
            File.WriteAllBytes(destination, files[match.Value]);
            // This runs after the network-path check, so a playlist with a packaged file always
            // ends up pointing at the imported copy.
            item["Path"] = destination;
            changed = true;
        }
        if (!changed) return settings;
        return Encoding.UTF8.GetBytes(playlists.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void WaitForPreviousInstance()
    {
        try
        {
            using var current = System.Diagnostics.Process.GetCurrentProcess();
            // Polls every 200 ms for up to 15 seconds for other processes with this process name,
            // returning as soon as none is running; on timeout or error the restore proceeds
            // anyway.
            var stop = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < stop)
            {
                var others = System.Diagnostics.Process.GetProcessesByName(current.ProcessName)
                    .Where(process => process.Id != current.Id).ToList();
                var alive = others.Any(process => !process.HasExited);
                // The process handles are disposed on each pass so repeated polling does not
                // accumulate them.
                foreach (var process in others) process.Dispose();
                if (!alive) return;
                Thread.Sleep(200);
            }
        }
        catch (Exception ex) { AppLog.Write("Önceki örnek beklenemedi", ex); }
    }

    private static void PruneAutomaticBackups(string directory)
    {
        try
        {
            // Keeps the five newest automatic backups by last write time and deletes the rest;
            // failures are only logged.
            foreach (var file in new DirectoryInfo(directory).GetFiles("otomatik-*" + Extension)
                .OrderByDescending(file => file.LastWriteTimeUtc).Skip(AutomaticBackupsToKeep))
                file.Delete();
        }
        catch (Exception ex) { AppLog.Write("Eski otomatik yedekler silinemedi", ex); }
    }

    private static IEnumerable<(string Id, string Path)> LocalPlaylists(JsonNode? settings)
    {
        if (settings is not JsonArray playlists) yield break;
        foreach (var node in playlists)
        {
            if (node is not JsonObject item) continue;
            var id = item["Id"]?.GetValue<string>();
            var path = item["Path"]?.GetValue<string>();
            // The id is checked by building a fake entry name and matching it, which applies the
            // same character and length rules as on restore.
            if (id is null || path is null || !LocalPlaylistEntry.IsMatch(LocalPlaylistFolder + id + ".m3u")) continue;
            // Playlists whose path is an http or https address are remote and have no file to
            // package.
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) continue;
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is not (".m3u" or ".m3u8") || !File.Exists(path)) continue;
            yield return (id, path);
        }
    }

    private static Dictionary<string, byte[]> ReadArchive(byte[] zip)
    {
        ZipArchive archive;
        // Failure to open the bytes as a ZIP is reported as "not a backup" rather than as
        // corruption.
        try { archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read); }
        catch (Exception ex) { throw new InvalidDataException(Localization.T("Bu dosya bir MeltaLio yedeği değil."), ex); }
        using (archive)
        {
            var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            long total = 0;
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName.Replace('\\', '/');
                // Backslashes are normalized first so entries written with Windows separators
                // still match the known names; unknown entries are skipped and do not count toward
                // the size cap.
                if (name != ManifestName && !DataFiles.Contains(name)
                    && !LocalPlaylistEntry.IsMatch(name)) continue; // bilinmeyen girdi yok sayılır, reddedilmez
                // The running total is updated before the check, so the entry that crosses 400 MiB
                // is refused before it is read.
                total += entry.Length;
                if (entry.Length < 0 || total > MaxUncompressedBytes)
                    throw new InvalidDataException(Localization.T("Yedek dosyası beklenenden büyük."));
                try
                {
                    using var source = entry.Open();
                    // The declared length only sizes the initial buffer, capped at int.MaxValue;
                    // the stream grows if the entry is larger.
                    using var target = new MemoryStream((int)Math.Min(entry.Length, int.MaxValue));
                    source.CopyTo(target);
                    // A duplicate name replaces the earlier bytes, though both count toward the
                    // size cap.
                    entries[name] = target.ToArray();
                }
                catch (Exception ex) { throw new InvalidDataException(Localization.T("Yedek dosyası bozuk."), ex); }
            }
            return entries;
        }
    }

    private static JsonArray RequireArray(byte[] json, string name)
        => JsonNode.Parse(json) as JsonArray ?? throw new InvalidDataException(name);

    private static JsonNode? ReadJson(string path)
    {
        // Any read or parse error yields null, so a broken settings file only means no local
        // playlists are packaged.
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllBytes(path)) : null; }
        catch { return null; }
    }

    private static byte[] Encrypt(byte[] plain, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = DeriveKey(password, salt);
        var cipher = new byte[plain.Length];
        byte[] tag = new byte[TagSize];
        using (var gcm = new AesGcm(key, TagSize))
            gcm.Encrypt(nonce, plain, cipher, tag, EncryptedHeader);
        // The derived key is wiped as soon as encryption is done; the password string itself is
        // not.
        CryptographicOperations.ZeroMemory(key);
        var payload = new List<byte>();
        payload.AddRange(EncryptedHeader);
        payload.AddRange(salt);
        payload.AddRange(nonce);
        payload.AddRange(tag);
        payload.AddRange(cipher);
        return [.. payload];
    }

    private static byte[] Decrypt(byte[] data, string password)
    {
        var offset = EncryptedHeader.Length;
        if (data.Length < offset + SaltSize + NonceSize + TagSize)
            throw new InvalidDataException(Localization.T("Yedek dosyası bozuk."));
        var salt = data.AsSpan(offset, SaltSize);
        var nonce = data.AsSpan(offset + SaltSize, NonceSize);
        var tag = data.AsSpan(offset + SaltSize + NonceSize, TagSize);
        var cipher = data.AsSpan(offset + SaltSize + NonceSize + TagSize);
        var key = DeriveKey(password, salt.ToArray());
        var plain = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            // The tag check covers the ciphertext and header together; a wrong password and
            // tampered data both end up as the same mismatch.
            gcm.Decrypt(nonce, cipher, tag, plain, EncryptedHeader);
            return plain;
        }
        catch (AuthenticationTagMismatchException)
        {
            // true marks a password that was given but did not fit, unlike the false thrown by
            // Inspect when none was given.
            throw new BackupPasswordException(true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// PBKDF2 with SHA-256 and 600,000 iterations produces a 32-byte key, which selects AES-256 in
    /// AesGcm.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, KeyIterations,
            HashAlgorithmName.SHA256, 32);
}
