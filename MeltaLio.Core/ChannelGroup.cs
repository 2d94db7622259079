/*
 * A named library group with its entry count, kind, optional key and favorite flag.
 */
namespace MeltaLio.Core;

public sealed record ChannelGroup(
    string Name,
    int Count,
    LibraryGroupKind Kind,
    string? Key = null,
    bool IsFavorite = false);
