/*
 * Migrates a machine-data folder to hardened ACLs and keeps a hash-checked backup of the selected
 * content. Run walks the tree once through Entries, pinning every folder and file and capturing
 * each original ACL. It then copies the selected content into a new timestamped folder under
 * Backup, reapplies policy or private ACLs, verifies them and checks that the content digest is
 * unchanged before calling commit. Any failure restores the captured ACLs and rethrows as
 * IOException. Pins are released in reverse order in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace BrinoZo {
    internal static class SettingsMigration {
        /// <summary>
        /// Returns the file's SHA-256 as 64 uppercase hex characters; BitConverter emits pairs like
        /// "3F-A0", and the dashes are removed.
        /// </summary>
        internal static string Digest(string path) {
            using (SHA256 sha=SHA256.Create()) using (var fs=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }
        /// <summary>
        /// Null, empty or non-64-character values are rejected before the case-insensitive
        /// comparison, so a truncated digest never matches. Only expected is then checked for hex
        /// characters, which also covers actual because the two are already equal ignoring case.
        /// </summary>
        internal static void ValidateHash(string expected, string actual) {
            if (string.IsNullOrEmpty(expected)||expected.Length!=64||string.IsNullOrEmpty(actual)||actual.Length!=64||!string.Equals(expected,actual,StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Machine settings hash mismatch; use reviewed operator repair to recover the preserved policy");
            foreach (char c in expected) if (!Uri.IsHexDigit(c)) throw new UnauthorizedAccessException("Machine settings digest is malformed; use reviewed operator repair");
        }
        /// <summary>
        /// True for root\Quarantine, root\Backup or anything below them. Appending the separator
        /// keeps a sibling such as root\BackupOld from matching.
        /// </summary>
        static bool PrivatePath(string root,string path) {
            foreach (var name in new[]{"Quarantine","Backup"}) { var p=Path.Combine(root,name); if (path.Equals(p,StringComparison.OrdinalIgnoreCase)||path.StartsWith(p+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) return true; }
            return false;
        }
        /// <summary>
        /// The owner becomes the built-in Administrators SID unless the process runs as
        /// LocalSystem, in which case it stays as the builder returned it.
        /// </summary>
        static FileSystemSecurity Descriptor(bool folder,bool privateData) {
            var acl=privateData?(FileSystemSecurity)QuarantineFileBoundary.PrivateAcl(folder):SettingsFileBoundary.CreatePolicyAcl(folder);
            using (var current=WindowsIdentity.GetCurrent()) if (!current.IsSystem) acl.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
            return acl;
        }
        static void Set(string path,bool folder,FileSystemSecurity acl) { if (folder) Directory.SetAccessControl(path,(DirectorySecurity)acl); else File.SetAccessControl(path,(FileSecurity)acl); }
        internal static void Verify(string root) { VerifyTree(root,false); }
        internal static void VerifyPrivateTree(string root) { VerifyTree(root,true); }
        /// <summary>
        /// Every entry must pass the policy ACL check. Private entries also need inheritance
        /// disabled and no Allow rule, explicit or inherited, for anyone but LocalSystem (S-1-5-18)
        /// or Administrators (S-1-5-32-544).
        /// </summary>
        static void VerifyTree(string root,bool privateTree) { foreach (var path in Entries(root)) { bool folder=Directory.Exists(path); FileSystemSecurity acl= folder?Directory.GetAccessControl(path):(FileSystemSecurity)File.GetAccessControl(path); SettingsFileBoundary.ValidatePolicyAcl(acl,false); if (privateTree||PrivatePath(root,path)) { CommonObjectSecurity pr= folder?Directory.GetAccessControl(path):(CommonObjectSecurity)File.GetAccessControl(path); if (!pr.AreAccessRulesProtected) throw new UnauthorizedAccessException("Private backup/vault inheritance is enabled"); foreach (FileSystemAccessRule r in pr.GetAccessRules(true,true,typeof(SecurityIdentifier))) if (r.AccessControlType==AccessControlType.Allow&&r.IdentityReference.Value!="S-1-5-18"&&r.IdentityReference.Value!="S-1-5-32-544") throw new UnauthorizedAccessException("Private backup/vault ACL read-back failed"); } } }
        /// <summary>
        /// This is a lazy depth-first walk, and each path is yielded before its children are
        /// pushed, so a folder always precedes its contents. The throw for a reparse point (the
        /// root included) or a 50,001st entry happens mid-enumeration, after earlier entries were
        /// already handed out.
        /// </summary>
        static IEnumerable<string> Entries(string root) { var pending=new Stack<string>(); pending.Push(root); int count=0; while(pending.Count!=0){var path=pending.Pop(); if(++count>50000 || (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked or oversized machine-data tree refused"); yield return path; if (Directory.Exists(path)) foreach (var child in Directory.GetFileSystemEntries(path)) pending.Push(child); } }
        /// <summary>
        /// Each file contributes "path|digest", and the lines are sorted case-insensitively and
        /// joined with newlines. Files a and b give the same result whatever order the walk
        /// returned them in, while editing or renaming either changes it.
        /// </summary>
        static string OriginalDigest(List<KeyValuePair<string,FileSystemSecurity>> originals) {
            var entries=new List<string>();
            foreach(var item in originals) if(!(item.Value is DirectorySecurity)) entries.Add(item.Key+"|"+Digest(item.Key));
            entries.Sort(StringComparer.OrdinalIgnoreCase);
            using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n",entries)))).Replace("-","");
        }
        internal static string Run(string root, Action<string> commit, Action<string> verify=null,bool privateTree=false) {
            // Outside a private tree Settings.xml is required, because its digest is the value
            // later checked and committed.
            var settings=Path.Combine(root,"Settings.xml"); if(!privateTree&&!File.Exists(settings)) throw new IOException("Existing machine data has no Settings.xml; recover the settings backup or use reviewed operator repair");
            var originals=new List<KeyValuePair<string,FileSystemSecurity>>(); var pinned=new List<SettingsFileBoundary>(); string backup=null;
            try {
                // A folder pins itself; a file pins its parent and then itself. The captured ACLs
                // are the source for rollback in the catch block.
                foreach (var path in Entries(root)) { bool folder=Directory.Exists(path); var directory=SettingsFileBoundary.PinDirectory(folder?path:Path.GetDirectoryName(path),folder); pinned.Add(directory); if(!folder) directory.PinFile(path); originals.Add(new KeyValuePair<string,FileSystemSecurity>(path,folder?(FileSystemSecurity)Directory.GetAccessControl(path):File.GetAccessControl(path))); }
                // CreateDirectory leaves an existing Backup folder as it is, so Set reapplies the
                // private ACL. The GUID suffix keeps two runs in the same second apart.
                string expected=privateTree?OriginalDigest(originals):Digest(settings); var backups=Path.Combine(root,"Backup"); Directory.CreateDirectory(backups,(DirectorySecurity)Descriptor(true,true)); pinned.Add(SettingsFileBoundary.PinDirectory(backups,false)); Set(backups,true,Descriptor(true,true)); backup=Path.Combine(backups,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));
                // Parents come before children in originals, so each destination folder exists
                // before its files are copied. A private tree skips the root and earlier backups;
                // otherwise only Settings.xml and the Quarantine subtree are copied. Each copy
                // refuses to overwrite and is hashed against its source.
                Directory.CreateDirectory(backup,(DirectorySecurity)Descriptor(true,true)); pinned.Add(SettingsFileBoundary.PinDirectory(backup,false)); foreach (var item in originals) { var relative=item.Key.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar); if(privateTree&&(relative.Length==0||relative.Equals("Backup",StringComparison.OrdinalIgnoreCase)||relative.StartsWith("Backup"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))) continue; if(!privateTree&&!relative.Equals("Settings.xml",StringComparison.OrdinalIgnoreCase)&&!relative.Equals("Quarantine",StringComparison.OrdinalIgnoreCase)&&!relative.StartsWith("Quarantine"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) continue; string destination=Path.Combine(backup,relative); if(item.Value is DirectorySecurity) Directory.CreateDirectory(destination,(DirectorySecurity)Descriptor(true,true)); else { File.Copy(item.Key,destination,false); Set(destination,false,Descriptor(false,true)); ValidateHash(Digest(item.Key),Digest(destination)); } }
                // ACLs are replaced only after the backup matches. Quarantine and Backup entries
                // get the private ACL even outside a private tree.
                if(!privateTree) ValidateHash(expected,Digest(Path.Combine(backup,"Settings.xml"))); foreach (var item in originals) Set(item.Key,item.Value is DirectorySecurity,Descriptor(item.Value is DirectorySecurity,privateTree||PrivatePath(root,item.Key)));
                // The digest is recomputed over the same captured path list, so files in the new
                // backup are not counted, and any content change aborts before commit runs. On
                // failure every captured ACL is rebuilt from its binary form, with owner and
                // group, and the backup folder is left in place.
                if(verify!=null) verify(root); else VerifyTree(root,privateTree); ValidateHash(expected,privateTree?OriginalDigest(originals):Digest(settings)); commit(expected); return backup;
            } catch (Exception ex) { bool restored=true; for(int i=0;i<originals.Count;i++){try{FileSystemSecurity acl= originals[i].Value is DirectorySecurity?new DirectorySecurity():(FileSystemSecurity)new FileSecurity(); acl.SetSecurityDescriptorBinaryForm(originals[i].Value.GetSecurityDescriptorBinaryForm(),AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group); Set(originals[i].Key,originals[i].Value is DirectorySecurity,acl);}catch{restored=false;}} throw new IOException("Settings migration failed; existing settings and quarantine bytes were not replaced. "+(restored?"Original ACLs restored. ":"ACL rollback incomplete; administrator recovery required. ")+"Check permissions and free space, then retry setup; preserved backup: "+(backup??"not created")+". Cause: "+ex.Message, ex); } finally { for(int i=pinned.Count-1;i>=0;i--) pinned[i].Dispose(); }
        }
    }
}
