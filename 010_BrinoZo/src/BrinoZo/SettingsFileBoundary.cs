/*
 * Holds open handles on each level of a local settings path, so that no pinned object can be
 * renamed or removed while callers use it. It also checks that settings objects have an owner and
 * DACL that only SYSTEM and Administrators can change. PinDirectory walks down from the drive root
 * to the target, opening each level through Pin. Pin stores every handle before validating it, so
 * a failed check is still closed by Dispose. PinFile adds a file to an existing boundary, and
 * RejectExistingDirectoryWriters pins and then releases at once. ValidatePolicyAcl and
 * CreatePolicyAcl use the same Trusted test for SIDs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;

namespace BrinoZo {
// A held boundary for machine settings. Approved paths are opened into pinned handles;
// any link or unexpected object is refused at that handle.
sealed class SettingsFileBoundary : IDisposable {
    /// <summary>
    /// These masks are cast from raw values because FileSystemRights has no named members for them.
    /// </summary>
    const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
    const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
    /// <summary>
    /// The generic masks are included so that a grant letting its holder change content,
    /// attributes, permissions or ownership is caught, whether it is written as specific or generic
    /// rights.
    /// </summary>
    const FileSystemRights MutationRights = FileSystemRights.WriteData
        | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
        | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes
        | FileSystemRights.Delete | FileSystemRights.ChangePermissions
        | FileSystemRights.TakeOwnership | GenericWrite | GenericAll;
    /// <summary>
    /// The sequential layout matches the record that GetFileInformationByHandle fills; this class
    /// reads only Attributes and Links from it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FileInformation { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME
        Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links,
        IndexHigh, IndexLow; }
    /// <summary>
    /// SetLastError=true lets Pin read the Win32 error code after a failed open.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name,
        uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        out FileInformation information);
    readonly List<Microsoft.Win32.SafeHandles.SafeFileHandle> handles =
        new List<Microsoft.Win32.SafeHandles.SafeFileHandle>();
    /// <summary>
    /// Throws IOException when the object cannot be opened or fails an identity check; the
    /// exception message tells the two cases apart.
    /// </summary>
    void Pin(string path, bool directory, bool denyWriters) {
        // A deny-write pin shares reading only, any other pin reading and writing; delete
        // sharing is never granted, so a pinned object cannot be renamed or removed.
        var handle = CreateFile(path, 0x00000001u, denyWriters ? 1u : 3u, IntPtr.Zero,
            3u, 0x02000000u | 0x00200000u, IntPtr.Zero);
        if (handle.IsInvalid) {
            // The error code is read before Dispose, so the inner Win32Exception reports the
            // failure from CreateFile.
            int error = Marshal.GetLastWin32Error();
            handle.Dispose(); throw new IOException("Settings path cannot be pinned",
                new System.ComponentModel.Win32Exception(error));
        }
        // The handle is added before the identity checks, so when a check throws, the owner's
        // Dispose still closes it.
        handles.Add(handle);
        FileInformation information;
        if (!GetFileInformationByHandle(handle, out information))
            throw new IOException("Settings object identity unavailable");
        bool isDirectory = (information.Attributes & 0x10u) != 0;
        // Refused when the 0x400 attribute bit is set, when the directory bit differs from what
        // the caller expects, or when a file's Links count is anything but 1 (a file with Links =
        // 2 throws).
        if ((information.Attributes & 0x400u) != 0 || isDirectory != directory
                || (!directory && information.Links != 1u))
            throw new IOException("Linked or unexpected settings object refused");
    }
    internal static SettingsFileBoundary PinDirectory(string path, bool denyLeafWriters = false) {
        SettingsFileBoundary result = new SettingsFileBoundary();
        // On any failure the partly built boundary is disposed before the rethrow, so no pins are
        // left open.
        try {
            string full = Path.GetFullPath(path);
            // The colon search starts at index 2, so the drive colon in "C:\x" passes, while
            // "C:\x:y" or a path starting with \\ is refused.
            if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.IndexOf(':', 2) >= 0)
                throw new IOException("Machine settings require a local regular path");
            Stack<string> chain = new Stack<string>();
            // For "C:\ProgramData\CyleTix" the stack receives the target, then "C:\ProgramData",
            // then "C:\", and the loop stops when GetDirectoryName returns null; popping then pins
            // each parent before its child.
            for (string item = full; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
                chain.Push(item);
            while (chain.Count != 0) {
                string item = chain.Pop();
                // An empty stack after a pop means this item is the target itself, so only the
                // deepest directory can get the deny-write pin.
                result.Pin(item, true, denyLeafWriters && chain.Count == 0);
            }
            return result;
        }
        catch { result.Dispose(); throw; }
    }
    /// <summary>
    /// The file pin always refuses write sharing and joins the same handle list, so the boundary's
    /// Dispose releases it.
    /// </summary>
    internal void PinFile(string path) { Pin(path, false, true); }
    internal static void RejectExistingDirectoryWriters(string path) {
        // Succeeds only if the leaf directory can be opened while refusing write sharing; an
        // existing open with write access makes Pin throw. All pins are released right away.
        using (PinDirectory(path, true)) { }
    }
    /// <summary>
    /// Checks nothing and returns when the caller is neither SYSTEM nor an Administrator.
    /// </summary>
    internal static void RequirePrivilegedPolicyAcl(string path, bool directory,
            bool installerTemplate = false) {
        using (WindowsIdentity current = WindowsIdentity.GetCurrent()) {
            if (!current.IsSystem && !new WindowsPrincipal(current).IsInRole(
                    WindowsBuiltInRole.Administrator)) return;
        }
        FileSystemSecurity acl = directory ? (FileSystemSecurity)Directory.GetAccessControl(path)
            : File.GetAccessControl(path);
        ValidatePolicyAcl(acl, installerTemplate);
    }
    /// <summary>
    /// Requires a present, non-null DACL and a trusted owner. Any Allow rule that carries a
    /// mutation right must name a trusted SID. In installer template mode, inherit-only grants and
    /// grants to the one listed service SID are tolerated.
    /// </summary>
    internal static void ValidatePolicyAcl(FileSystemSecurity acl, bool installerTemplate = false) {
        if (acl == null) throw new UnauthorizedAccessException("Machine policy descriptor missing");
        RawSecurityDescriptor raw = new RawSecurityDescriptor(
            acl.GetSecurityDescriptorBinaryForm(), 0);
        if ((raw.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0
                || raw.DiscretionaryAcl == null)
            throw new UnauthorizedAccessException("Machine policy DACL missing");
        SecurityIdentifier owner = (SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier));
        if (!Trusted(owner)) throw new UnauthorizedAccessException(
            "Machine policy owner is not privileged");
        // Explicit and inherited rules are both checked, and Deny rules are ignored: Users with
        // ReadAndExecute passes, but Users with Modify (which includes WriteData) throws.
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
            if (rule.AccessControlType == AccessControlType.Allow
                    && (rule.FileSystemRights & MutationRights) != 0
                    && !Trusted((SecurityIdentifier)rule.IdentityReference)
                    && (!installerTemplate || ((rule.PropagationFlags
                            & PropagationFlags.InheritOnly) == 0
                        && rule.IdentityReference.Value
                            != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")))
                throw new UnauthorizedAccessException("Machine policy has an untrusted mutation grant");
        }
    }
    /// <summary>
    /// Builds a descriptor that blocks inheritance from parents without copying the inherited rules
    /// in. Directory grants pass down to child folders and files, while file grants carry no
    /// inheritance flags.
    /// </summary>
    internal static FileSystemSecurity CreatePolicyAcl(bool directory) {
        SecurityIdentifier system = new SecurityIdentifier("S-1-5-18");
        FileSystemSecurity acl = directory ? (FileSystemSecurity)new DirectorySecurity()
            : new FileSecurity();
        acl.SetAccessRuleProtection(true, false);
        acl.SetOwner(system);
        InheritanceFlags flags = directory ? InheritanceFlags.ContainerInherit
            | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
        // SYSTEM owns the object; SYSTEM and Administrators get full control, Users read and execute.
        string[] grants = new[] { "S-1-5-18", "S-1-5-32-544", "S-1-5-32-545" };
        foreach (string grant in grants) acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(grant), grant == "S-1-5-32-545"
                ? FileSystemRights.ReadAndExecute : FileSystemRights.FullControl, flags,
            PropagationFlags.None, AccessControlType.Allow));
        return acl;
    }
    /// <summary>
    /// A null SID is never trusted; only SYSTEM and Administrators count.
    /// </summary>
    static bool Trusted(SecurityIdentifier sid) {
        return sid != null && (sid.Value == "S-1-5-18" || sid.Value == "S-1-5-32-544");
    }
    public void Dispose() {
        // Handles are closed deepest-first, and the list is cleared so a second Dispose does
        // nothing.
        for (int index = handles.Count - 1; index >= 0; index--) handles[index].Dispose();
        handles.Clear();
    }
}
}
