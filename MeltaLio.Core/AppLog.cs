namespace MeltaLio.Core;

/// <summary>Uygulama günlüğü: veri klasöründeki meltalio.log dosyasına parolaları gizlenmiş satırlar ekler.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "meltalio.log");

    public static void Write(string message, Exception? exception = null)
    {
        // Logging must never break the caller, so every failure is swallowed.
        try
        {
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {SecretMask.Text(message)}"
                       + (exception is null ? "" : " | " + SecretMask.Text(exception.ToString()))
                       + Environment.NewLine;
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.AppendAllText(FilePath, line);
            }
        }
        catch
        {
        }
    }
}
