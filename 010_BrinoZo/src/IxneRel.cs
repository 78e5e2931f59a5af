/*
 * Elevated setup helper that picks one operation from its arguments and returns an exit code. It
 * returns 2 for unrecognized arguments, 5 for any thrown failure, 0 for success, and 10, 11 or 12
 * when a pause finds the task absent, enabled or disabled. Pause and restore hand off to
 * EnterpriseAgentMaintenance, and migration stops the BrinoZo service around
 * SettingsRepairGate.MigrateExistingInstallation. The data modes work on a CyleTix or
 * CyleTix-Enterprise root under the common application data folder. Prepare creates the root with
 * its descriptor supplied at creation and writes the marker file. Verify pins every object under
 * the root and checks ACLs and marker content.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.ServiceProcess;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;
using System.ComponentModel;
using CyleTix.Installation;

// Creates only an absent machine data root. Its owner and DACL are set by the create request
// itself, so they can never be replaced. Without elevation it creates no origin.
internal static class IxneRel {
    /// <summary>
    /// Verification compares the file text with this string exactly, so the writer stores it as
    /// UTF-8 without a byte order mark.
    /// </summary>
    internal const string Marker = "<root><pair key=\"CYLETIX_FRESH_ROOT\" value=\"1\" /></root>";
    [DllImport("kernel32.dll", EntryPoint="CreateDirectory", CharSet=CharSet.Unicode,
        SetLastError=true)]
    static extern bool CreateDirectory(string path, ref SecurityAttributes attributes);
    /// <summary>
    /// The layout matches the native security attributes record: its size, a raw pointer to a
    /// binary descriptor, and an inherit flag set to 0 here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SecurityAttributes { public int Length; public IntPtr Descriptor;
        public int Inherit; }
    static int Main(string[] args) {
        // Version 1.0.3.2 interface: two private hold modes for an otherwise closed sequence.
        bool hold = args.Length == 2 && args[0] == "--pause-enterprise-agent";
        bool resume = args.Length == 3 && args[0] == "--restore-enterprise-agent";
        if (!hold && !resume) {
        if (args.Length != 1 || (args[0] != "--migrate-existing-data"
                && args[0] != "--prepare-fresh-data"
                && args[0] != "--verify-fresh-data"
                && args[0] != "--prepare-enterprise-data"
                && args[0] != "--verify-enterprise-data")) return 2;
        }
        try {
            WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!wp.IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("Elevated installer required");
            if (hold) {
                // The returned object is not disposed, so the task stays disabled after exit until
                // a later restore run. The prior state is encoded as 10 for absent, 11 for enabled
                // and 12 for disabled.
                EnterpriseAgentMaintenance held = EnterpriseAgentMaintenance.Acquire(args[1]);
                return held.PriorState == "absent" ? 10 : (held.PriorState == "enabled" ? 11 : 12);
            }
            if (resume) {
                // args[1] is the executable path and args[2] the state text ("enabled", "disabled"
                // or "absent") that Restore checks.
                EnterpriseAgentMaintenance.Restore(args[1], args[2]); return 0;
            }
            if (args[0] == "--migrate-existing-data") {
                // stopped records whether this run stopped the service, so the catch block
                // restarts it only in that case.
                ServiceController agent = null; bool stopped = false;
                // Every service controller except the BrinoZo match is disposed at once; the name
                // match is exact and case-sensitive.
                foreach (ServiceController each in ServiceController.GetServices()) {
                    if (each.ServiceName == "BrinoZo") agent = each; else each.Dispose();
                }
                try {
                    if (agent != null && agent.Status != ServiceControllerStatus.Stopped) {
                        stopped = true;
                        agent.Stop();
                        // A timeout here throws into the catch block below, which restarts the
                        // service.
                        agent.WaitForStatus(ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(60));
                    }
                    BrinoZo.SettingsRepairGate.MigrateExistingInstallation();
                    return 0;
                }
                catch {
                    // Restart the service that was stopped here before reporting the failure.
                    if (stopped && agent != null) { try { agent.Start(); } catch { } }
                    throw;
                }
                finally { if (agent != null) agent.Dispose(); }
            }
            string common = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData);
            // Refuses the operation when the common data folder itself carries the reparse point
            // attribute.
            if ((File.GetAttributes(common) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked data parent refused");
            // Both --prepare-enterprise-data and --verify-enterprise-data select the
            // CyleTix-Enterprise root and its separate marker text.
            bool enterprise = args[0].Contains("enterprise");
            string root = Path.Combine(common,
                enterprise ? "CyleTix-Enterprise" : "CyleTix");
            string marker = enterprise
                ? "<root><pair key=\"CYLETIX_ENTERPRISE_FRESH_ROOT\" value=\"1\" /></root>"
                : Marker;
            if (args[0] == "--verify-enterprise-data") {
                // Reuse the closed SYSTEM verifier instead of duplicating its ACL policy.
                BrinoZo.SettingsMigration.Run(root, delegate(string digest) { }, null, true);
                return 0;
            }
            // Only --verify-fresh-data reaches this branch; the enterprise verify mode has already
            // returned.
            if (args[0].StartsWith("--verify-", StringComparison.Ordinal)) {
                // The root pin stays held for the whole verification and is released when the
                // using block ends.
                using (BrinoZo.SettingsFileBoundary rootPin =
                        BrinoZo.SettingsFileBoundary.PinDirectory(root)) {
                // A completed origin is protected/regular and retains the exact server ACL.
                if (!Directory.GetAccessControl(root).AreAccessRulesProtected)
                    throw new UnauthorizedAccessException("Fresh root must be protected");
                BrinoZo.SettingsFileBoundary.RequirePrivilegedPolicyAcl(root, true);
                string marked = Path.Combine(root, "fresh-policy-root.xml");
                // The pinned marker, with its exact content and a privileged ACL, proves this
                // origin; an existing Settings.xml means it is not a fresh one.
                rootPin.PinFile(marked);
                BrinoZo.SettingsFileBoundary.RequirePrivilegedPolicyAcl(marked, false);
                // The 1024-byte size check runs before the text is read; for the fresh root, an
                // existing Settings.xml also refuses.
                if (new FileInfo(marked).Length > 1024 || File.ReadAllText(marked) != marker
                        || (!enterprise && File.Exists(Path.Combine(root, "Settings.xml"))))
                    throw new UnauthorizedAccessException("Not an incomplete fresh origin");
                // Reads the 64-bit registry view. Only the fresh mode refuses when the maintenance
                // key exists; the enterprise mode ignores it.
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                        RegistryView.Registry64))
                using (RegistryKey maint = machine.OpenSubKey(
                        "SOFTWARE\\CyleTix\\SettingsAclMaintenance")) {
                    if (!enterprise && maint != null)
                        throw new UnauthorizedAccessException(
                            "Existing journal requires maintenance");
                }
                // Every object under the root must be pinned and carry a privileged policy ACL.
                Stack<string> walk = new Stack<string>(); walk.Push(root); int visited = 0;
                while (walk.Count > 0) {
                    string item = walk.Pop();
                    if (++visited > 50000)
                        throw new IOException("Fresh retry budget exceeded");
                    // Each item is pinned again from the drive root down: a directory directly, a
                    // file through its parent and then PinFile.
                    bool directory = (File.GetAttributes(item) & FileAttributes.Directory) != 0;
                    using (BrinoZo.SettingsFileBoundary pin =
                            BrinoZo.SettingsFileBoundary.PinDirectory(directory
                                ? item : Path.GetDirectoryName(item))) {
                        if (!directory) pin.PinFile(item);
                        BrinoZo.SettingsFileBoundary.RequirePrivilegedPolicyAcl(
                            item, directory);
                        if (enterprise) {
                            // Enterprise data grants access only to SYSTEM and Administrators.
                            FileSystemSecurity current = directory
                                ? (FileSystemSecurity)Directory.GetAccessControl(item)
                                : new FileInfo(item).GetAccessControl();
                            // Inherited and explicit Allow rules are both checked, and only SYSTEM
                            // and Administrators may appear; Deny rules are not examined.
                            foreach (FileSystemAccessRule r in current.GetAccessRules(true, true,
                                    typeof(SecurityIdentifier))) {
                                if (r.AccessControlType == AccessControlType.Allow
                                        && r.IdentityReference.Value != "S-1-5-18"
                                        && r.IdentityReference.Value != "S-1-5-32-544")
                                    throw new UnauthorizedAccessException(
                                        "Enterprise private data is not private");
                            }
                        }
                        // Children are pushed while the current pin is held, and each child is
                        // pinned again when it is popped.
                        if (directory)
                            foreach (string child in Directory.EnumerateFileSystemEntries(item))
                                walk.Push(child);
                    }
                }
                } return 0;
            }
            // The descriptor is protected from inheritance and owned by Administrators; Users get
            // read access only in the fresh mode.
            DirectorySecurity acl = new DirectorySecurity();
            acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
            // Enterprise private data is exactly the production LeastPrivilegeDacl (SDDL-
            // equivalent): SYSTEM+Administrators, no members. AddAccessRule and OICI yield
            // (OI)(CI) ACE flags directly, never (CI)-only root entries.
            string[] grants = enterprise ? new[] { "S-1-5-18", "S-1-5-32-544" }
                : new[] { "S-1-5-18", "S-1-5-32-544", "S-1-5-32-545" };
            foreach (string grant in grants) acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(grant), grant == "S-1-5-32-545" ? FileSystemRights.ReadAndExecute
                    : FileSystemRights.FullControl, InheritanceFlags.ContainerInherit
                    | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
            // The binary descriptor is copied into unmanaged memory because the native record
            // holds a raw pointer. The memory is freed once CreateDirectory returns, whether it
            // succeeded or not.
            byte[] descriptor = acl.GetSecurityDescriptorBinaryForm();
            IntPtr native = Marshal.AllocHGlobal(descriptor.Length);
            try {
                Marshal.Copy(descriptor, 0, native, descriptor.Length);
                SecurityAttributes attrs = new SecurityAttributes {
                    Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                    Descriptor = native, Inherit = 0 };
                // Fails when the root already exists, and the error code from the native call is
                // kept in the exception.
                if (!CreateDirectory(root, ref attrs))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                        "Fresh data root creation refused");
            }
            finally { Marshal.FreeHGlobal(native); }
            string mark = Path.Combine(root, "fresh-policy-root.xml");
            // CreateNew fails if the marker already exists, FileShare.None blocks other opens
            // while writing, and Flush(true) forces the bytes to disk.
            using (FileStream writer = new FileStream(mark, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None)) {
                byte[] content = new UTF8Encoding(false).GetBytes(marker);
                writer.Write(content, 0, content.Length); writer.Flush(true);
            }
            // The state subdirectory is created with default security, so it takes its rules from
            // the root's inheritable grants.
            if (enterprise) Directory.CreateDirectory(Path.Combine(root, "state"));
            return 0;
        } catch (Exception x) {
            // Do not remove, alter, or reacquire the root here.
            Console.Error.WriteLine("Policy bootstrap failed: " + x.Message);
            // Only the exception message goes to standard error; a partly created root stays in
            // place, so a later prepare run fails at CreateDirectory.
            return 5;
        }
    }
}
