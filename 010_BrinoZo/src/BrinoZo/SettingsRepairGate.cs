/*
 * Guards the machine policy file Settings.xml under the common application data folder with a
 * registry journal under HKLM that records how the file was put in place: migrated, freshly
 * installed, or repaired. ApplyReviewedRepair copies a hash-checked baseline, resets the folder's
 * ACLs and leaves the journal at RebootRequired. VerifyRepairAfterReboot completes it only after
 * the machine has restarted. RequireReady runs before elevated use of the policy path, and
 * RecordAuthorizedWrite refreshes the stored hash after such writes. The two check it against the
 * journal, starting a migration when no journal exists. Each journal write sets State before or
 * after the other values, so an interrupted run never looks finished.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace BrinoZo
{
    /// <summary>
    /// Holds no fields. All state lives in the registry journal and the policy folder, so each
    /// entry point re-reads and re-validates it.
    /// </summary>
    public static class SettingsRepairGate
    {
        /// <summary>
        /// Journal subkey, always opened through the 64-bit registry view so 32-bit and 64-bit
        /// callers share one key.
        /// </summary>
        const string Journal = @"SOFTWARE\CyleTix\SettingsAclMaintenance";
        /// <summary>
        /// Full path of the single policy file the gate protects. The directory holding it is also
        /// the root of the tree that Walk checks and repairs.
        /// </summary>
        static string PolicyPath { get { string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix"); return Path.Combine(root, "Settings.xml"); } }
        /// <summary>
        /// Checks before elevated use of the policy file. It returns quietly for callers that are
        /// neither LocalSystem nor Administrators, and for any other path. It throws when the
        /// journal is unsafe or not in a finished state.
        /// </summary>
        internal static void RequireReady(string path)
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                if (!id.IsSystem && !new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)) return;
            // GetFullPath resolves a relative path against the current directory before the
            // case-insensitive comparison, so "Settings.xml" only matches if that directory is the
            // policy folder.
            if (!String.Equals(Path.GetFullPath(path), PolicyPath, StringComparison.OrdinalIgnoreCase)) return;
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(Journal, false))
            {
                // A missing journal is treated as a pre-journal install and migrated on the spot.
                // An existing journal must have a safe ACL and a ready state. Migrated installs
                // must also still hash to the recorded ExpectedHash, while Complete installs get
                // no hash check here.
                if (key == null) { MigrateExistingInstallation(); return; }
                else { ValidateJournalAcl(key.GetAccessControl()); ValidateReadyState((string)key.GetValue("State"), (string)key.GetValue("Target"), (string)key.GetValue("PreparedBoot"), (string)key.GetValue("VerifiedBoot"), PolicyPath, (string)key.GetValue("Mode", "Repair")); if ((string)key.GetValue("State") == "Migrated") SettingsMigration.ValidateHash((string)key.GetValue("ExpectedHash"), SettingsMigration.Digest(path)); }
            }
        }
        /// <summary>
        /// Creates the journal for an install that has none, or re-validates one that already
        /// exists. A global mutex keeps concurrent setups from racing. On failure inside the
        /// migration callback, the half-written journal is deleted so a retry starts clean.
        /// </summary>
        public static void MigrateExistingInstallation()
        {
            bool system;
            // The caller's identity decides the owner of newly created journal keys: SYSTEM when
            // running as LocalSystem, otherwise Administrators.
            using (WindowsIdentity id = WindowsIdentity.GetCurrent()) { system = id.IsSystem; if (!system && !new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Settings migration requires elevated setup or the system service"); }
            using (Mutex mutex = new Mutex(false, @"Global\CyleTix-Settings-Migration"))
            {
                bool owned = false;
                // An abandoned mutex still transfers ownership, so it counts as acquired. After 60
                // seconds without it, setup fails instead of waiting. An existing journal makes
                // this an idempotent check. Otherwise the callback writes every value, flushes,
                // and only then sets State to Migrated. Boots are written equal because Migrated
                // mode accepts that.
                try { try { owned = mutex.WaitOne(60000); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("Another settings migration is active; retry setup after it completes"); using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) using (RegistryKey parent = root.CreateSubKey(@"SOFTWARE\CyleTix", RegistryKeyPermissionCheck.ReadWriteSubTree, JournalAcl(system))) { ValidateJournalAcl(parent.GetAccessControl(), true); using (RegistryKey key = parent.OpenSubKey("SettingsAclMaintenance")) { if (key != null) { ValidateJournalAcl(key.GetAccessControl()); ValidateReadyState((string)key.GetValue("State"), (string)key.GetValue("Target"), (string)key.GetValue("PreparedBoot"), (string)key.GetValue("VerifiedBoot"), PolicyPath, (string)key.GetValue("Mode")); if ((string)key.GetValue("State") == "Migrated") SettingsMigration.ValidateHash((string)key.GetValue("ExpectedHash"), SettingsMigration.Digest(PolicyPath)); SettingsMigration.Verify(Path.GetDirectoryName(PolicyPath)); return; } } string directory = Path.GetDirectoryName(PolicyPath); SettingsMigration.Run(directory, delegate(string digest) { try { using (RegistryKey key = parent.CreateSubKey("SettingsAclMaintenance", RegistryKeyPermissionCheck.ReadWriteSubTree, JournalAcl(system))) { ValidateJournalAcl(key.GetAccessControl()); string boot = BootIdentity(); key.SetValue("Mode", "Migrated"); key.SetValue("Target", PolicyPath); key.SetValue("PreparedBoot", boot); key.SetValue("VerifiedBoot", boot); key.SetValue("ExpectedHash", digest); key.Flush(); key.SetValue("State", "Migrated"); key.Flush(); ValidateReadyState((string)key.GetValue("State"), (string)key.GetValue("Target"), boot, boot, PolicyPath, "Migrated"); } } catch { parent.DeleteSubKeyTree("SettingsAclMaintenance", false); throw; } }, null, false); } }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Refreshes the journal's hash after an elevated caller has legitimately rewritten the
        /// policy file. Without this, the next RequireReady would reject the file for hash
        /// mismatch.
        /// </summary>
        internal static void RecordAuthorizedWrite(string path)
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent()) if (!id.IsSystem && !new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)) return;
            if (!String.Equals(Path.GetFullPath(path), PolicyPath, StringComparison.OrdinalIgnoreCase)) return;
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(Journal, true))
            {
                // Only Migrated journals store a live hash to refresh. Absent or other-state
                // journals are left untouched without error.
                if (key == null || (string)key.GetValue("State") != "Migrated") return;
                ValidateJournalAcl(key.GetAccessControl()); SettingsFileBoundary.RequirePrivilegedPolicyAcl(path, false, false);
                // The digest is taken only after the file ACL check passes, so an unprivileged
                // rewrite is not recorded as the new baseline.
                key.SetValue("ExpectedHash", SettingsMigration.Digest(path)); key.Flush();
            }
        }
        /// <summary>
        /// Accepts only a finished journal: State is Complete or Migrated, Target matches
        /// case-insensitively, both boot stamps are non-empty, and Mode is known. Repair
        /// additionally needs a reboot between prepare and verify. For example, Repair with
        /// PreparedBoot equal to VerifiedBoot throws, while Fresh with the same values passes.
        /// </summary>
        internal static void ValidateReadyState(string state, string target, string preparedBoot, string verifiedBoot, string expectedTarget, string mode = "Repair")
        {
            if ((state != "Complete" && state != "Migrated") || !String.Equals(target, expectedTarget, StringComparison.OrdinalIgnoreCase) || String.IsNullOrEmpty(preparedBoot) || String.IsNullOrEmpty(verifiedBoot) || (mode != "Repair" && mode != "Fresh" && mode != "Migrated") || (mode == "Repair" && preparedBoot == verifiedBoot))
                throw new UnauthorizedAccessException("Machine settings maintenance is incomplete; reviewed repair and reboot verification required");
        }
        /// <summary>
        /// Post-reboot check. The prepared boot stamp must differ from the current one, and both
        /// hashes must be 64-character hex strings that match ignoring case, since Hash emits
        /// uppercase.
        /// </summary>
        internal static void ValidateCompletion(string preparedBoot, string currentBoot, string expectedHash, string actualHash)
        {
            if (String.IsNullOrEmpty(preparedBoot) || String.IsNullOrEmpty(currentBoot) || preparedBoot == currentBoot) throw new UnauthorizedAccessException("Settings repair requires a different boot");
            if (!IsHash(expectedHash) || !IsHash(actualHash) || !String.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Reviewed settings baseline hash mismatch");
        }
        /// <summary>
        /// Exactly 64 hex characters, the length of a SHA-256 digest in hex. Null or shorter input
        /// is rejected instead of compared.
        /// </summary>
        private static bool IsHash(string value) { if (value == null || value.Length != 64) return false; foreach (char c in value) if (!Uri.IsHexDigit(c)) return false; return true; }
        /// <summary>
        /// Repair and verification run only as LocalSystem, and only while the BrinoZo service is
        /// stopped, so nothing else touches the policy folder meanwhile.
        /// </summary>
        private static void RequireMaintenanceIdentity()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                if (!id.IsSystem) throw new UnauthorizedAccessException("Settings maintenance requires LocalSystem");
            using (ServiceController controller = new ServiceController("BrinoZo"))
                if (controller.Status != ServiceControllerStatus.Stopped) throw new InvalidOperationException("BrinoZo must be stopped before maintenance");
        }
        /// <summary>
        /// Uses the WMI last boot time, converted to UTC round-trip text, as a per-boot identity.
        /// It changes with every restart and stays the same within one, which lets the journal
        /// prove a reboot happened.
        /// </summary>
        private static string BootIdentity()
        {
            using (System.Management.ManagementObjectSearcher search = new System.Management.ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
            using (System.Management.ManagementObjectCollection values = search.Get())
                foreach (System.Management.ManagementObject value in values) using (value) return System.Management.ManagementDateTimeConverter.ToDateTime((string)value["LastBootUpTime"]).ToUniversalTime().ToString("o");
            throw new InvalidOperationException("Boot identity unavailable");
        }
        /// <summary>
        /// Builds the journal key ACL. SYSTEM and Administrators get full control, and Users get
        /// ExecuteKey, which is read access. The owner is SYSTEM or Administrators depending on the
        /// caller.
        /// </summary>
        private static RegistrySecurity JournalAcl(bool systemOwner = true)
        {
            // Protected with inherited rules discarded, so grants from SOFTWARE above do not flow
            // into the journal.
            RegistrySecurity acl = new RegistrySecurity(); acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(new SecurityIdentifier(systemOwner ? "S-1-5-18" : "S-1-5-32-544"));
            foreach (string sid in new string[] { "S-1-5-18", "S-1-5-32-544" })
                acl.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(sid), RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier("S-1-5-32-545"), RegistryRights.ExecuteKey, AccessControlType.Allow));
            return acl;
        }
        /// <summary>
        /// Rejects a journal or parent key whose security could let anyone other than SYSTEM or
        /// Administrators change it. It checks for a missing DACL, an untrusted owner, and any
        /// allow rule, inherited ones included, that carries write, delete, permission or ownership
        /// rights.
        /// </summary>
        internal static void ValidateJournalAcl(RegistrySecurity acl, bool parentContainer = false)
        {
            System.Security.AccessControl.RawSecurityDescriptor sd = new System.Security.AccessControl.RawSecurityDescriptor(acl.GetSecurityDescriptorBinaryForm(), 0);
            // A security descriptor without a DACL grants everyone access, so the raw descriptor
            // is parsed to detect that case. The managed rule list alone would not show it.
            if (sd.DiscretionaryAcl == null || (sd.ControlFlags & System.Security.AccessControl.ControlFlags.DiscretionaryAclPresent) == 0) throw new UnauthorizedAccessException("Maintenance journal DACL missing");
            string owner = acl.GetOwner(typeof(SecurityIdentifier)).Value;
            if (owner != "S-1-5-18" && owner != "S-1-5-32-544") throw new UnauthorizedAccessException("Untrusted maintenance journal owner");
            const RegistryRights genericWrite = (RegistryRights)0x40000000;
            const RegistryRights genericAll = (RegistryRights)0x10000000;
            // Generic write and generic all are included because they map to write rights even
            // when specific registry bits are absent.
            const RegistryRights mutation = RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.Delete | RegistryRights.ChangePermissions | RegistryRights.TakeOwnership | genericWrite | genericAll;
            foreach (RegistryAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                // For the parent SOFTWARE\CyleTix key, inherit-only grants are ignored, since they
                // apply only to descendants. The journal itself uses a protected ACL and is
                // checked without that allowance.
                if (rule.AccessControlType == AccessControlType.Allow && (rule.RegistryRights & mutation) != 0 && (!parentContainer || (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0) && rule.IdentityReference.Value != "S-1-5-18" && rule.IdentityReference.Value != "S-1-5-32-544")
                    throw new UnauthorizedAccessException("Untrusted maintenance journal mutation grant");
            }
        }
        /// <summary>
        /// Uppercase hex SHA-256 of the exact bytes, with the dashes from BitConverter removed,
        /// giving 64 characters.
        /// </summary>
        private static string Hash(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", String.Empty); }
        /// <summary>
        /// Reads a candidate policy file after pinning its directory and file and checking both
        /// ACLs. It returns the raw bytes so the caller hashes exactly what was validated.
        /// installerTemplate relaxes the ACL rules for packaged media.
        /// </summary>
        private static byte[] ReadReviewedPolicy(string path, bool installerTemplate = false)
        {
            using (SettingsFileBoundary directory = SettingsFileBoundary.PinDirectory(Path.GetDirectoryName(path), false))
            {
                SettingsFileBoundary.RequirePrivilegedPolicyAcl(Path.GetDirectoryName(path), true, installerTemplate);
                directory.PinFile(path);
                SettingsFileBoundary.RequirePrivilegedPolicyAcl(path, false, installerTemplate);
                // Caps the file at 1 MiB (1048576 bytes) before reading it fully into memory. The
                // XML reader enforces the same character limit.
                if (new FileInfo(path).Length > 1048576) throw new IOException("Reviewed settings exceed policy budget");
                byte[] data = File.ReadAllBytes(path);
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 };
                // DTDs are prohibited and no resolver is set, so parsing loads no external
                // entities. The document must have a root element named "root".
                using (MemoryStream stream = new MemoryStream(data)) using (XmlReader reader = XmlReader.Create(stream, settings)) { XmlDocument document = new XmlDocument { XmlResolver = null }; document.Load(reader); if (document.DocumentElement == null || document.DocumentElement.Name != "root") throw new IOException("Reviewed settings root invalid"); }
                return data;
            }
        }
        /// <summary>
        /// Iterative depth-first pass over the policy folder. With apply set, it writes the policy
        /// ACL to every entry, or the private quarantine ACL inside the Quarantine subtree.
        /// Otherwise it only verifies those ACLs. Each entry is pinned while it is handled.
        /// </summary>
        private static void Walk(string directory, bool apply)
        {
            System.Collections.Generic.Stack<string> pending = new System.Collections.Generic.Stack<string>(); pending.Push(directory); int items = 0;
            while (pending.Count != 0) {
                // Stops after 50000 entries in total, so an oversized tree fails instead of
                // running unbounded.
                string current = pending.Pop(); if (++items > 50000) throw new IOException("Machine data maintenance budget exceeded");
                // Any reparse point, whether a junction or a symlink, fails the whole pass instead
                // of being skipped, so ACL work never follows a link out of the tree.
                FileAttributes attributes = File.GetAttributes(current); if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked machine data refused");
                bool isDirectory = (attributes & FileAttributes.Directory) != 0;
                // Directories are pinned themselves. Files are pinned through their parent
                // directory and then the file.
                using (SettingsFileBoundary parent = SettingsFileBoundary.PinDirectory(isDirectory ? current : Path.GetDirectoryName(current), isDirectory)) {
                    if (!isDirectory) parent.PinFile(current);
                    if (apply) {
                        string quarantineRoot = Path.Combine(Path.GetDirectoryName(PolicyPath), "Quarantine");
                        // Comparing against the root plus a separator matches Quarantine and its
                        // contents, but not a sibling such as QuarantineOld.
                        bool privateTree = String.Equals(current, quarantineRoot, StringComparison.OrdinalIgnoreCase) || current.StartsWith(quarantineRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                        FileSystemSecurity security = privateTree ? QuarantineFileBoundary.PrivateAcl(isDirectory) : SettingsFileBoundary.CreatePolicyAcl(isDirectory);
                        if (isDirectory) Directory.SetAccessControl(current, (DirectorySecurity)security); else File.SetAccessControl(current, (FileSecurity)security);
                    } else { SettingsFileBoundary.RequirePrivilegedPolicyAcl(current, isDirectory, false); string quarantineRoot = Path.Combine(Path.GetDirectoryName(PolicyPath), "Quarantine"); if (String.Equals(current, quarantineRoot, StringComparison.OrdinalIgnoreCase) || current.StartsWith(quarantineRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) QuarantineFileBoundary.RequirePrivate(current, isDirectory); }
                    // Children are enumerated only after the current directory's ACL has been set
                    // or checked.
                    if (isDirectory) foreach (string child in Directory.EnumerateFileSystemEntries(current)) pending.Push(child);
                }
            }
        }
        /// <summary>
        /// Replaces the policy file with a reviewed baseline from RepairStaging and resets the
        /// folder's ACLs. It leaves the journal at RebootRequired, so RequireReady rejects use
        /// until VerifyRepairAfterReboot has run after a restart.
        /// </summary>
        public static void ApplyReviewedRepair(string reviewedSettingsPath, string expectedSha256)
        {
            RequireMaintenanceIdentity();
            QuarantineFileBoundary.RequireTrustedExistingVault(Path.Combine(Path.GetDirectoryName(PolicyPath), "Quarantine"));
            string source = Path.GetFullPath(reviewedSettingsPath);
            string protectedRepairRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"CyleTix\RepairStaging") + Path.DirectorySeparatorChar;
            // The reviewed source must sit under Program Files\CyleTix\RepairStaging. The
            // trailing separator blocks sibling folders that share the same prefix.
            if (!source.StartsWith(protectedRepairRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("Reviewed baseline must be in protected product RepairStaging");
            var data = ReadReviewedPolicy(source);
            // The expected hash must be well-formed and match the bytes already read and
            // validated, not a second read of the file.
            if (!IsHash(expectedSha256) || !String.Equals(Hash(data), expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Reviewed baseline hash mismatch");
            string directory = Path.GetDirectoryName(PolicyPath); string staged = null;
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (RegistryKey parent = root.CreateSubKey(@"SOFTWARE\CyleTix", RegistryKeyPermissionCheck.ReadWriteSubTree)) {
                    ValidateJournalAcl(parent.GetAccessControl(), true);
                    using (RegistryKey key = parent.CreateSubKey("SettingsAclMaintenance", RegistryKeyPermissionCheck.ReadWriteSubTree, JournalAcl())) {
                        ValidateJournalAcl(key.GetAccessControl());
                        // State is set to Preparing and flushed before any other value changes, so
                        // a crash mid-update never leaves an earlier Complete state beside new
                        // values.
                        key.SetValue("State", "Preparing"); key.Flush();
                        // VerifiedBoot is cleared, and the current boot becomes PreparedBoot,
                        // which the verification after reboot must differ from.
                        key.SetValue("Mode", "Repair"); key.SetValue("Target", PolicyPath); key.SetValue("PreparedBoot", BootIdentity()); key.SetValue("ExpectedHash", expectedSha256); key.SetValue("VerifiedBoot", ""); key.Flush();
                        using (SettingsFileBoundary.PinDirectory(Path.GetDirectoryName(directory), false)) {
                            // The folder is created with the policy ACL when missing, and then the
                            // whole existing tree is re-stamped by Walk.
                            Directory.CreateDirectory(directory, (DirectorySecurity)SettingsFileBoundary.CreatePolicyAcl(true)); Walk(directory, true);
                            using (SettingsFileBoundary.PinDirectory(directory, false)) {
                                // The temporary file gets a fresh GUID name inside the policy
                                // folder and is opened with CreateNew, so a pre-existing file with
                                // that name fails instead of being reused.
                                staged = Path.Combine(directory, ".settings-" + Guid.NewGuid().ToString("N") + ".tmp");
                                // Data is flushed to disk before the file is swapped in, by
                                // replace or by move. Clearing staged marks success, so the
                                // finally block deletes the temp file only when something failed.
                                try { using (FileStream output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(data, 0, data.Length); output.Flush(true); } if (File.Exists(PolicyPath)) File.Replace(staged, PolicyPath, null); else File.Move(staged, PolicyPath); staged = null; } finally { if (staged != null) try { File.Delete(staged); } catch { } }
                            }
                            // Re-verifies every ACL after the write, including the new
                            // Settings.xml.
                            Walk(directory, false);
                        }
                        // Set last, once the file and ACLs are in place.
                        key.SetValue("State", "RebootRequired"); key.Flush();
                    }
                }
            }
        }
        /// <summary>
        /// Completes a repair on a later boot. It checks that the journal is a Repair awaiting
        /// reboot for this target, re-verifies the folder, and re-hashes the policy file against
        /// ExpectedHash.
        /// </summary>
        public static void VerifyRepairAfterReboot()
        {
            RequireMaintenanceIdentity();
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(Journal, true))
            {
                if (key == null) throw new InvalidOperationException("Settings repair journal absent");
                ValidateJournalAcl(key.GetAccessControl());
                if ((string)key.GetValue("State") != "RebootRequired" || (string)key.GetValue("Target") != PolicyPath || (string)key.GetValue("Mode") != "Repair") throw new InvalidOperationException("Settings repair journal state invalid");
                string boot = BootIdentity(); string directory = Path.GetDirectoryName(PolicyPath);
                // VerifiedBoot is written and flushed before State becomes Complete, so Complete
                // is never visible with an empty VerifiedBoot.
                using (SettingsFileBoundary.PinDirectory(directory, true)) { Walk(directory, false); var data = ReadReviewedPolicy(PolicyPath); ValidateCompletion((string)key.GetValue("PreparedBoot"), boot, (string)key.GetValue("ExpectedHash"), Hash(data)); key.SetValue("VerifiedBoot", boot); key.Flush(); key.SetValue("State", "Complete"); key.Flush(); }
            }
        }
        /// <summary>
        /// First-time setup that writes the packaged default policy. It refuses to run if a journal
        /// or policy file already exists, and requires a marker file inside the protected policy
        /// folder.
        /// </summary>
        public static void InitializeFreshInstallation(string expectedBaselineHash)
        {
            bool system;
            using (WindowsIdentity id = WindowsIdentity.GetCurrent()) { system = id.IsSystem; if (!system && !new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Fresh policy initialization requires an elevated installer"); }
            // Media root is two levels above the executing assembly. For example,
            // media\bin\BrinoZo.dll yields media\resources\policy\Settings.default.xml.
            string media = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)); string packaged = Path.Combine(media, "resources", "policy", "Settings.default.xml");
            byte[] data = ReadReviewedPolicy(packaged, true);
            if (!IsHash(expectedBaselineHash) || !String.Equals(Hash(data), expectedBaselineHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Installer policy baseline identity mismatch");
            string directory = Path.GetDirectoryName(PolicyPath);
            byte[] root = ReadReviewedPolicy(Path.Combine(directory, "fresh-policy-root.xml"));
            // The marker must match this exact text byte for byte, after passing the same ACL and
            // XML checks as any policy.
            if (Encoding.UTF8.GetString(root) != "<root><pair key=\"CYLETIX_FRESH_ROOT\" value=\"1\" /></root>") throw new UnauthorizedAccessException("Fresh protected root origin missing");
            using (SettingsFileBoundary.PinDirectory(directory, false)) {
             using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) using (RegistryKey parent = machine.CreateSubKey(@"SOFTWARE\CyleTix", RegistryKeyPermissionCheck.ReadWriteSubTree, JournalAcl(system))) {
                ValidateJournalAcl(parent.GetAccessControl(), true);
                using (RegistryKey old = parent.OpenSubKey("SettingsAclMaintenance")) if (old != null) throw new InvalidOperationException("Existing maintenance journal cannot be initialized as fresh");
                if (File.Exists(PolicyPath)) throw new InvalidOperationException("Existing machine policy cannot be initialized as fresh");
                Walk(directory, false);
                // State is set to InitializingFresh first. Fresh mode stores the same boot twice,
                // which ValidateReadyState accepts. The file is created with CreateNew and given
                // the policy ACL, with Administrators as owner when not running as SYSTEM. The ACL
                // is rechecked before State becomes Complete.
                using (RegistryKey key = parent.CreateSubKey("SettingsAclMaintenance", RegistryKeyPermissionCheck.ReadWriteSubTree, JournalAcl(system))) { ValidateJournalAcl(key.GetAccessControl()); key.SetValue("State", "InitializingFresh"); key.Flush(); key.SetValue("Mode", "Fresh"); key.SetValue("Target", PolicyPath); string fresh = BootIdentity(); key.SetValue("PreparedBoot", fresh); key.SetValue("VerifiedBoot", fresh); key.SetValue("ExpectedHash", expectedBaselineHash); key.Flush(); using (FileStream output = new FileStream(PolicyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(data, 0, data.Length); output.Flush(true); } FileSystemSecurity acl = SettingsFileBoundary.CreatePolicyAcl(false); if (!system) acl.SetOwner(new SecurityIdentifier("S-1-5-32-544")); File.SetAccessControl(PolicyPath, (FileSecurity)acl); SettingsFileBoundary.RequirePrivilegedPolicyAcl(PolicyPath, false, false); key.SetValue("State", "Complete"); key.Flush(); }
             }
            }
        }
    }
}
