using System.Diagnostics;
using System.Text.Json;

namespace CyleTix.Updater;

/// <summary>
/// Carries out the update-job.json that ManualUpdate.StageAsync (or BackgroundUpdate) writes: installs the verified
/// setup and, when that fails, reinstalls the current version with the saved rollback setup.
/// </summary>
internal static class UpdateJob
{
    /// <summary>0 installed; 40 the setup failed its checks and nothing ran; 41 setup failed and
    /// the rollback reinstalled the current version; 42 setup and rollback both failed.</summary>
    internal static int Run(string jobPath)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(jobPath)); JsonElement job = doc.RootElement;
        string target = job.GetProperty("target").GetString()!, current = job.GetProperty("currentVersion").GetString()!, publisher = job.GetProperty("publisher").GetString()!;
        string installer = job.GetProperty("installer").GetString()!, rollback = job.GetProperty("rollbackPath").GetString()!;
        int code; string detail;
        if (!Verified(installer, job.GetProperty("sha256").GetString()!, publisher)) { code = 40; detail = "setup_verification_failed"; }
        else
        {
            int exit = RunSetup(installer);
            if (exit == 0 && InstalledVersion() == target) { code = 0; detail = "installed"; }
            else if (Verified(rollback, job.GetProperty("rollbackSha256").GetString()!, publisher) && RunSetup(rollback) == 0 && InstalledVersion() == current) { code = 41; detail = "setup_failed_rolled_back:" + exit; }
            else { code = 42; detail = "setup_failed_rollback_failed:" + exit; }
        }
        // The GUI compares this "at" with the manual stage result (BackgroundApplicationUpdateStatus).
        Program.WriteResult("last-result.json", new { ok = code == 0, code, detail, version = code == 0 ? target : current, at = DateTimeOffset.UtcNow.ToString("o") });
        // A background job (BackgroundUpdate) also ends the "install_scheduled" state in status.json.
        if (job.TryGetProperty("automatic", out JsonElement automatic) && automatic.ValueKind == JsonValueKind.True) BackgroundUpdate.JobDone(code, detail, target, job.GetProperty("sha256").GetString()!);
        return code;
    }

    private static bool Verified(string path, string sha256, string publisher)
    {
        if (!File.Exists(path) || !BackgroundUpdate.Hash(path).Equals(sha256, StringComparison.OrdinalIgnoreCase)) return false;
        var result = Program.VerifyPublisher(path);
        return result.Ok && (result.Publisher ?? "").Contains(publisher, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Runs the setup silently, as the GUI's rollback does, and waits for it.</summary>
    private static int RunSetup(string path)
    {
        var info = new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(path)! };
        info.ArgumentList.Add("/VERYSILENT"); info.ArgumentList.Add("/SUPPRESSMSGBOXES"); info.ArgumentList.Add("/NORESTART");
        try { using var p = Process.Start(info); if (p is null) return -1; p.WaitForExit(); return p.ExitCode; }
        catch { return -1; }
    }

    private static string InstalledVersion()
    {
        string app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CyleTix", "RalleRio.exe");
        return File.Exists(app) ? (FileVersionInfo.GetVersionInfo(app).FileVersion ?? "").Trim() : "";
    }
}
