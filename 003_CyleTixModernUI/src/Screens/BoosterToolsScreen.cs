/*
 * Event handlers for a booster screen with four jobs. It shows memory use and the top processes.
 * It trims working sets and records the freed MB. It clears recent items and the clipboard after
 * confirmation. It lists files of at least 50 MB in Downloads and Documents. Slow engine calls run
 * through Task.Run, and results go into the screen's metric labels and finding lists.
 */
using CyleTix.ModernUI;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
using SystemPath = System.IO.Path;
namespace CyleTix.ModernUI.Screens;

internal sealed partial class BoosterToolsScreen : FeatureTabsScreen
{
    // async, so a failed read (no kernel32 memory API off Windows) faults the task instead of
    // throwing out of the visibility and timer handlers that discard it.
    private async Task LoadAsync()
    {
        var (used, total, percent) = SystemBooster.Memory();
        metrics[0].Text = $"{used:0.0} GB · {percent}%"; metrics[1].Text = $"{total:0.0} GB";
        // Each process's working set, in bytes, is shown in MB; 1,048,576 bytes gives 1.0 MB.
        processList.SetItems(SystemBooster.TopProcesses().Select(p => new LuxuryFindingList.Item(p.Name, $"PID {p.Id} · {p.Working / 1_048_576.0:0.0} MB", T("lux.observed"), null, null, null, null, null, false)));
    }

    private async Task RepairAsync()
    {
        // The trim runs on the thread pool; the await resumes on the UI thread before the labels
        // are written.
        var cleanup = await Task.Run(() => SystemBooster.TrimWorkingSets(false));
        metrics[2].Text = $"{cleanup.Bytes / 1_048_576.0:0.0} MB";
        // Reloads so the memory figures reflect the trim.
        await LoadAsync();
    }

    private void VisibilityChanged(object? sender, EventArgs e)
    {
        // Reloads only when both the screen and the ram view are visible.
        if (Visible && ram.Visible) _ = LoadAsync();
    }

    private void DisposeTimer(object? sender, EventArgs e)
    {
        timer.Dispose();
    }

    private Task CleanPrivacyAsync()
    {
        if (Confirm("booster.privacy.confirm"))
        {
            // After cleaning, the Recent folder is recounted for .lnk shortcuts, so the label
            // shows what remains rather than assuming zero.
            SystemBooster.CleanRecent(); Clipboard.Clear(); privacyMetrics[0].Text = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Recent), "*.lnk").Length.ToString(); privacyMetrics[1].Text = T("lux.privacy.clipboard.empty");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Scans for files of 50 × 1024 × 1024 bytes or more, and labels each as large or duplicate
    /// depending on whether it has a DuplicateGroup.
    /// </summary>
    private async Task ScanAsync()
    { string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); var files = await Task.Run(() => SystemBooster.FindLargeFiles([SystemPath.Combine(profile, "Downloads"), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)], 50L * 1024 * 1024)); largeFileList.SetItems(files.Files.Select(f => new LuxuryFindingList.Item(SystemPath.GetFileName(f.Path), $"{f.Bytes / 1_048_576.0:0.0} MB ? {SystemPath.GetDirectoryName(f.Path)}", T(f.DuplicateGroup == null ? "lux.large" : "booster.large.duplicate"), f.DuplicateGroup == null, null, null, null, null, false))); }

    private Task GameModeAsync()
    {
        OpenSettings("ms-settings:gaming-gamemode");
        return Task.CompletedTask;
    }

    private Task HistoryAsync()
    {
        OpenSettings("ms-settings:privacy-activityhistory");
        return Task.CompletedTask;
    }
}
