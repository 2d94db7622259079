namespace MeltaLio.Core;

/// <summary>Güncelleme paketinin adresi, boyutu ve SHA-256 özeti.</summary>
public sealed record UpdatePackage(string Url, long Size, string Sha256);
