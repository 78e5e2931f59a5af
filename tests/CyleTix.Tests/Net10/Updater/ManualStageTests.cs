using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyleTix.Updater;

namespace CyleTix.Tests.Net10.Updater;

/// <summary>
/// Runs the built CyleTixUpdater from a folder laid out like the install (Program Files is empty
/// off Windows, so the install folder is "CyleTix" under the working directory). Off Windows the
/// Authenticode check (code 30) is as far as a stage gets.
/// </summary>
public sealed class ManualStageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("updater-").FullName;
    private string Installed => Path.Combine(_root, "CyleTix");
    private string Setup => Path.Combine(_root, "setup.exe");

    public ManualStageTests()
    {
        Directory.CreateDirectory(Path.Combine(Installed, "resources", "update-public-key"));
        string bin = AppContext.BaseDirectory;
        foreach (string f in BackgroundUpdate.BundleFiles)
            File.Copy(Path.Combine(bin, f == "CyleTixUpdater.exe" ? "CyleTixUpdater" : f), Path.Combine(Installed, f));
        // Any managed file with a FileVersion stands for the installed app: this one carries the release, 1.0.4.1.
        File.Copy(Path.Combine(bin, "CyleTixUpdater.dll"), Path.Combine(Installed, "RalleRio.exe"));
        using var key = RSA.Create(2048);
        File.WriteAllText(Path.Combine(Installed, "resources", "update-public-key", "cyletix-update-public.xml"), key.ToXmlString(false));
        File.WriteAllBytes(Setup, Encoding.ASCII.GetBytes("setup"));
    }

    public void Dispose() => Directory.Delete(_root, true);

    private int Stage(string setup, string target, string manifest, string? exe = null)
    {
        var info = new ProcessStartInfo(exe ?? Path.Combine(Installed, "CyleTixUpdater.exe")) { WorkingDirectory = _root, UseShellExecute = false, RedirectStandardError = true };
        foreach (string a in new[] { "--manual-stage", setup, target, manifest }) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(30000));
        return p.ExitCode;
    }

    [Fact]
    public void StagingJob_ChecksTheInstallThenStopsAtThePublisherAndReportsIt()
    {
        Assert.Equal(30, Stage(Setup, "1.0.4.2", "https://localhost/app-version.json"));
        using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(Installed, ".update-stage", "manual-stage-result.json")));
        Assert.False(result.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(30, result.RootElement.GetProperty("code").GetInt32());
        Assert.Empty(Directory.GetDirectories(Path.Combine(Installed, ".update-stage")));
    }

    [Fact]
    public void Stage_RefusesEachBadRequestWithItsCode()
    {
        const string manifest = "https://localhost/app-version.json";
        Assert.Equal(26, Stage(Setup, "1.0.4.2", "http://localhost/app-version.json"));
        Assert.Equal(26, Stage(Setup, "1.0.1", manifest));
        Assert.Equal(26, Stage(Path.Combine(_root, "missing.exe"), "1.0.4.2", manifest));
        Assert.Equal(27, Stage(Setup, "1.0.4.2", manifest, Path.Combine(AppContext.BaseDirectory, "CyleTixUpdater")));
        Assert.Equal(28, Stage(Setup, "1.0.4.1", manifest));
        File.Delete(Path.Combine(Installed, "CyleTixUpdater.deps.json"));
        Assert.Equal(29, Stage(Setup, "1.0.4.2", manifest));
    }

    [Fact]
    public void Job_RunsNoSetupItCannotVerify()
    {
        // The setup would leave a marker if it ran; its hash matches the job, its publisher cannot be verified here.
        string marker = Path.Combine(_root, "ran");
        File.WriteAllText(Setup, "#!/bin/sh\ntouch '" + marker + "'\n");
        File.SetUnixFileMode(Setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string job = Path.Combine(_root, "update-job.json");
        File.WriteAllText(job, JsonSerializer.Serialize(new { version = "1.0.4.1", target = "1.0.4.2", installer = Setup, sha256 = BackgroundUpdate.Hash(Setup), publisher = "CyleTix Private Limited", rollbackPath = Setup, rollbackSha256 = BackgroundUpdate.Hash(Setup), currentVersion = "1.0.4.1", automatic = false }));
        var info = new ProcessStartInfo(Path.Combine(Installed, "CyleTixUpdater.exe")) { WorkingDirectory = _root, UseShellExecute = false, ArgumentList = { job } };
        using (var p = Process.Start(info)!) { Assert.True(p.WaitForExit(30000)); Assert.Equal(40, p.ExitCode); }
        Assert.False(File.Exists(marker));
        using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(Installed, ".update-stage", "last-result.json")));
        Assert.False(result.RootElement.GetProperty("ok").GetBoolean());
    }
}
