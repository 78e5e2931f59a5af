/*
 * Registers the service with Windows, running it as LocalSystem with automatic start, and after
 * install adds an Application event-log source and sets restart-on-failure actions through sc.exe.
 * ProtectionStatePolicy holds pure helpers that turn service, engine and kernel flags into a
 * status string with a reason, estimate definition-load progress, and choose a definition set by
 * failure count. QuarantineFileBoundary moves a file into a vault directory with a
 * SYSTEM/Administrators-only descriptor and moves it back. Capture copies and hashes the file,
 * writes a JSON sidecar, then deletes the source through its open handle; Restore checks the
 * sidecar hash, writes a new file and deletes both vault files. Both require the LocalSystem
 * identity and hold SettingsFileBoundary.PinDirectory handles on the directories involved for the
 * whole operation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;

namespace BrinoZo
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find and run this installer
    /// class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// InitializeComponent must run before the handler is attached, because serviceInstaller1
        /// is only created there; reversing the two lines throws NullReferenceException.
        /// </summary>
        public ProjectInstaller()
        {
            this.InitializeComponent();
            this.serviceInstaller1.AfterInstall += ServiceInstaller_AfterInstall;
        }

        /// <summary>
        /// Runs once the service is registered. The SourceExists check keeps a reinstall from
        /// failing, because CreateEventSource throws when the source is already registered.
        /// </summary>
        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Create event-log source in the Application log if missing.
            if (!EventLog.SourceExists("CyleTix"))
            {
                EventLog.CreateEventSource("CyleTix", "Application");
            }

            // Configure service recovery: restart 60s after first/second/later
            // failures, reset failure count after 1 day. Equivalent to
            // `sc failure BrinoZo reset= 86400 actions= restart/60000/restart/60000/restart/60000`
            using (var proc = new Process())
            {
                proc.StartInfo.FileName = "sc.exe";
                // The service name in these arguments must match ServiceName set in
                // InitializeComponent, or sc configures a different service or fails.
                proc.StartInfo.Arguments = "failure BrinoZo reset= 86400 actions= restart/60000/restart/60000/restart/60000";
                // UseShellExecute must be false for CreateNoWindow to apply. The exit code is not
                // read, so the install goes on whatever sc reports, and WaitForExit holds it until
                // sc finishes.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                proc.WaitForExit();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// With the LocalSystem account the username and password stay null. Both installers go
        /// into Installers so the account set on the process installer applies to the service
        /// installer.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            // serviceProcessInstaller1
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // serviceInstaller1
            this.serviceInstaller1.ServiceName = "BrinoZo";
            this.serviceInstaller1.DisplayName = "CyleTix Anti Virus";
            this.serviceInstaller1.Description = "CyleTix Anti Virus Protection Service";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }

    /// <summary>The only telemetry ON projection: kernel enforcing + engine
    /// loaded. Pure function so tests pin the product meaning.</summary>
    internal static class ProtectionStatePolicy
    {
        internal const string Starting = "STARTING";
        internal const string On = "ON";
        internal const string Degraded = "DEGRADED";
        internal const string Off = "OFF";
        // Time after the engine is ready during which a not-yet-connected
        // driver still counts as starting.
        private static readonly TimeSpan DriverConnectGrace = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Checks run in priority order and the first match wins. Example: engine ready, not
        /// enforcing, not configured off, 3 minutes since ready gives STARTING/driver_connecting;
        /// at 6 minutes it gives DEGRADED/driver_not_connected. stopping=true gives OFF whatever
        /// the other flags are, and enforcing outranks configured-off.
        /// </summary>
        internal static string Decide(bool stopping, bool engineReady,
            bool kernelEnforcing, bool kernelConfiguredOff,
            TimeSpan sinceEngineReady, out string reason)
        {
            if (stopping) { reason = "service_stopping"; return Off; }
            if (!engineReady) { reason = "definitions_loading"; return Starting; }
            if (kernelEnforcing) { reason = "enforcing"; return On; }
            if (kernelConfiguredOff) { reason = "kernel_configured_off"; return Degraded; }
            if (sinceEngineReady < DriverConnectGrace) { reason = "driver_connecting"; return Starting; }
            reason = "driver_not_connected";
            return Degraded;
        }

        /// <summary>Capped at 99 until completion is.</summary>
        internal static int LoadPercent(long bytesRead, long definitionBytes)
        {
            if (definitionBytes <= 0 || bytesRead <= 0) return 0;
            // The divisor is the definition size, so reading every definition byte reports 99.
            // For example, 40 MB read of 100 MB gives 40*100/100 = 40. Zero or negative inputs
            // give 0, and the cap keeps the value below 100.
            long pct = bytesRead * 100 / definitionBytes;  // estimated_progress
            return pct > 99 ? 99 : (int)pct;
        }

        /// <summary>Less than one second of CPU and no new reads between
        /// the two samples means the load made no progress.</summary>
        internal static bool LoadProgressed(TimeSpan cpuBefore, TimeSpan cpuNow,
            long readBefore, long readNow)
        {
            return (cpuNow - cpuBefore) >= TimeSpan.FromSeconds(1)
                || readNow > readBefore;
        }

        // Fewer than two failures keep the current set; two or three fall
        // back to the previous set; four or more use the bundled set.
        internal static string DefinitionSetForAttempt(int failedAttempts)
        {
            // Zero and negative counts fall through to the last return, like one failure; 3 gives
            // "previous", 4 and up give "bundled".
            if (failedAttempts >= 4) return "bundled";
            if (failedAttempts >= 2) return "previous";
            return "";
        }
    }

    /// <summary>
    /// Serialized by JavaScriptSerializer into the .meta.json sidecar, so property names are the
    /// JSON keys; renaming one breaks reading sidecars already on disk. testOnly is set when
    /// detectionSource is QA_SYNTHETIC and narrows where Restore may write.
    /// </summary>
    internal sealed class QuarantineMetadata
    {
        public string originalPath { get; set; }
        public string detectionSource { get; set; }
        public string sha256 { get; set; }
        public string quarantinedAt { get; set; }
        public bool testOnly { get; set; }
    }

    internal static class QuarantineFileBoundary
    {
        /// <summary>
        /// Field order and sizes mirror the Win32 BY_HANDLE_FILE_INFORMATION layout that
        /// GetFileInformationByHandle fills; Links is its link count, which OpenPinned requires to
        /// be 1.
        /// </summary>
        private struct Information { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write; public uint Volume, High, Low, Links, IndexHigh, IndexLow; }
        /// <summary>
        /// Mirrors FILE_DISPOSITION_INFO; the bool is marshaled as a 4-byte Win32 BOOL so the size
        /// passed to SetFileInformationByHandle matches.
        /// </summary>
        private struct Disposition { [MarshalAs(UnmanagedType.Bool)] public bool Delete; }
        /// <summary>
        /// FILE_FLAG_OPEN_REPARSE_POINT makes CreateFile open a link itself instead of its target,
        /// so a link is seen and refused rather than followed.
        /// </summary>
        private const uint OpenReparsePoint = 0x00200000;
        private const uint DirectoryAttribute = 0x10, ReparsePointAttribute = 0x400;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out Information info);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern UInt32 GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, StringBuilder name, UInt32 size, UInt32 flags);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, int kind, ref Disposition info, UInt32 size);

        /// <summary>
        /// IsSystem is true only when the current token is the LocalSystem account; Capture and
        /// Restore call this first, so under any other account they throw before touching files.
        /// </summary>
        private static void RequireSystem()
        {
            using (WindowsIdentity i = WindowsIdentity.GetCurrent())
                if (!i.IsSystem) throw new UnauthorizedAccessException("Private quarantine requires LocalSystem");
        }
        /// <summary>
        /// Rejects UNC paths, which also covers \\?\ forms, and any colon after the drive letter.
        /// The search starts at index 2 so "C:" passes, while "C:\a.txt:stream" (an alternate data
        /// stream) throws.
        /// </summary>
        private static string Local(string path)
        {
            string full = Path.GetFullPath(path);
            if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.IndexOf(':', 2) >= 0)
                throw new IOException("Local regular quarantine path required");
            return full;
        }
        /// <summary>
        /// Blocks inheritance and drops inherited rules, sets the owner to LocalSystem (S-1-5-18),
        /// and grants full control only to LocalSystem and Administrators (S-1-5-32-544). Directory
        /// rules also flow to child folders and files.
        /// </summary>
        internal static FileSystemSecurity PrivateAcl(bool directory)
        {
            FileSystemSecurity acl = directory ? new DirectorySecurity() : (FileSystemSecurity)new FileSecurity();
            acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(new SecurityIdentifier("S-1-5-18"));
            foreach (string s in new[] { "S-1-5-18", "S-1-5-32-544" })
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(s),
                    FileSystemRights.FullControl, directory ? InheritanceFlags.ContainerInherit |
                    InheritanceFlags.ObjectInherit : InheritanceFlags.None,
                    PropagationFlags.None, AccessControlType.Allow));
            return acl;
        }
        /// <summary>
        /// Checks an existing object's descriptor: SettingsFileBoundary.ValidatePolicyAcl must
        /// accept it, inheritance must be blocked, the owner must be LocalSystem or Administrators,
        /// and every Allow rule, explicit or inherited, must name one of those two SIDs. Deny rules
        /// for other SIDs are tolerated.
        /// </summary>
        internal static void RequirePrivate(string path, bool directory)
        {
            FileSystemSecurity acl = directory ? (FileSystemSecurity)Directory.GetAccessControl(path) : File.GetAccessControl(path);
            SettingsFileBoundary.ValidatePolicyAcl(acl, false);
            if (!acl.AreAccessRulesProtected || (acl.GetOwner(typeof(SecurityIdentifier)).Value != "S-1-5-18" &&
                acl.GetOwner(typeof(SecurityIdentifier)).Value != "S-1-5-32-544"))
                throw new UnauthorizedAccessException("Private vault descriptor required");
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow &&
                    rule.IdentityReference.Value != "S-1-5-18" &&
                    rule.IdentityReference.Value != "S-1-5-32-544")
                    throw new UnauthorizedAccessException("Vault access is not private");
        }
        /// <summary>
        /// Opens the path with read and delete access and without following a reparse point, then
        /// proves it is a plain single-link file at exactly that path. The returned stream owns the
        /// handle, which stays usable for DeletePinned.
        /// </summary>
        private static FileStream OpenPinned(string path)
        {
            // Read sharing only: this is the rename/hardlink fence.
            const uint ReadDelete = 0x80010000, Open = 3;
            // Access 0x80010000 is GENERIC_READ with DELETE, share 1 is FILE_SHARE_READ, and mode
            // 3 is OPEN_EXISTING, so a missing file fails here rather than being created.
            var handle = CreateFile(path, ReadDelete, 1, IntPtr.Zero, Open, OpenReparsePoint, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                int failure = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new System.ComponentModel.Win32Exception(failure, "Quarantine identity cannot be pinned");
            }
            try
            {
                Information info;
                var name = new StringBuilder(32768);
                // Refuses directories, reparse points, files with more than one hard link, and any
                // handle whose final name differs from \\?\ plus the given path. path must already
                // be a full path, since the comparison is on the exact string apart from case.
                if (!GetFileInformationByHandle(handle, out info) ||
                    (info.Attributes & (DirectoryAttribute | ReparsePointAttribute)) != 0 || info.Links != 1 ||
                    GetFinalPathNameByHandle(handle, name, (uint)name.Capacity, 0) == 0 ||
                    !string.Equals(name.ToString(), @"\\?\" + path, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Linked or redirected quarantine object refused");
                return new FileStream(handle, FileAccess.Read, 65536, false);
            }
            catch { handle.Dispose(); throw; }
        }
        /// <summary>
        /// Information class 4 is FileDispositionInfo: the object behind this exact handle is
        /// marked for deletion, and the file disappears only when its last handle closes, here when
        /// the caller disposes the stream.
        /// </summary>
        private static void DeletePinned(FileStream file)
        {
            var disposition = new Disposition { Delete = true };
            if (!SetFileInformationByHandle(file.SafeFileHandle, 4, ref disposition,
                (uint)Marshal.SizeOf(typeof(Disposition))))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Exact quarantine object deletion refused");
        }
        /// <summary>
        /// CreateNew throws if the name already exists, and the private descriptor is applied as
        /// the file is created, so the file never carries inherited permissions. ReadData is
        /// granted so Hash can read the copy back.
        /// </summary>
        private static FileStream CreatePrivateFile(string path)
        {
            return new FileStream(path, FileMode.CreateNew,
                FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                FileSystemRights.ReadPermissions,
                FileShare.None, 65536, FileOptions.None,
                (FileSecurity)PrivateAcl(false));
        }
        /// <summary>
        /// Rewinds before hashing and leaves the stream at its end. The result is 64 lowercase hex
        /// characters, which is the length Restore requires in the sidecar.
        /// </summary>
        private static string Hash(Stream file)
        {
            file.Position = 0;
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Walks up until it finds an existing ancestor, then creates each missing level while the
        /// parent's pin is held. Example: with C:\a present and C:\a\b missing, it pins C:\a,
        /// creates b, pins b and returns that pin after releasing C:\a. The caller must dispose the
        /// result; created folders get the default inherited ACL.
        /// </summary>
        private static SettingsFileBoundary RestoreDirectory(string path)
        {
            if (Directory.Exists(path)) return SettingsFileBoundary.PinDirectory(path, false);
            string parent = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parent)) throw new IOException("Restore volume unavailable");
            using (RestoreDirectory(parent))
            {
                Directory.CreateDirectory(path);
                return SettingsFileBoundary.PinDirectory(path, false);
            }
        }
        // Accept only already-private legacy leaves; never adopt legacy probe
        // directories by recursively rewriting their DACL or payload bytes.
        internal static void RequireTrustedExistingVault(string vault)
        {
            if (!Directory.Exists(vault)) return;
            using (SettingsFileBoundary.PinDirectory(vault, false))
            {
                string[] entries = Directory.GetFileSystemEntries(vault);
                if (entries.Length == 0) return;
                RequirePrivate(vault, true);
                foreach (string entry in entries)
                {
                    if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Linked legacy vault refused");
                    if (Directory.Exists(entry))
                    {
                        RequirePrivate(entry, true); RequireTrustedExistingVault(entry);
                    }
                    else
                    {
                        RequirePrivate(entry, false);
                        using (OpenPinned(entry)) { }  // hard links/redirections fail closed
                    }
                }
            }
        }

        /// <summary>
        /// Refuses a source inside the vault, checks the vault parent's ACL and creates the vault
        /// privately. If the vault already existed, CreateDirectory leaves its descriptor as it is,
        /// so the RequirePrivate call right after rejects a vault that is not private.
        /// </summary>
        internal static string Capture(string source, string vault, string detectionSource)
        {
            RequireSystem(); source = Local(source); vault = Local(vault);
            if (source.StartsWith(vault + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Recursive quarantine refused");
            // Exact no-follow vault; do not masquerade an attacker's link as a directory.
            using (SettingsFileBoundary.PinDirectory(Path.GetDirectoryName(vault), false))
            {
                SettingsFileBoundary.RequirePrivilegedPolicyAcl(
                    Path.GetDirectoryName(vault), true, false);
                Directory.CreateDirectory(vault, (DirectorySecurity)PrivateAcl(true));
                RequirePrivate(vault, true);
                using (SettingsFileBoundary.PinDirectory(vault, false))
                {
                    using (SettingsFileBoundary.PinDirectory(Path.GetDirectoryName(source), false))
                    using (FileStream file = OpenPinned(source))
                    {
                        // Example leaf: "a.exe." + 32 hex GUID digits + ".quar", with sidecar
                        // "a.exe.<guid>.quar.meta.json". The GUID avoids name clashes for repeated
                        // captures of the same file.
                        string leaf = Path.Combine(vault, Path.GetFileName(source) +
                            "." + Guid.NewGuid().ToString("N") + ".quar");
                        string meta = leaf + ".meta.json";
                        bool committed = false;
                        try
                        {
                            string leftHash;
                            // Publish only copied verified bytes, not the live file object.
                            using (FileStream mine = CreatePrivateFile(leaf))
                            {
                                // Flush(true) writes through to disk before hashing. Hashing the
                                // source again after the copy shows its bytes did not change while
                                // they were being read.
                                file.CopyTo(mine); mine.Flush(true); leftHash = Hash(mine);
                                if (leftHash != Hash(file)) throw new IOException("Source changed during capture");
                            }
                            var record = new QuarantineMetadata {
                            originalPath = source, detectionSource = detectionSource,
                            sha256 = leftHash,
                            quarantinedAt = DateTime.UtcNow.ToString("o"),
                            testOnly = detectionSource == "QA_SYNTHETIC" };
                            // UTF-8 without a BOM; Restore decodes with a strict decoder that
                            // throws on invalid bytes.
                            byte[] json = new UTF8Encoding(false).GetBytes(
                                new JavaScriptSerializer().Serialize(record));
                            using (FileStream output = CreatePrivateFile(meta))
                            { output.Write(json, 0, json.Length); output.Flush(true); }
                            // Re-reading both descriptors confirms the private ACL actually landed
                            // on each new file before the source is given up.
                            RequirePrivate(leaf, false); RequirePrivate(meta, false);
                            // The source is marked for deletion only after both vault files are
                            // written and checked; it disappears when the using block closes its
                            // handle.
                            DeletePinned(file); committed = true; return leaf;
                        }
                        finally
                        {
                            // On any failure the partial copies are removed. Cleanup errors are
                            // swallowed so the original exception still propagates.
                            if (!committed)
                            {
                                try { File.Delete(meta); } catch { }
                                try { File.Delete(leaf); } catch { }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// name must be a bare file name ending in .quar: "..\x.quar" or "sub\x.quar" fails the
        /// GetFileName comparison, and a sidecar name fails the extension test. protectedPath
        /// vetoes destinations after integrity is proven.
        /// </summary>
        internal static string Restore(string vault, string name, Func<string, bool> protectedPath)
        {
            RequireSystem(); vault = Local(vault);
            if (name != Path.GetFileName(name) || !name.EndsWith(".quar", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Vault leaf required");
            string leaf = Path.Combine(vault, name), meta = leaf + ".meta.json";
            using (SettingsFileBoundary.PinDirectory(vault, false))
            {
                RequirePrivate(vault, true); RequirePrivate(leaf, false); RequirePrivate(meta, false);
                using (FileStream metaStream = OpenPinned(meta))
                using (FileStream file = OpenPinned(leaf))
                {
                    // Caps the sidecar at 64 KiB before any of it is read or parsed.
                    if (metaStream.Length > 65536) throw new IOException("Quarantine metadata budget exceeded");
                    QuarantineMetadata record; string expected;
                    // leaveOpen is true so metaStream stays usable for DeletePinned once the
                    // restore succeeds.
                    using (var reader = new StreamReader(metaStream, new UTF8Encoding(false, true), false, 4096, true))
                        record = new JavaScriptSerializer().Deserialize<QuarantineMetadata>(reader.ReadToEnd());
                    // The payload hash must match before originalPath is trusted, so a swapped
                    // payload never reaches a destination.
                    if (record == null || record.sha256 == null || record.sha256.Length != 64 ||
                        !string.Equals(Hash(file), record.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Quarantine metadata or payload integrity invalid");
                    // originalPath goes through Local again, so UNC or stream-suffixed paths in
                    // the sidecar are refused, and a missing path throws from Path.GetFullPath.
                    expected = Local(record.originalPath);
                    if (protectedPath(expected)) throw new UnauthorizedAccessException("Protected restore destination refused");
                    if (record.testOnly)
                    {
                        // Test captures restore only below %PUBLIC%\CyleTix-QA.
                        string isolated = Local(Path.Combine(Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", "CyleTix-QA"));
                        if (!expected.StartsWith(isolated + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new UnauthorizedAccessException("QA restore outside isolated root refused");
                    }
                    using (RestoreDirectory(Path.GetDirectoryName(expected)))
                    {
                        // An existing file is never overwritten: "C:\d\a.exe" becomes
                        // "C:\d\a.exe.restored.<32 hex digits>".
                        if (File.Exists(expected)) expected += ".restored." + Guid.NewGuid().ToString("N");
                        // Access is GENERIC_READ, GENERIC_WRITE and DELETE with no sharing, mode 1
                        // is CREATE_NEW (fails if anything took the name since the check), 0x80 is
                        // FILE_ATTRIBUTE_NORMAL, and a reparse point is not followed.
                        var output = CreateFile(expected, 0xC0010000, 0, IntPtr.Zero, 1, 0x80 | OpenReparsePoint, IntPtr.Zero);
                        if (output.IsInvalid)
                        {
                            int failure = Marshal.GetLastWin32Error();
                            output.Dispose(); throw new System.ComponentModel.Win32Exception(failure, "Fresh restore creation failed");
                        }
                        using (var stream = new FileStream(output, FileAccess.ReadWrite, 65536, false))
                        {
                            try
                            {
                                var finalName = new StringBuilder(32768);
                                // Confirms the new file sits at exactly the expected path, so a
                                // parent swapped for a link after RestoreDirectory is caught
                                // before any bytes are written.
                                if (GetFinalPathNameByHandle(stream.SafeFileHandle, finalName, (uint)finalName.Capacity, 0) == 0 ||
                                    !string.Equals(finalName.ToString(), @"\\?\" + expected, StringComparison.OrdinalIgnoreCase))
                                    throw new IOException("Restore parent identity changed");
                                file.Position = 0; file.CopyTo(stream); stream.Flush(true);
                                if (!string.Equals(Hash(stream), record.sha256, StringComparison.OrdinalIgnoreCase))
                                    throw new IOException("Restored bytes failed verification");
                            }
                            catch { try { DeletePinned(stream); } catch { } throw; }
                        }
                        // Vault payload and sidecar are marked for deletion only after the
                        // restored copy verifies; both go when their usings close. The returned
                        // path may carry the .restored suffix.
                        DeletePinned(file); DeletePinned(metaStream); return expected;
                    }
                }
            }
        }
    }
}
