/*
 * Backs up a machine data tree and rewrites the access rules on every entry, undoing the rule
 * changes if any step fails. Run walks the tree once through Entries, pinning each folder and file
 * and capturing its descriptor. It then copies the selected content into a fresh generation folder
 * under Backup and hash-checks each copy. New descriptors are applied only after the backups pass,
 * then read back and the content digest recomputed before commit is called. Pins are released in
 * reverse order whether the run succeeds or fails.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
namespace BrinoZo
{
 internal static class SettingsMigration
 {
  /// <summary>
  /// Returns 64 uppercase hex characters, unlike the lowercase quarantine hashes; comparisons go
  /// through ValidateHash, which ignores case.
  /// </summary>
  internal static string Digest(string path) { using(SHA256 hash=SHA256.Create()){ using(FileStream f=File.OpenRead(path)){ return BitConverter.ToString(hash.ComputeHash(f)).Replace("-", String.Empty);}} }
  /// <summary>
  /// Both values must be 64 characters and equal ignoring case, and the expected one all hex; any
  /// failure is raised as an access error.
  /// </summary>
  internal static void ValidateHash(string expected, string actual) { if (String.IsNullOrEmpty(expected) || expected.Length != 64 || String.IsNullOrEmpty(actual) || actual.Length != 64 || !String.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Machine settings hash mismatch; use reviewed operator repair to recover the preserved policy"); foreach (char c in expected) if (!Uri.IsHexDigit(c)) throw new UnauthorizedAccessException("Machine settings digest is malformed; use reviewed operator repair"); }
  /// <summary>
  /// True for root\Quarantine, root\Backup or anything under them; "Backup2" misses because of the
  /// separator check.
  /// </summary>
  static bool PrivatePath(string root, string path) { foreach (string x in new[] { Path.Combine(root,"Quarantine"), Path.Combine(root,"Backup") }) if (path.Equals(x, StringComparison.OrdinalIgnoreCase) || path.StartsWith(x + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true; return false; }

  /// <summary>
  /// Picks the private or policy descriptor; when the process is not LocalSystem the owner is set
  /// to Administrators.
  /// </summary>
  static FileSystemSecurity Descriptor(bool folder, bool privateData) { FileSystemSecurity secure = privateData ? QuarantineFileBoundary.PrivateAcl(folder) : SettingsFileBoundary.CreatePolicyAcl(folder); using(WindowsIdentity id=WindowsIdentity.GetCurrent()) { if (!id.IsSystem) secure.SetOwner(new SecurityIdentifier("S-1-5-32-544")); } return secure; }
  static void Set(string path, bool folder, FileSystemSecurity acl) { if (folder) Directory.SetAccessControl(path,(DirectorySecurity)acl); else File.SetAccessControl(path,(FileSecurity)acl); }
  internal static void Verify(string root) { VerifyTree(root, false); }
  internal static void VerifyPrivateTree(string root) { VerifyTree(root, true); }
  /// <summary>
  /// Every entry must pass the shared policy check; entries in a private tree or under Backup or
  /// Quarantine also need protected rules granting Allow only to LocalSystem and Administrators.
  /// </summary>
  static void VerifyTree(string root, bool privateTree) { foreach (string path in Entries(root)) { bool folder=Directory.Exists(path); FileSystemSecurity secure=folder?(FileSystemSecurity)Directory.GetAccessControl(path):File.GetAccessControl(path); SettingsFileBoundary.ValidatePolicyAcl(secure,false); if (privateTree || PrivatePath(root,path)) { FileSystemSecurity privateAcl=folder?(FileSystemSecurity)Directory.GetAccessControl(path):File.GetAccessControl(path); if (!privateAcl.AreAccessRulesProtected) throw new UnauthorizedAccessException("Private backup/vault inheritance is enabled"); foreach (FileSystemAccessRule rule in privateAcl.GetAccessRules(true,true,typeof(SecurityIdentifier))) if (rule.AccessControlType==AccessControlType.Allow&&rule.IdentityReference.Value!="S-1-5-18"&&rule.IdentityReference.Value!="S-1-5-32-544") throw new UnauthorizedAccessException("Private backup/vault ACL read-back failed"); } } }
  /// <summary>
  /// Lazy depth-first walk that yields each folder before its children. A reparse point, the root
  /// included, or a 50001st entry throws, and because the iterator is lazy these errors surface
  /// inside the caller's loop.
  /// </summary>
  static IEnumerable<string> Entries(string root) { var stack=new Stack<string>(); stack.Push(root); int count=0; while(stack.Count>0){ string path=stack.Pop(); if (++count>50000 || (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked or oversized machine-data tree refused"); yield return path; if(Directory.Exists(path)) foreach(string child in Directory.GetFileSystemEntries(path)) stack.Push(child); } }

  /// <summary>
  /// Hashes each file as "path|digest", sorts the lines ignoring case and hashes them joined by
  /// newlines, so a changed byte or an added, removed or renamed file alters the result; folders
  /// are left out.
  /// </summary>
  static string OriginalDigest(List<KeyValuePair<string,FileSystemSecurity>> originals) { var files=new List<string>(); foreach (var original in originals) if (!(original.Value is DirectorySecurity)) files.Add(original.Key + "|" + Digest(original.Key)); files.Sort(StringComparer.OrdinalIgnoreCase); using(SHA256 hash=SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(String.Join("\n",files.ToArray())))).Replace("-",String.Empty); }

  internal static string Run(string root, Action<string> commit, Action<string> verify = null, bool privateTree = false)
  {
   string settings=Path.Combine(root,"Settings.xml");
   // A non-private tree must already hold Settings.xml, since its digest is the baseline.
   if (!privateTree && !File.Exists(settings)) throw new IOException("Existing machine data has no Settings.xml; recover the settings backup or use reviewed operator repair");
   var captured=new List<KeyValuePair<string,FileSystemSecurity>>();
   var pinned=new List<SettingsFileBoundary>();
   string generation=null;
   try
   {
    // Folders are pinned directly and files through their folder plus PinFile; every pin stays
    // held until the finally block.
    foreach(var path in Entries(root))
    {
     bool folder=Directory.Exists(path);
     pinned.Add(SettingsFileBoundary.PinDirectory(folder?path:Path.GetDirectoryName(path),folder));
     if(!folder)pinned[pinned.Count-1].PinFile(path);
     captured.Add(new KeyValuePair<string,FileSystemSecurity>(path,folder?(FileSystemSecurity)Directory.GetAccessControl(path):File.GetAccessControl(path)));
    }
    // Baseline taken before anything changes: the whole-tree digest for a private tree,
    // Settings.xml alone otherwise.
    string originalDigest=privateTree?OriginalDigest(captured):Digest(settings);
    string backup=Path.Combine(root,"Backup");
    // Backup gets the private descriptor at creation, and Set reapplies it because an existing
    // folder keeps its old one.
    Directory.CreateDirectory(backup,(DirectorySecurity)Descriptor(true,true));
    pinned.Add(SettingsFileBoundary.PinDirectory(backup,false));
    Set(backup,true,Descriptor(true,true));
    // UTC timestamp in yyyyMMdd-HHmmss form plus a GUID, so two runs in the same second still get
    // separate generations.
    generation=Path.Combine(backup,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(generation,(DirectorySecurity)Descriptor(true,true));
    pinned.Add(SettingsFileBoundary.PinDirectory(generation,false));
    foreach(var item in captured)
    {
     // For root "C:\D" and entry "C:\D\Quarantine\a", relative is "Quarantine\a"; the root itself
     // gives an empty string.
     string relative=item.Key.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);
     // A private tree copies everything except the root and the Backup subtree, which would
     // otherwise be copied into itself; other trees copy only Settings.xml and the Quarantine
     // subtree.
     if(privateTree)
     {
      if(relative.Length==0||relative.Equals("Backup",StringComparison.OrdinalIgnoreCase))continue;
      if(relative.StartsWith("Backup"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))continue;
     }
     else if(!relative.Equals("Settings.xml",StringComparison.OrdinalIgnoreCase)&&!relative.Equals("Quarantine",StringComparison.OrdinalIgnoreCase)&&!relative.StartsWith("Quarantine"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))continue;
     string target=Path.Combine(generation,relative);
     // Walk order puts folders before their contents, so each target folder exists before
     // File.Copy writes into it; copies never overwrite and are hash-checked against their source.
     if(item.Value is DirectorySecurity)Directory.CreateDirectory(target,(DirectorySecurity)Descriptor(true,true));
     else{File.Copy(item.Key,target,false);Set(target,false,Descriptor(false,true));ValidateHash(Digest(item.Key),Digest(target));}
    }
    if(!privateTree)ValidateHash(originalDigest,Digest(Path.Combine(generation,"Settings.xml")));
    // Live descriptors change only after every backup verified; private entries get the private
    // descriptor, the rest the policy one.
    foreach(var item in captured)Set(item.Key,item.Value is DirectorySecurity,Descriptor(item.Value is DirectorySecurity,privateTree||PrivatePath(root,item.Key)));
    if(verify!=null)verify(root);else VerifyTree(root,privateTree);
    // Recomputing the baseline catches content that changed while descriptors were being swapped.
    ValidateHash(originalDigest,privateTree?OriginalDigest(captured):Digest(settings));
    commit(originalDigest);
    return generation;
   }
   catch(Exception ex)
   {
    // Each captured descriptor's access rules, owner and group are written back from binary form;
    // one failure does not stop the rest but switches the message. The backup generation stays in
    // place and is named in the error.
    bool restoredAcl=true;
    for(int i=0;i<captured.Count;i++)
    {
     try
     {
      bool folder=captured[i].Value is DirectorySecurity;
      FileSystemSecurity restored=folder?(FileSystemSecurity)new DirectorySecurity():new FileSecurity();
      restored.SetSecurityDescriptorBinaryForm(captured[i].Value.GetSecurityDescriptorBinaryForm(),AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group);
      Set(captured[i].Key,folder,restored);
     }catch{restoredAcl=false;}
    }
    throw new IOException("Settings migration failed; existing settings and quarantine bytes were not replaced. "+(restoredAcl?"Original ACLs restored. ":"ACL rollback incomplete; administrator recovery required. ")+"Check permissions and free space, then retry setup; preserved backup: "+(generation??"not created")+". Cause: "+ex.Message,ex);
   }
   finally{for(int i=pinned.Count-1;i>=0;i--)pinned[i].Dispose();}
  }
 }
}
