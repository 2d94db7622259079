using System.Text.Json.Serialization;

namespace MeltaLio.Core;

public enum PlaylistSourceKind
{
    M3u,
    Xtream,
}

/// <summary>
/// One saved playlist, as stored in settings.json. Backup reads the Id, Name, Path and EpgUrl
/// properties by these names, so they must not be renamed.
/// </summary>
public sealed class PlaylistEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>A local file, or the http/https address of the list (the get.php address for Xtream).</summary>
    public string Path { get; set; } = "";
    public bool IsActive { get; set; }
    public string? EpgUrl { get; set; }
    public PlaylistSourceKind SourceKind { get; set; }
    public string? DisplayServer { get; set; }
    public string? XtreamServer { get; set; }
    public string? XtreamUsername { get; set; }
    public string? XtreamPassword { get; set; }

    [JsonIgnore]
    public bool IsXtream => SourceKind == PlaylistSourceKind.Xtream;

    [JsonIgnore]
    public bool IsRemote => PlaylistStore.IsWebAddress(Path);
}
