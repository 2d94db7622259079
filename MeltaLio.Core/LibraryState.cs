namespace MeltaLio.Core;

/// <summary>The contents of library.json: favourites and watch history by channel id.</summary>
public sealed class LibraryState
{
    public Dictionary<string, LibraryItem> Items { get; set; } = new();
}

/// <summary>Backup counts favourites and watched items by these property names.</summary>
public sealed class LibraryItem
{
    public bool IsFavorite { get; set; }
    public DateTimeOffset? LastWatchedAt { get; set; }
}

/// <summary>What a <see cref="ChannelGroup"/> stands for.</summary>
public enum LibraryGroupKind
{
    PlaylistGroup,
    Favorites,
    RecentlyWatched,
    Collection,
}
