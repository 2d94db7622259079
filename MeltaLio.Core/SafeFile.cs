using System.Security.Cryptography;

namespace MeltaLio.Core;

/// <summary>Ayar ve indirilen paketler için dayanıklı dosya işlemleri: yarım yazılmış kaydetme olamaz ve okunamayan dosya silinmeden kenara alınır.</summary>
public static class SafeFile
{
    /// <summary>Önce geçici dosyaya yazar (diske işlenene kadar bekler), sonra taşıma ile yerine koyar. Asıl dosyadaki onaylı içerik geçici yazım biterken dahi sağlamdır.</summary>
    public static void WriteAllText(string path, string text)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Every writer to the same path uses one fixed temporary name. FileShare.None makes a
        // concurrent second writer fail instead of mixing content.
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // The text is written as UTF-8 without a BOM.
            var bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            // Flushing to disk before the move keeps the rename from exposing data that is not yet
            // written.
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Okunamayan dosyayı kaybetmek yerine inceleme için '.corrupt-…' adıyla yanına alır.</summary>
    public static void Quarantine(string path, Exception reason)
    {
        // Failures here are logged and never thrown.
        try
        {
            if (!File.Exists(path)) return;
            // The name is stamped to the second, so a second quarantine within the same second
            // overwrites the earlier copy.
            var corrupted = $"{path}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Move(path, corrupted, overwrite: true);
            AppLog.Write("Okunamayan dosya kenara alındı: " + Path.GetFileName(corrupted), reason);
        }
        catch (Exception ex)
        {
            AppLog.Write("Okunamayan dosya kenara alınamadı: " + Path.GetFileName(path), ex);
        }
    }
}
