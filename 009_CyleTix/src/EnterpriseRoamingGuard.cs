/*
 * Guards the local policy store. It checks that a local authority file is not a link and can be
 * owned or written only by SYSTEM, Administrators or the current administrator. It locks a
 * directory down to Administrators and SYSTEM, and rewrites the ACL only when it differs. It
 * accepts signed policy envelopes only if they do not roll back a persisted anchor, and it writes
 * the anchor before saving the policy. Offline mode replays the saved envelope through the same
 * acceptance path.
 */
using System.Security.AccessControl;using System.Security.Principal;using System.Text.Json;using System.Text.Json.Nodes;using CyleTix.Enterprise;namespace CyleTix.EnterpriseSlice;
/// <summary>
/// The current user is trusted only when elevated into the Administrators role. Deny rules are
/// ignored, and every inherited or explicit Allow rule granting any listed write-like right must
/// belong to a trusted SID.
/// </summary>
internal static class EnterpriseRoamingGuard{ static int protectWrites; internal static void AssertAdminProvisionedFile(string path){ var f=new FileInfo(path); if((f.Attributes&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("linked local authority file"); using var id=WindowsIdentity.GetCurrent(); var trusted=new HashSet<string>{"S-1-5-18","S-1-5-32-544"}; if(new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)) trusted.Add(id.User!.Value); var acl=f.GetAccessControl(); if(!trusted.Contains(acl.GetOwner(typeof(SecurityIdentifier))!.Value)) throw new UnauthorizedAccessException("local authority file owner is not trusted"); foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier))){ if(rule.AccessControlType==AccessControlType.Allow && (rule.FileSystemRights&(FileSystemRights.CreateFiles|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership))!=0 && !trusted.Contains(rule.IdentityReference.Value)) throw new UnauthorizedAccessException("local authority file grants untrusted writes"); } }
 /// <summary>
 /// Every ancestor up to the root is checked for reparse points. When the ACL already matches,
 /// nothing is written, so ProtectWrites counts only real rewrites.
 /// </summary>
 internal static void Protect(string directory){ if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(); using var id=WindowsIdentity.GetCurrent(); if(!new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)&&!id.IsSystem) throw new UnauthorizedAccessException("machine policy requires administrator or SYSTEM"); Directory.CreateDirectory(directory); for(var cur=new DirectoryInfo(Path.GetFullPath(directory));cur!=null;cur=cur.Parent) if((cur.Attributes&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("reparse policy directory"); var d=new DirectoryInfo(directory); var actual=d.GetAccessControl(AccessControlSections.Access|AccessControlSections.Owner); if(ProtectedAclMatches(actual))return; d.SetAccessControl(DesiredProtectedAcl()); Interlocked.Increment(ref protectWrites);}
 internal static int ProtectWrites=>Volatile.Read(ref protectWrites);
 /// <summary>
 /// The ACL blocks inheritance from the parent, sets Administrators as owner, and gives
 /// Administrators and SYSTEM full control inherited by subfolders and files.
 /// </summary>
 internal static DirectorySecurity DesiredProtectedAcl(){ var acl=new DirectorySecurity(); acl.SetAccessRuleProtection(isProtected:true,preserveInheritance:false); var administrators=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null); acl.SetOwner(administrators); foreach(var sid in new[]{administrators,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)}) acl.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow)); return acl; }
 /// <summary>
 /// True only for exactly the shape DesiredProtectedAcl builds. For example, one extra Users read
 /// rule, an inherited rule, or missing SYSTEM returns false. Duplicate rules for the same SID
 /// still pass, because found is a set.
 /// </summary>
 internal static bool ProtectedAclMatches(DirectorySecurity actual){ if(!actual.AreAccessRulesProtected) return false; if(actual.GetOwner(typeof(SecurityIdentifier))?.Value!="S-1-5-32-544") return false; var found=new HashSet<string>(); foreach(FileSystemAccessRule rule in actual.GetAccessRules(true,true,typeof(SecurityIdentifier))){ var sid=rule.IdentityReference.Value; if(rule.IsInherited|| rule.AccessControlType!=AccessControlType.Allow || sid is not("S-1-5-32-544" or "S-1-5-18")) return false; if(rule.FileSystemRights!=FileSystemRights.FullControl || rule.PropagationFlags!=PropagationFlags.None || rule.InheritanceFlags!=(InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit)) return false; found.Add(sid); } return found.Count==2; }
 /// <summary>
 /// Rejects a tenant or device change, a lower revision or issue time, or a clock more than 30
 /// seconds behind the highest seen. It also rejects the same revision and issue time with a
 /// different payload hash. Example: with HighestClock 1000, clock 960 fails (990&lt;1000) and 975
 /// passes, but the stored value stays 1000 through Math.Max.
 /// </summary>
 internal static JsonNode Accept(string directory,JsonNode envelope,AgentConfig config,long clock){ var policy=EnterprisePolicyCache.Verify(envelope,config,clock); var anchorPath=Path.Combine(directory,"roaming-anchor.json"); var anchor=File.Exists(anchorPath)?JsonSerializer.Deserialize<Anchor>(File.ReadAllText(anchorPath))??throw new InvalidDataException("anchor"):null; var r=policy["revision"]!.GetValue<int>(); var issued=policy["issued"]!.GetValue<long>(); var hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(envelope["payload"]!.GetValue<string>()))); if(anchor is not null && (anchor.Tenant!=config.Tenant||anchor.Device!=config.Device||r<anchor.Revision||issued<anchor.Issued||clock+30<anchor.HighestClock||(r==anchor.Revision&&issued==anchor.Issued&&hash!=anchor.PolicyHash))) throw new InvalidDataException("roaming identity, clock or policy rollback"); EnterpriseAgent.Atomic(anchorPath,JsonSerializer.Serialize(new Anchor(config.Tenant,config.Device,r,issued,Math.Max(clock,anchor?.HighestClock??clock),hash))); EnterprisePolicyCache.Save(Path.Combine(directory,"signed-workspace-policy.json"),envelope,config,clock); return policy; }
 /// <summary>
 /// The saved envelope goes back through Accept with the current clock, so verification and
 /// rollback checks apply again and the anchor is rewritten.
 /// </summary>
 internal static JsonNode Offline(string directory,AgentConfig config,long clock){ if(!File.Exists(Path.Combine(directory,"roaming-anchor.json")))throw new InvalidDataException("offline anchor missing"); var envelope=JsonNode.Parse(File.ReadAllText(Path.Combine(directory,"signed-workspace-policy.json")))!; return Accept(directory,envelope,config,clock); }
 /// <summary>
 /// Persisted with System.Text.Json's default property names; HighestClock only ever grows.
 /// </summary>
 sealed record Anchor(string Tenant,string Device,int Revision,long Issued,long HighestClock,string PolicyHash);
}
