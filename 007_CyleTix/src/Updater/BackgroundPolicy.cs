/*
 * Plain holders for background-update settings and status. Their property initializers supply the
 * defaults, and no logic runs here.
 */
namespace CyleTix.Updater;

internal sealed class BackgroundPolicy
{
    /// <summary>
    /// Both flags default to off, so a policy built without values neither checks nor installs.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public bool AllowInstall { get; set; } = false;
    public string ManifestUrl { get; set; } = "";
    public string PublicKeyPath { get; set; } = "";
    public int IntervalMinutes { get; set; } = 120;
    /// <summary>0-23 UTC; -1 means no install-hour restriction.</summary>
    public int InstallHourUtc { get; set; } = -1;
    public string RollbackInstallerPath { get; set; } = "";
    public string RollbackSha256 { get; set; } = "";
    /// <summary>Version string at the time the rollback snapshot was
    /// taken.</summary>
    public string RollbackVersion { get; set; } = "";
}

internal sealed class BackgroundState
{
    /// <summary>
    /// A fresh state reads "idle" with no candidate and zero attempts.
    /// </summary>
    public string Status { get; set; } = "idle";
    public string Detail { get; set; } = "";
    public string Candidate { get; set; } = "";
    /// <summary>
    /// DateTime.MinValue stands for never updated or never scheduled, so any real time compares as
    /// later.
    /// </summary>
    public DateTime UpdatedUtc { get; set; } = DateTime.MinValue;
    public DateTime NextCheckUtc { get; set; } = DateTime.MinValue;
    public int Attempts { get; set; }
    public string InstalledVersion { get; set; } = "";
    public string InstalledSha256 { get; set; } = "";
}
