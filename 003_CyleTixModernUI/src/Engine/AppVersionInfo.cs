namespace CyleTix.ModernUI.Engine;

/// <summary>Version check result.</summary>
public sealed record AppVersionInfo(
    bool Reachable, string LatestVersion, int BuildNumber, string Channel,
    string SetupUrl, string SetupSha256, long SetupSizeBytes, string ChangelogUrl,
    string ReleaseDate, string MinSupported, bool Mandatory,
    bool? UpdateAvailable, bool Signed, string Notes, string ChangelogSummary,
    string UpdateVersion = "", string DisplayVersion = "");
