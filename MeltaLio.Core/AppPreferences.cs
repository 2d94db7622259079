namespace MeltaLio.Core;

/// <summary>The contents of preferences.json.</summary>
public sealed class AppPreferences
{
    /// <summary>"tr" or "en".</summary>
    public string Language { get; set; } = "tr";
    /// <summary>Off until the user turns it on.</summary>
    public bool UsageStatistics { get; set; }
    /// <summary>The UTC day (yyyy-MM-dd) of the last accepted statistics ping.</summary>
    public string? UsageStatisticsLastSent { get; set; }
}
