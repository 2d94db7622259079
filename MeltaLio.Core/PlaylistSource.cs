namespace MeltaLio.Core;

using System.IO;
using System.Net.Http;

/// <summary>Fetches remote playlists/EPG and resolves where they are cached.</summary>
public static class PlaylistSource
{
    /// <summary>Largest playlist we will accept.</summary>
    internal const long MaxPlaylistBytes = 1 << 30; // 1 GB

    /// <summary>Largest download we will accept for XMLTV guide data.</summary>
    internal const long MaxEpgDownloadBytes = 1 << 30; // 1 GB download

    /// <summary>
    /// Largest XMLTV document after decompression. A multi-GB download can expand far beyond its
    /// download size, and the guide is cached as one XML document.
    /// </summary>
    internal const long MaxEpgBytes = 1L << 32; // 4 GB

    /// <summary>
    /// Returns a local file for the selected playlist. Local paths are used as-is. Remote M3U URLs
    /// are downloaded once and cached until "Liste Yenile" forces a new fetch.
    /// </summary>
    public static async Task<string> ResolvePlaylistAsync(
        HttpClient client,
        PlaylistEntry entry,
        string cacheDirectory,
        bool forceRefresh,
        IProgress<string>? progress = null)
    {
        // Local paths are returned as they are, with no copy, size limit or M3U check; only remote
        // entries go through the cache.
        if (!entry.IsRemote)
        {
            if (File.Exists(entry.Path))
            {
                return entry.Path;
            }

            throw new FileNotFoundException(Localization.T("Oynatma listesi dosyası bulunamadı."));
        }

        Directory.CreateDirectory(cacheDirectory);
        var remoteCachePath = CachePath(cacheDirectory, entry, ".m3u");
        // A cached file is reused only while it still passes the M3U check, so a damaged cache
        // triggers a new download even without forceRefresh.
        if (!forceRefresh && M3uParser.IsM3uFile(remoteCachePath))
        {
            return remoteCachePath;
        }

        progress?.Report($"{entry.Name} {Localization.T("indiriliyor...")}");
        // ResponseHeadersRead streams the body instead of buffering it, so the size limit in
        // CopyLimitedAsync applies before the whole file is in memory.
        using var response = await client.GetAsync(entry.Path, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // ContentLength can be null or 0; progress then falls back to megabytes. For example, a
        // total of 52428800 with 10485760 received reports "%20".
        var total = response.Content.Headers.ContentLength;

        // The download goes to a side file first, so the working cache is replaced only by a file
        // that passed validation; any failure leaves the previous cache untouched.
        var tempPath = remoteCachePath + ".download";
        try
        {
            await using (var input = await response.Content.ReadAsStreamAsync())
            {
                await using var output = new FileStream(
                    tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
                await CopyLimitedAsync(input, output, MaxPlaylistBytes, received => progress?.Report(total is > 0
                    ? $"{Localization.T("İndiriliyor")} %{received * 100 / total.Value}"
                    : $"{Localization.T("İndiriliyor")} {received / 1024.0 / 1024.0:0.0} MB"));
            }

            // 200 OK does not guarantee the configured address actually returned a playlist - a
            // delivery error page or an unrelated file would otherwise replace the working cache.
            if (!M3uParser.IsM3uFile(tempPath))
            {
                throw new InvalidDataException(Localization.T("Sunucu geçerli bir M3U listesi döndürmedi."));
            }

            File.Move(tempPath, remoteCachePath, overwrite: true);
        }
        finally
        {
            // After a successful move this finds nothing; after a failure it removes the partial
            // download.
            TryDelete(tempPath);
        }

        return remoteCachePath;
    }

    /// <summary>
    /// Returns a local XMLTV file for the guide, downloading it when the source is remote. The cache
    /// keeps a fresh copy for 12 hours so the app starts quickly without re-downloading large guides.
    /// </summary>
    public static async Task<string> ResolveEpgAsync(
        HttpClient client,
        PlaylistEntry entry,
        string cacheDirectory,
        bool forceRefresh)
    {
        Directory.CreateDirectory(cacheDirectory);
        var cachePath = CachePath(cacheDirectory, entry, ".xml");
        // Freshness is based on the file's last write time. A cached guide younger than 12 hours
        // is returned without checking it again.
        if (!forceRefresh && File.Exists(cachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < TimeSpan.FromHours(12))
        {
            return cachePath;
        }

        // The entry must have EpgUrl set.
        using var response = await client.GetAsync(entry.EpgUrl!, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var downloadPath = cachePath + ".download";
        var candidatePath = cachePath + ".new";
        try
        {
            await using (var input = await response.Content.ReadAsStreamAsync())
            {
                await using var output = new FileStream(
                    downloadPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
                await CopyLimitedAsync(input, output, MaxEpgDownloadBytes);
            }

            // An empty download gives -1 from ReadByte, so it counts as uncompressed and then
            // fails the XMLTV check.
            bool compressed;
            await using (var signature = new FileStream(downloadPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // 0x1f 0x8b is the gzip header, so compressed guides are detected by content, not
                // by URL or headers.
                compressed = signature.ReadByte() == 0x1f && signature.ReadByte() == 0x8b;
            }

            if (compressed)
            {
                await using var compressedInput = new FileStream(
                    downloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                await using var decompressed = new System.IO.Compression.GZipStream(
                    compressedInput, System.IO.Compression.CompressionMode.Decompress);
                await using var output = new FileStream(
                    candidatePath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
                // The 4 GB limit counts decompressed bytes, because the 1 GB download limit only
                // counted compressed ones.
                await CopyLimitedAsync(decompressed, output, MaxEpgBytes);
            }
            else
            {
                File.Move(downloadPath, candidatePath, overwrite: true);
            }

            if (!LooksLikeXmlTv(candidatePath))
            {
                throw new InvalidDataException(Localization.T("Sunucu geçerli XMLTV verisi döndürmedi."));
            }

            File.Move(candidatePath, cachePath, overwrite: true);
        }
        finally
        {
            // Both side files are always cleaned up, so a failed refresh never leaves a .new file
            // that looks like a candidate.
            TryDelete(downloadPath);
            TryDelete(candidatePath);
        }

        return cachePath;
    }

    internal static string CachePath(string cacheDirectory, PlaylistEntry entry, string extension)
    {
        // Entry ids come from settings.json. Require the app's GUID shape before using it
        // as cache-path material; traversal strings and reserved device names never pass through
        // Path.Combine as file names.
        if (!PlaylistStore.IsValidId(entry.Id))
        {
            throw new InvalidDataException(Localization.T("Oynatma listesi kaydı bozuk."));
        }

        return Path.Combine(cacheDirectory, entry.Id + extension);
    }

    private static bool LooksLikeXmlTv(string path)
    {
        try
        {
            using var reader = XmlTvParser.OpenReader(path);
            reader.MoveToContent();
            // The root element must be "tv", compared case-insensitively. Only XML errors mean
            // "not XMLTV"; I/O errors propagate to the caller.
            return reader.Name.Equals("tv", StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }

    internal static async Task CopyLimitedAsync(
        Stream input,
        Stream output,
        long limit,
        Action<long>? progress = null)
    {
        var buffer = new byte[1024 * 1024];
        long received = 0;
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            received += read;
            // The check runs before the write, so output never exceeds the limit. With a 1 GB
            // limit, exactly 1 GB passes and one more byte throws. Bytes already written stay in
            // the output, and callers delete them.
            if (received > limit)
            {
                throw new InvalidDataException(Localization.T("Sunucunun gönderdiği dosya çok büyük."));
            }

            await output.WriteAsync(buffer.AsMemory(0, read));
            progress?.Invoke(received);
        }
    }

    /// <summary>
    /// Failures are swallowed so cleanup never hides the original exception. A locked file can stay
    /// behind; the next download opens it with FileMode.Create.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
