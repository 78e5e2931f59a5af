/*
 * Moves a local file into a private quarantine folder and later puts it back, acting on pinned
 * handles rather than names wherever a swap could matter. Capture and Restore both require the
 * LocalSystem identity and fully qualified local paths. While they work, they hold
 * SettingsFileBoundary pins on every directory involved. Files are opened through OpenPinned,
 * which rejects links and redirection, then copied and compared by SHA-256, and removed with
 * DeletePinned so the deletion lands on the exact object that was checked. A JSON sidecar next to
 * each .quar payload holds what Restore needs to verify the bytes and put them back.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace BrinoZo
{
 internal static class QuarantineFileBoundary
 {
  /// <summary>
  /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout, so the field order must stay as declared;
  /// OpenPinned reads only Attributes and Links from it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Information { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation; public System.Runtime.InteropServices.ComTypes.FILETIME Access; public System.Runtime.InteropServices.ComTypes.FILETIME Write; public uint Volume; public uint High; public uint Low; public uint Links; public uint IndexHigh; public uint IndexLow; }
  /// <summary>
  /// Payload for SetFileInformationByHandle, marshalled as a 4-byte Win32 BOOL, which is why
  /// DeletePinned sizes it with Marshal.SizeOf.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Disposition { [MarshalAs(UnmanagedType.Bool)] public bool Delete; }
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint mode,uint flags,IntPtr template);
  [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file,out Information info);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle file,StringBuilder name,uint size,uint flags);
  [DllImport("kernel32.dll",SetLastError=true)] private static extern bool SetFileInformationByHandle(SafeFileHandle file,int kind,ref Disposition info,uint size);
  /// <summary>
  /// Throws unless the process token is LocalSystem; Capture and Restore both call it before
  /// touching any path.
  /// </summary>
  static void RequireSystem(){using(WindowsIdentity id=WindowsIdentity.GetCurrent())if(!id.IsSystem)throw new UnauthorizedAccessException("Private quarantine requires LocalSystem");}
  static string Local(string path)
  {
   string full=Path.GetFullPath(path);
   // Rejects paths that begin with two backslashes and any colon after the drive letter. The
   // search starts at index 2, so "C:\q\a.exe" passes while "C:\q\a.exe:s" is refused. The
   // normalized result is what OpenPinned later compares with the handle's final path.
   if(full.StartsWith("\\\\",StringComparison.Ordinal)||full.IndexOf(':',2)>=0)throw new IOException("Local regular quarantine path required");
   return full;
  }
  /// <summary>
  /// Builds a descriptor with inheritance cut off and inherited entries discarded, owned by
  /// LocalSystem (S-1-5-18), granting Full Control only to LocalSystem and Administrators
  /// (S-1-5-32-544); directory versions pass the grants down to child folders and files.
  /// </summary>
  internal static FileSystemSecurity PrivateAcl(bool directory)
  {
   FileSystemSecurity secure=directory?(FileSystemSecurity)new DirectorySecurity():new FileSecurity();
   secure.SetAccessRuleProtection(true,false);
   secure.SetOwner(new SecurityIdentifier("S-1-5-18"));
   foreach(string sid in new[]{"S-1-5-18","S-1-5-32-544"})secure.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,directory?InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit:InheritanceFlags.None,PropagationFlags.None,AccessControlType.Allow));
   return secure;
  }
  /// <summary>
  /// Reads the live descriptor and throws unless it passes the shared policy check, has protected
  /// rules, is owned by LocalSystem or Administrators, and grants Allow to no other SID; inherited
  /// entries are scanned too, deny entries are not inspected.
  /// </summary>
  internal static void RequirePrivate(string path, bool directory)
  {
   FileSystemSecurity secure=directory?(FileSystemSecurity)Directory.GetAccessControl(path):File.GetAccessControl(path);
   SettingsFileBoundary.ValidatePolicyAcl(secure,false);
   if(!secure.AreAccessRulesProtected||(secure.GetOwner(typeof(SecurityIdentifier)).Value!="S-1-5-18"&&secure.GetOwner(typeof(SecurityIdentifier)).Value!="S-1-5-32-544"))throw new UnauthorizedAccessException("Private vault descriptor required");
   foreach(FileSystemAccessRule rule in secure.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&rule.IdentityReference.Value!="S-1-5-18"&&rule.IdentityReference.Value!="S-1-5-32-544")throw new UnauthorizedAccessException("Vault access is not private");
  }
  static FileStream OpenPinned(string path)
  {
   // Opens an existing object with read plus delete access, sharing only reading, and
   // FILE_FLAG_OPEN_REPARSE_POINT so a link is opened itself rather than followed.
   SafeFileHandle handle=CreateFile(path,0x80000000u|0x00010000u,1,IntPtr.Zero,3,0x00200000,IntPtr.Zero);
   if(handle.IsInvalid){int error=Marshal.GetLastWin32Error();handle.Dispose();throw new Win32Exception(error,"Quarantine identity cannot be pinned");}
   try
   {
    Information info; StringBuilder name=new StringBuilder(32768);
    // Refuses directories or reparse points, any file with more than one hard link, and any handle
    // whose final path is not exactly "\\?\" plus the requested path ignoring case; a junction in
    // a parent folder makes the two texts differ.
    if(!GetFileInformationByHandle(handle,out info)||(info.Attributes&0x0410)!=0||info.Links!=1||GetFinalPathNameByHandle(handle,name,(uint)name.Capacity,0)==0||!String.Equals(name.ToString(),"\\\\?\\"+path,StringComparison.OrdinalIgnoreCase))throw new IOException("Linked or redirected quarantine object refused");
    // The stream takes ownership of the handle; on any earlier failure the catch closes it before
    // rethrowing.
    return new FileStream(handle,FileAccess.Read,65536,false);
   }catch{handle.Dispose();throw;}
  }
  /// <summary>
  /// Marks the open object for delete via FileDispositionInfo (class 4), so the file goes when its
  /// last handle closes and a renamed-in replacement is not the one removed; needs the DELETE
  /// access OpenPinned requests.
  /// </summary>
  static void DeletePinned(FileStream file){Disposition d=new Disposition{Delete=true};if(!SetFileInformationByHandle(file.SafeFileHandle,4,ref d,(uint)Marshal.SizeOf(typeof(Disposition))))throw new Win32Exception(Marshal.GetLastWin32Error(),"Exact quarantine object deletion refused");}
  /// <summary>
  /// CreateNew fails if the name exists, no sharing is allowed, and the private descriptor is
  /// applied at creation instead of an inherited one.
  /// </summary>
  static FileStream CreatePrivateFile(string path) { return new FileStream(path,FileMode.CreateNew,FileSystemRights.ReadData|FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.ReadExtendedAttributes|FileSystemRights.WriteExtendedAttributes|FileSystemRights.ReadAttributes|FileSystemRights.WriteAttributes|FileSystemRights.ReadPermissions,FileShare.None,65536,FileOptions.None,(FileSecurity)PrivateAcl(false)); }
  /// <summary>
  /// Rewinds to the start and returns 64 lowercase hex characters, leaving the stream at its end;
  /// callers that copy afterwards must reset Position.
  /// </summary>
  static string Hash(Stream file){file.Position=0;using(SHA256 hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(file)).Replace("-",String.Empty).ToLowerInvariant();}
  /// <summary>
  /// Pins an existing folder, or recursively pins the parent, creates this level, pins it and
  /// releases the parent pin. For missing "C:\r\a" under existing "C:\r", C:\r is pinned, a is
  /// created and pinned, and only a's pin is returned. A path with no parent throws.
  /// </summary>
  static SettingsFileBoundary RestoreDirectory(string path) { if (Directory.Exists(path)) return SettingsFileBoundary.PinDirectory(path,false); string parent=Path.GetDirectoryName(path); if(String.IsNullOrEmpty(parent))throw new IOException("Restore volume unavailable"); using(RestoreDirectory(parent)){Directory.CreateDirectory(path);return SettingsFileBoundary.PinDirectory(path,false);} }
  internal static void RequireTrustedExistingVault(string vault)
  {
   // A missing or empty folder is accepted as is; only a vault that already holds entries must
   // prove every level private.
   if(!Directory.Exists(vault))return;
   using(SettingsFileBoundary.PinDirectory(vault,false))
   {
    string[] entries=Directory.GetFileSystemEntries(vault);
    if(entries.Length==0)return;
    RequirePrivate(vault,true);
    foreach(string child in entries)
    {
     // Any linked child fails the whole vault; folders are checked and recursed into, and files
     // must also pass OpenPinned's link and path checks, opened and closed at once.
     if((File.GetAttributes(child)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked legacy vault refused");
     if(Directory.Exists(child)){RequirePrivate(child,true);RequireTrustedExistingVault(child);}
     else{RequirePrivate(child,false);using(OpenPinned(child)){}}
    }
   }
  }
  internal static string Capture(string source, string vault, string detectionSource)
  {
   RequireSystem(); source=Local(source); vault=Local(vault);
   // A source inside the vault would be quarantined into itself; the separator suffix keeps
   // "C:\Vault2\x" from matching vault "C:\Vault".
   if(source.StartsWith(vault+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Recursive quarantine refused");
   // The vault's parent stays pinned while its descriptor is checked, so the folder holding the
   // vault cannot be replaced mid-capture.
   using(SettingsFileBoundary.PinDirectory(Path.GetDirectoryName(vault),false))
   {
    SettingsFileBoundary.RequirePrivilegedPolicyAcl(Path.GetDirectoryName(vault),true,false);
    // An existing vault keeps its current descriptor, so RequirePrivate reads it back rather than
    // relying on the creation call.
    Directory.CreateDirectory(vault,(DirectorySecurity)PrivateAcl(true));RequirePrivate(vault,true);
    using(SettingsFileBoundary.PinDirectory(vault,false))
    {
     // The source's folder is pinned and the source opened before copying; its read-only share
     // keeps others from writing or deleting it until the handle closes.
     using(SettingsFileBoundary.PinDirectory(Path.GetDirectoryName(source),false))
     using(FileStream sourceFile=OpenPinned(source))
     {
      // For source "a.exe" the payload becomes "a.exe.<32 hex>.quar" with sidecar "a.exe.<32
      // hex>.quar.meta.json"; the GUID keeps repeated captures of one name apart.
      string target=Path.Combine(vault,Path.GetFileName(source)+"."+Guid.NewGuid().ToString("N")+".quar"),meta=target+".meta.json"; bool committed=false;
      // The copy is flushed and hashed, and the source is re-hashed from its own handle; a
      // mismatch aborts. The sidecar records the copy's hash, with testOnly set only for
      // "QA_SYNTHETIC". Both outputs are re-checked as private before the source is marked for
      // delete, and committed turns true only after that; until then the finally block deletes
      // both outputs, ignoring errors.
      try{ string shaCopy; using(FileStream copy=CreatePrivateFile(target)){sourceFile.CopyTo(copy);copy.Flush(true);shaCopy=Hash(copy);if(shaCopy!=Hash(sourceFile))throw new IOException("Source changed during capture");} var m=new QuarantineMetadata{originalPath=source,detectionSource=detectionSource,sha256=shaCopy,quarantinedAt=DateTime.UtcNow.ToString("o"),testOnly=detectionSource=="QA_SYNTHETIC"}; byte[] data=new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(m)); using(FileStream metaFile=CreatePrivateFile(meta)){metaFile.Write(data,0,data.Length);metaFile.Flush(true);} RequirePrivate(target,false);RequirePrivate(meta,false);DeletePinned(sourceFile);committed=true;return target;}
      finally{if(!committed){try{File.Delete(meta);}catch{}try{File.Delete(target);}catch{}}}
     }
    }
   }
  }
  internal static string Restore(string vault, string name, Func<string,bool> protectedPath)
  {
   RequireSystem(); vault=Local(vault);
   // Only a bare leaf ending in .quar is accepted; "..\x.quar" fails because Path.GetFileName
   // reduces it to "x.quar".
   if(name!=Path.GetFileName(name)||!name.EndsWith(".quar",StringComparison.OrdinalIgnoreCase))throw new IOException("Vault leaf required");
   string item=Path.Combine(vault,name),meta=item+".meta.json"; QuarantineMetadata m;string target;
   using(SettingsFileBoundary.PinDirectory(vault,false))
   {
    // Vault, payload and sidecar must still carry the private descriptor before either file is
    // opened.
    RequirePrivate(vault,true);RequirePrivate(item,false);RequirePrivate(meta,false);
    using(FileStream metaFile=OpenPinned(meta))
    using(FileStream payload=OpenPinned(item))
    {
     // Sidecars over 64 KiB are refused before any reading.
     if(metaFile.Length>65536)throw new IOException("Quarantine metadata budget exceeded");
     // Strict UTF-8 throws on invalid bytes; leaveOpen keeps metaFile's handle alive so the
     // sidecar can later be deleted through it.
     using(StreamReader reader=new StreamReader(metaFile,new UTF8Encoding(false,true),false,4096,true))m=new JavaScriptSerializer().Deserialize<QuarantineMetadata>(reader.ReadToEnd());
     // The sidecar must parse and hold a 64-character hash equal, ignoring case, to the payload's
     // current hash.
     if(m==null||m.sha256==null||m.sha256.Length!=64||!String.Equals(Hash(payload),m.sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("Quarantine metadata or payload integrity invalid");
     // The recorded path is normalized through Local again and handed to the caller's
     // protectedPath check, which can veto it.
     target=Local(m.originalPath); if(protectedPath(target))throw new UnauthorizedAccessException("Protected restore destination refused");
     // Test-only items may only return below a QA folder under the PUBLIC directory, with a fixed
     // fallback when that variable is unset.
     if(m.testOnly){string root=Local(Path.Combine(Environment.GetEnvironmentVariable("PUBLIC")??"C:\\Users\\Public","CyleTix-QA"));if(!target.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException("QA restore outside isolated root refused");}
     // Missing parent folders are created, and the destination folder stays pinned for the write.
     using(RestoreDirectory(Path.GetDirectoryName(target)))
     {
      // An existing file is not overwritten; a ".restored.<32 hex>" suffix is added instead.
      if(File.Exists(target))target=target+".restored."+Guid.NewGuid().ToString("N");
      // CREATE_NEW (mode 1), no sharing, read, write and delete access, and the open-reparse-point
      // flag; a name that appeared since the check makes creation fail rather than being reused.
      using(SafeFileHandle parent=CreateFile(target,0xC0010000u,0,IntPtr.Zero,1,0x00200080,IntPtr.Zero))
      {
       if(parent.IsInvalid){int error=Marshal.GetLastWin32Error();parent.Dispose();throw new Win32Exception(error,"Fresh restore creation failed");}
       // The new file's final path must match the target before any bytes go in. The payload is
       // rewound because the earlier Hash left it at its end, and the copy is flushed and
       // re-hashed against the sidecar. Any failure marks the new file for delete and rethrows.
       using(FileStream restored=new FileStream(parent,FileAccess.ReadWrite,65536,false))
       {try{StringBuilder finalName=new StringBuilder(32768);if(GetFinalPathNameByHandle(restored.SafeFileHandle,finalName,(uint)finalName.Capacity,0)==0||!String.Equals(finalName.ToString(),"\\\\?\\"+target,StringComparison.OrdinalIgnoreCase))throw new IOException("Restore parent identity changed");payload.Position=0;payload.CopyTo(restored);restored.Flush(true);if(!String.Equals(Hash(restored),m.sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("Restored bytes failed verification");}catch{try{DeletePinned(restored);}catch{}throw;}}
      }
     }
     // Vault files are deleted through their pinned handles only after a verified restore; removal
     // completes when the using blocks close them.
     DeletePinned(payload);DeletePinned(metaFile);return target;
    }
   }
  }
 }
}
