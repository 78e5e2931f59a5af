/*
 * Stores the scan schedule and last-run history as JSON files in a folder under the machine-wide
 * ProgramData directory. It also converts a schedule to and from a pipe-separated text payload.
 * Load and ParsePipePayload both clamp hour and minute, force days to seven entries, and replace
 * unknown scan types with Quick. On missing, empty or unreadable input they fall back to the
 * disabled default, so callers always get a usable config. SettingsFileBoundary opens a handle on
 * every directory from the drive root down to a given path, and optionally on a file, and holds
 * them all until disposal. It refuses reparse points, objects of the wrong kind and files with
 * more than one hard link. Its static helpers check for, or build, access lists that let only
 * SYSTEM and Administrators modify an object.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace BrinoZo
{
    /// <summary>
    /// File-backed scan schedule and run history under ProgramData\CyleTix.
    /// </summary>
    internal static class ScanScheduleStore
    {
        /// <summary>
        /// Recomputed on every access; every path below is built from it.
        /// </summary>
        public static string RootDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix"); }
        }
        public static string SchedulePath { get { return Path.Combine(RootDir, "scan-schedule.json"); } }
        public static string HistoryPath { get { return Path.Combine(RootDir, "scan-schedule-history.json"); } }
        public static string ExclusionsPath { get { return Path.Combine(RootDir, "scan-exclusions.json"); } }
        public static string InboxPath { get { return Path.Combine(RootDir, "ScanInbox"); } }

        /// <summary>
        /// A missing file, a null deserialization or any exception gives the disabled default, and
        /// exceptions are logged as warnings rather than thrown.
        /// </summary>
        public static ScanScheduleConfig Load()
        {
            try
            {
                if (!File.Exists(SchedulePath)) return ScanSchedulePolicy.DefaultDisabled();
                string json = File.ReadAllText(SchedulePath);
                var ser = new JavaScriptSerializer();
                var dto = ser.Deserialize<ScheduleDto>(json);
                if (dto == null) return ScanSchedulePolicy.DefaultDisabled();
                var cfg = new ScanScheduleConfig();
                cfg.Enabled = dto.enabled;
                // Example: a stored hour of 25 becomes 23 and a minute of -5 becomes 0.
                cfg.Hour = Clamp(dto.hour, 0, 23);
                cfg.Minute = Clamp(dto.minute, 0, 59);
                cfg.Days = NormalizeDays(dto.days);
                // An accepted type keeps its stored spelling, so " full " stays as written; an
                // unknown type such as "Deep" becomes Quick.
                cfg.ScanType = string.IsNullOrEmpty(dto.scanType) ? "Quick" : dto.scanType;
                if (!ScanSchedulePolicy.IsAllowedScanType(cfg.ScanType)) cfg.ScanType = "Quick";
                cfg.CustomPath = dto.customPath ?? "";
                cfg.TimeZoneId = dto.timeZoneId ?? ""; // empty = local PC time
                return cfg;
            }
            catch (Exception ex)
            {
                CSLog.addWarningLog("ScanScheduleStore.Load: " + ex.Message);
                return ScanSchedulePolicy.DefaultDisabled();
            }
        }

        /// <summary>
        /// Hour, minute and scan type are written as given; only Load clamps or replaces them when
        /// they are read back.
        /// </summary>
        public static bool Save(ScanScheduleConfig c)
        {
            try
            {
                if (c == null) return false;
                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(RootDir)) Directory.CreateDirectory(RootDir);
                var dto = new ScheduleDto();
                dto.enabled = c.Enabled;
                dto.hour = c.Hour;
                dto.minute = c.Minute;
                dto.days = NormalizeDays(c.Days);
                dto.scanType = c.ScanType ?? "Quick";
                dto.customPath = c.CustomPath ?? "";
                dto.timeZoneId = c.TimeZoneId ?? ""; // empty = local PC time
                // Round-trip "o" format keeps the full precision and kind of the time.
                dto.savedUtc = DateTime.UtcNow.ToString("o");
                var ser = new JavaScriptSerializer();
                // Replaces the whole file on each save; a failure part-way is caught and logged,
                // and false is returned.
                File.WriteAllText(SchedulePath, ser.Serialize(dto));
                return true;
            }
            catch (Exception ex)
            {
                CSLog.addWarningLog("ScanScheduleStore.Save: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue for a missing file, an empty or unparseable value, or any
        /// error, which Decide treats as never having run.
        /// </summary>
        public static DateTime GetLastRunLocal()
        {
            try
            {
                if (!File.Exists(HistoryPath)) return DateTime.MinValue;
                string json = File.ReadAllText(HistoryPath);
                var ser = new JavaScriptSerializer();
                var dto = ser.Deserialize<HistoryDto>(json);
                if (dto == null || string.IsNullOrEmpty(dto.lastRunLocal)) return DateTime.MinValue;
                DateTime parsed;
                if (DateTime.TryParse(dto.lastRunLocal, out parsed)) return parsed;
                return DateTime.MinValue;
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Failures are logged and swallowed, so the caller cannot tell whether history was
        /// written.
        /// </summary>
        public static void SetLastRunLocal(DateTime local, string result, int files, int threats)
        {
            try
            {
                if (!Directory.Exists(RootDir)) Directory.CreateDirectory(RootDir);
                var dto = new HistoryDto();
                dto.lastRunLocal = local.ToString("o");
                dto.lastResult = result ?? "";
                dto.files = files;
                dto.threats = threats;
                dto.savedUtc = DateTime.UtcNow.ToString("o");
                var ser = new JavaScriptSerializer();
                File.WriteAllText(HistoryPath, ser.Serialize(dto));
            }
            catch (Exception ex) { CSLog.addWarningLog("ScanScheduleStore.SetLastRun: " + ex.Message); }
        }

        /// <summary>
        /// Example: "1|07:30|0111110|Full|" gives enabled, 07:30, Monday to Friday, Full and an
        /// empty custom path. Fewer than four fields returns the disabled default, and TimeZoneId
        /// is never set from a payload, so it stays local time.
        /// </summary>
        public static ScanScheduleConfig ParsePipePayload(string payload)
        {
            // Format: enabled|HH:mm|sun..sat 7 chars|scanType|customPath
            ScanScheduleConfig cfg = ScanSchedulePolicy.DefaultDisabled();
            if (string.IsNullOrEmpty(payload)) return cfg;
            string[] parts = payload.Split(new char[] { '|' });
            if (parts.Length < 4) return cfg;

            cfg.Enabled = parts[0] == "1" || string.Equals(parts[0], "true", StringComparison.OrdinalIgnoreCase);

            // A time without a colon, such as "7", keeps 02:00; int.TryParse writes 0 on failure,
            // so "ab:30" becomes 00:30.
            string[] hm = parts[1].Split(new char[] { ':' });
            int h = 2, m = 0;
            if (hm.Length >= 2)
            {
                int.TryParse(hm[0], out h);
                int.TryParse(hm[1], out m);
            }
            cfg.Hour = Clamp(h, 0, 23);
            cfg.Minute = Clamp(m, 0, 59);

            cfg.Days = new bool[7];
            string days = parts[2] ?? "";
            // Index 0 is Sunday; '1', 'Y' or 'y' selects a day and any other character clears it.
            // A shorter string leaves the remaining days off, and extra characters are ignored.
            for (int i = 0; i < 7 && i < days.Length; i++)
            {
                cfg.Days[i] = days[i] == '1' || days[i] == 'Y' || days[i] == 'y';
            }

            // Not trimmed here, so an accepted type keeps any spaces it came with.
            cfg.ScanType = parts[3];
            if (!ScanSchedulePolicy.IsAllowedScanType(cfg.ScanType)) cfg.ScanType = "Quick";

            // The payload is split on every '|', so a custom path containing one keeps only the
            // part before it.
            if (parts.Length > 4) cfg.CustomPath = parts[4] ?? "";
            return cfg;
        }

        /// <summary>
        /// Inverse of ParsePipePayload: enabled, 7:05, Sunday only and Quick give
        /// "1|07:05|1000000|Quick|". The time zone is not included, so a round trip resets it to
        /// local time.
        /// </summary>
        public static string FormatPipePayload(ScanScheduleConfig c)
        {
            if (c == null) c = ScanSchedulePolicy.DefaultDisabled();
            var days = new StringBuilder(7);
            bool[] d = NormalizeDays(c.Days);
            for (int i = 0; i < 7; i++) days.Append(d[i] ? '1' : '0');
            return (c.Enabled ? "1" : "0") + "|"
                + c.Hour.ToString("00") + ":" + c.Minute.ToString("00") + "|"
                + days.ToString() + "|"
                + (c.ScanType ?? "Quick") + "|"
                + (c.CustomPath ?? "");
        }

        /// <summary>
        /// Always returns a fresh array of seven: null gives all false, a shorter array is padded
        /// with false, and a longer one is cut to its first seven entries.
        /// </summary>
        private static bool[] NormalizeDays(bool[] days)
        {
            bool[] d = new bool[7];
            if (days == null) return d;
            for (int i = 0; i < 7 && i < days.Length; i++) d[i] = days[i];
            return d;
        }

        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Field names are the JSON keys; keys missing from the file leave false, 0 or null, which
        /// Load then replaces with defaults.
        /// </summary>
        public class ScheduleDto
        {
            public bool enabled;
            public int hour;
            public int minute;
            public bool[] days;
            public string scanType;
            public string customPath;
            public string timeZoneId; // optional; empty = local PC time.
            public string savedUtc;
        }

        public class HistoryDto
        {
            public string lastRunLocal;
            public string lastResult;
            public int files;
            public int threats;
            public string savedUtc;
        }
    }

    internal sealed class SettingsFileBoundary : IDisposable
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Creation;
            public System.Runtime.InteropServices.ComTypes.FILETIME Access;
            public System.Runtime.InteropServices.ComTypes.FILETIME Write;
            public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);

        private readonly System.Collections.Generic.List<SafeFileHandle> handles = new System.Collections.Generic.List<SafeFileHandle>();
        /// <summary>
        /// Delete access is never shared, so the object cannot be deleted or renamed by others
        /// while the handle is held; with denyWriters the open fails if another handle already has
        /// write access, and later write opens are refused.
        /// </summary>
        private void Pin(string path, bool directory, bool denyWriters)
        {
            // FILE_READ_DATA; share read (+write unless denied); OPEN_EXISTING;
            // FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT.
            var handle = CreateFile(path, 1u, denyWriters ? 1u : 3u, IntPtr.Zero, 3u,
                0x02000000u | 0x00200000u, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                // The invalid handle is released before throwing, so only valid handles ever enter
                // the list.
                handle.Dispose();
                throw new IOException("Settings path cannot be pinned", new Win32Exception(error));
            }
            // Added before the identity checks, so a handle that then fails a check is still
            // released when the boundary is disposed.
            handles.Add(handle); // every resolved ancestor remains held until disposal
            FileInformation information;
            if (!GetFileInformationByHandle(handle, out information)) throw new IOException("Settings object identity unavailable");
            // 0x10 is FILE_ATTRIBUTE_DIRECTORY; the link-count rule applies to files only.
            bool isDirectory = (information.Attributes & 0x10u) != 0;
            // FILE_ATTRIBUTE_REPARSE_POINT | expected kind | exactly one hard link.
            if ((information.Attributes & 0x400u) != 0 || isDirectory != directory || (!directory && information.Links != 1))
                throw new IOException("Linked or unexpected settings object refused");
        }
        internal static SettingsFileBoundary PinDirectory(string path, bool denyLeafWriters = false)
        {
            var boundary = new SettingsFileBoundary();
            try
            {
                // GetFullPath resolves relative and ".." segments before any ancestor is opened.
                string full = Path.GetFullPath(path);
                // Protected machine roots are fixed local drives. Never probe
                // UNC, named stream or device paths.
                if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.IndexOf(':', 2) >= 0)
                    throw new IOException("Machine settings require a local regular path");
                var descriptors = new System.Collections.Generic.Stack<string>();
                // Example: "C:\ProgramData\App" pushes itself, "C:\ProgramData" and "C:\";
                // GetDirectoryName of the root returns null, which ends the loop, and popping then
                // opens the root first.
                for (string current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) descriptors.Push(current);
                while (descriptors.Count != 0)
                {
                    string pinned = descriptors.Pop();
                    // Writers are denied only on the last directory popped, the requested path
                    // itself.
                    boundary.Pin(pinned, true, denyLeafWriters && descriptors.Count == 0);
                }
                return boundary;
            }
            catch { boundary.Dispose(); throw; }
        }
        /// <summary>
        /// Adds a file to an existing boundary, always denying writers and requiring a single hard
        /// link.
        /// </summary>
        internal void PinFile(string path) { Pin(path, false, true); }
        /// <summary>
        /// Pins and at once releases, so it only throws when some ancestor fails the checks or the
        /// directory already has a writer.
        /// </summary>
        internal static void RejectExistingDirectoryWriters(string path) { using (PinDirectory(path, true)) { } }
        /// <summary>
        /// For a caller that is neither SYSTEM nor an administrator this returns without checking
        /// anything.
        /// </summary>
        internal static void RequirePrivilegedPolicyAcl(string path, bool directory, bool installerTemplate = false)
        {
            // A non-elevated process cannot prove privileged ancestors; only
            // SYSTEM and administrators validate the descriptor.
            using (var identity = WindowsIdentity.GetCurrent())
                if (!identity.IsSystem && !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return;
            var security = directory ? (FileSystemSecurity)Directory.GetAccessControl(path) : File.GetAccessControl(path);
            ValidatePolicyAcl(security, installerTemplate);
        }
        internal static void ValidatePolicyAcl(FileSystemSecurity acl, bool installerTemplate = false)
        {
            if (acl == null) throw new UnauthorizedAccessException("Machine policy descriptor missing");
            // The raw form exposes the control flags, which show whether a DACL is present.
            var raw = new RawSecurityDescriptor(acl.GetSecurityDescriptorBinaryForm(), 0);
            // A NULL DACL grants every principal complete access; an empty DACL grants
            // none. Neither is interchangeable with a validated protected machine DACL.
            if ((raw.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 || raw.DiscretionaryAcl == null)
                throw new UnauthorizedAccessException("Machine policy DACL missing");
            // The owner must be SYSTEM or BUILTIN\Administrators.
            if (!Trusted((SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier)))) throw new UnauthorizedAccessException("Machine policy owner is not privileged");
            // Both explicit and inherited rules are checked.
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                // WRITE_DAC | WRITE_OWNER | write data/EA | create descendants | generic
                // write/all are mutation; traverse/read remains compatible with normal users.
                const FileSystemRights mutation = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
                    | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories
                    | (FileSystemRights)0x40000000 /* GENERIC_WRITE */ | (FileSystemRights)0x10000000 /* GENERIC_ALL */;
                // Deny rules are ignored. An Allow rule holding any mutation right for another
                // principal throws; example: BUILTIN\Users with WriteData throws, but with
                // installerTemplate true the same grant passes if it is inherit-only or belongs to
                // the SID named here.
                if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & mutation) != 0
                    && !Trusted((SecurityIdentifier)rule.IdentityReference)
                    // Installer payloads tolerate inherit-only grants and the one
                    // service SID below; everything else is rejected.
                    && (!installerTemplate || ((rule.PropagationFlags & PropagationFlags.InheritOnly) == 0
                        && rule.IdentityReference.Value != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")))
                    throw new UnauthorizedAccessException("Machine policy has an untrusted mutation grant");
            }
        }
        /// <summary>
        /// Inherited rules are dropped, the owner is SYSTEM, and on directories the rules pass on
        /// to child folders and files. Its rules pass ValidatePolicyAcl, since ReadAndExecute holds
        /// no mutation right.
        /// </summary>
        internal static FileSystemSecurity CreatePolicyAcl(bool directory)
        {
            var system = new SecurityIdentifier("S-1-5-18"); // LocalSystem
            FileSystemSecurity acl = directory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
            acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(system);
            var inherit = directory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
            foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544", "S-1-5-32-545" })
            {
                // SYSTEM and Administrators get full control; BUILTIN\Users read and execute only.
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), sid == "S-1-5-32-545" ? FileSystemRights.ReadAndExecute : FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            }
            return acl;
        }
        /// <summary>
        /// Only LocalSystem and BUILTIN\Administrators count; null is never trusted.
        /// </summary>
        private static bool Trusted(SecurityIdentifier sid) { return sid != null && (sid.Value == "S-1-5-18" || sid.Value == "S-1-5-32-544"); }
        /// <summary>
        /// Released in reverse order of opening, leaf first and drive root last.
        /// </summary>
        public void Dispose() { for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose(); handles.Clear(); }
    }
}
