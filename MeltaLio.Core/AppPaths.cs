namespace MeltaLio.Core;

/// <summary>Uygulamanın veri klasörüyle bağlantılı tüm yol hesaplarının tek noktası.</summary>
public static class AppPaths
{
    /// <summary>
    /// SpecialFolderOption.Create makes sure the local application data folder exists. The MeltaLio
    /// subfolder is not created here.
    /// </summary>
    public static string DataDirectory { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "MeltaLio");

    public static string PlaylistsFile => Path.Combine(DataDirectory, "settings.json");
    public static string LegacyPlaylistFile => Path.Combine(DataDirectory, "playlist.txt");
    public static string LibraryFile => Path.Combine(DataDirectory, "library.json");
    public static string PlaylistCacheDirectory => Path.Combine(DataDirectory, "playlists");

    /// <summary>
    /// Every path is recomputed on each access, so this affects all later reads.
    /// </summary>
    public static void Configure(string dataDirectory) => DataDirectory = dataDirectory;
}
