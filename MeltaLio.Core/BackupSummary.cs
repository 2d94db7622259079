namespace MeltaLio.Core;

/// <summary>What a backup holds, shown before it is restored.</summary>
public sealed record BackupSummary(
    DateTimeOffset CreatedAt,
    string AppVersion,
    int Playlists,
    int Favorites,
    int Watched,
    int Collections,
    bool Encrypted);

/// <summary>An encrypted backup was opened with no password, or its password was refused.</summary>
public sealed class BackupPasswordException(bool wrongPassword) : Exception(
    Localization.T(wrongPassword ? "Parola yanlış ya da yedek dosyası bozuk." : "Bu yedek parolayla korunuyor."))
{
    /// <summary>False when a password is needed, true when the given one was refused.</summary>
    public bool WrongPassword { get; } = wrongPassword;
}
