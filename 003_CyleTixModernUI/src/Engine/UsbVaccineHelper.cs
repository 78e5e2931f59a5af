using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// USB Vaccine: protects removable drives against autorun abuse, inspects their autorun entries and
/// restores documents hidden behind shortcuts. Reparse points are never followed.
/// </summary>
internal static partial class UsbVaccineHelper
{
    /// <summary>
    /// Vaccinate every ready removable drive. Removable-drive roots must be ordinary filesystem objects;
    /// a reparse point is never followed.
    /// </summary>
    internal static int VaccinateRemovableDrives()
    {
        var done = 0;
        // IsReady filters out empty card readers, whose root would throw on access.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady))
        {
            var root = d.RootDirectory.FullName;
            // A root that is itself a reparse point is skipped rather than counted, so the return
            // value counts only drives actually vaccinated.
            if (!SafePath(root)) continue;
            try { if (VaccinateUsbPath(root)) done++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* unavailable */ }
        }
        return done;
    }

    /// <summary>
    /// Replace a drive's autorun.inf by a read-only/hidden/system directory placeholder without
    /// following a reparse point. An existing autorun.inf file is kept as a disabled backup.
    /// </summary>
    internal static bool VaccinateUsbPath(string rootPath)
    {
        string root = Path.GetFullPath(rootPath);
        string path = Path.Combine(root, "autorun.inf");
        if (!Directory.Exists(root) || !SafePath(path)) return false;
        if (File.Exists(path))
        {
            // The GUID suffix keeps a second vaccination from colliding with an earlier backup, so
            // File.Move never meets an existing target.
            string backup = Path.Combine(root, "autorun-backup-" + Guid.NewGuid().ToString("N") + ".disabled");
            File.Move(path, backup);
        }

        // Creating a directory named autorun.inf stops a file of that name being written later; if
        // the move above fails, the exception leaves this step unreached.
        Directory.CreateDirectory(path);
        string guard = Path.Combine(path, "CyleTix-protected");
        // Rechecked after CreateDirectory because the directory may already have existed as a
        // reparse point.
        if (!SafePath(guard)) return false;
        // CreateNew throws instead of truncating if the guard appears between the check and the
        // open; a rerun on a vaccinated drive skips the write.
        if (!File.Exists(guard)) using (var file = new FileStream(guard, FileMode.CreateNew)) file.Write("CyleTix autorun vaccination"u8);
        File.SetAttributes(guard, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
        // Attributes go on the directory after the guard file exists, since a read-only directory
        // is set last once its content is in place.
        File.SetAttributes(path, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
        return true;
    }

    /// <summary>A path/ancestor reparse point is reported as unsafe; absence is a normal clean drive case.</summary>
    private static bool SafePath(string path)
    {
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }

    /// <summary>Registry value that turns write protection for storage devices on or off.</summary>
    internal sealed record WriteProtectPolicy(string KeyPath, string ValueName, int Dword);

    internal static WriteProtectPolicy BuildWriteProtectRegistryPolicy(bool readOnly) =>
        new(@"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies", "WriteProtect", readOnly ? 1 : 0);

    /// <summary>Document extensions whose hidden originals may be restored.</summary>
    private static readonly HashSet<string> Documents = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".xls", ".xlsx", ".pdf", ".txt", ".csv", ".900", ".tsf", ".tly", ".tbk", ".bkp",
        ".dbf", ".mdb", ".accdb", ".sqlite"
    };

    /// <summary>
    /// Recover visibility of user documents on a drive with a suspicious autorun. Hiding originals and showing
    /// a shortcut in their place is a well-known malicious USB pattern; only files with that signature
    /// (hidden+system original next to a same-named shortcut) in the drive root are made visible again.
    /// </summary>
    internal static int HealShortcutDocuments(string root, bool suspiciousAutorun)
    {
        // Without a suspicious autorun nothing is touched, so deliberately hidden files on
        // ordinary drives stay hidden.
        if (!suspiciousAutorun) return 0;
        var restored = 0;
        try
        {
            if (!SafePath(root)) return 0;
            // At most 2000 root files are examined, bounding the work on a crowded or hostile
            // drive.
            foreach (var name in Directory.EnumerateFiles(root).Take(2000))
                try
                {
                    if (!Documents.Contains(Path.GetExtension(name)) || !SafePath(name)) continue;
                    FileAttributes before = File.GetAttributes(name);
                    // The one malicious signature: original hidden+system while a same-named shortcut is shown.
                    bool hiddenAsSystem = (before & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System);
                    // Both naming styles count as a pair: "report.lnk" from ChangeExtension and
                    // "report.pdf.lnk" from appending.
                    bool shortcutPair = File.Exists(Path.ChangeExtension(name, ".lnk")) || File.Exists(name + ".lnk");
                    // A shortcut that is a reparse point disqualifies the pair, so only files with
                    // the exact signature are changed.
                    if (!hiddenAsSystem || !shortcutPair
                        || File.Exists(Path.ChangeExtension(name, ".lnk")) && !SafePath(Path.ChangeExtension(name, ".lnk"))
                        || File.Exists(name + ".lnk") && !SafePath(name + ".lnk")) continue;
                    // Only Hidden and System are cleared; ReadOnly, Archive and other flags stay
                    // as they were.
                    File.SetAttributes(name, before & ~(FileAttributes.Hidden | FileAttributes.System));
                    restored++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A flash drive that vanished mid-scan must never take down the tray engine.
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The device itself can disappear between scanner enumeration and these checks.
        }
        return restored;
    }

    /// <summary>Queue a removable drive's <c>autorun.inf</c> and the targets it references for scanning, log a
    /// suspicious autorun command and restore shortcut-hidden user documents.</summary>
    internal static void InspectRemovableDrive(DriveInfo drive, Action<string> enqueue)
    {
        if (drive.DriveType != DriveType.Removable || !drive.IsReady) return;
        string root = drive.RootDirectory.FullName;
        Inspection inspection = InspectAutorun(root);
        // autorun.inf is queued even when absent or when it is a vaccination directory; the
        // consumer must tolerate both.
        enqueue(Path.Combine(root, "autorun.inf"));
        foreach (string target in inspection.Targets) enqueue(target);
        // Logging happens before healing, so the warning is recorded even if healing restores
        // nothing.
        if (inspection.Suspicious) ActivityLogProvider.Log("Warning", "USB", "Suspicious autorun command; referenced files queued for scanning", root, 0);
        int restored = HealShortcutDocuments(root, inspection.Suspicious);
        if (restored > 0) ActivityLogProvider.Log("Info", "USB", $"Recovered visibility of {restored} shortcut-hidden document(s)", root, 0);
    }

    internal sealed record Inspection(bool Suspicious, IReadOnlyList<string> Targets);
}
