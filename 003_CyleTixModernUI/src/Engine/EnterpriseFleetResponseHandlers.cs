/*
 * Performs two remotely requested actions within local policy: moving one file into an encrypted
 * vault, and installing new definitions. Quarantine validates paths with RegularPath, then does
 * every later check, the capture and the deletion through one Win32 handle, so the file that is
 * verified is the file that is removed. UpdateDefinitions fetches a generation over the configured
 * transport and reloads it to confirm it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json; using System.Text.Json.Nodes; using System.Security.Cryptography; using System.Runtime.InteropServices; using CyleTix.Detection;
using Microsoft.Win32.SafeHandles; using System.Threading; using System.Threading.Tasks;
namespace CyleTix.ModernUI.Engine;

/// <summary> Controlled response only: exact SHA256 under a configured root, vault capture/readback before removal. </summary>
public static class EnterpriseFleetResponseHandlers
{
 [StructLayout(LayoutKind.Sequential)] private struct Info { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFile(string path,uint access,uint share,nint security,uint creation,uint flags,nint template);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle file,out Info info);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern uint GetFinalPathNameByHandle(SafeFileHandle file,StringBuilder path,uint length,uint flags);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetFileInformationByHandle(SafeFileHandle file,int type,ref int value,uint size);
 /// <summary>
 /// Relative and UNC paths are refused, and any colon after the drive root (as in C:\d\f.txt:s) is
 /// treated as an alternate stream. Each existing component from the path up to its root must not
 /// be a reparse point, so links cannot redirect a response.
 /// </summary>
 public static string RegularPath(string path) { if(!Path.IsPathFullyQualified(path)||path.StartsWith(@"\\",StringComparison.Ordinal))throw new InvalidDataException("Absolute local path required"); var full=Path.GetFullPath(path); if(full.Substring(Path.GetPathRoot(full)!.Length).Contains(':'))throw new InvalidDataException("Alternate stream refused"); for(string?cur=full;cur!=null;cur=Path.GetDirectoryName(cur)) if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Linked response path refused"); return full;
 }
 /// <summary>
 /// Root and protected folders get one trailing separator before the prefix test, so root C:\Data
 /// accepts C:\Data\a.exe but not C:\DataX\a.exe. The hash must be 64 hex characters, and targets
 /// inside the vault are refused.
 /// </summary>
 public static JsonObject Quarantine(JsonNode parameters,JsonNode localPolicy,string commandId)
 { var root=RegularPath(localPolicy["root"]!.GetValue<string>()).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var target=RegularPath(parameters["path"]!.GetValue<string>()); if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Outside locally authorized root"); foreach(var protectedRoot in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),AppContext.BaseDirectory,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"CyleTix-Enterprise")}) { if(string.IsNullOrWhiteSpace(protectedRoot))continue; var protectedPath=Path.GetFullPath(protectedRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; if(target.StartsWith(protectedPath,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("System and endpoint control files cannot be remote quarantine targets"); } var sha=parameters["sha256"]!.GetValue<string>(); if(sha.Length!=64||sha.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Expected SHA256 required"); var vault=RegularPath(localPolicy["quarantine_vault"]!.GetValue<string>()); if(target.StartsWith(vault.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Vault is not a response target");
  string vaultId; long bytes;
  // Opens the file for GENERIC_READ plus DELETE, sharing read only, and only if it already exists.
  // A reparse point is opened itself rather than followed, and other processes cannot write or
  // delete the file until this handle closes.
  using(var handle=CreateFile(target,0x80000000u|0x00010000u,1,nint.Zero,3,0x00200000u,nint.Zero))
  {
  using var stream=!handle.IsInvalid?new FileStream(handle,FileAccess.Read):throw new IOException("Exclusive response access unavailable");
  // Requires one hard link, no reparse attribute and at most 64 MiB. It then strips the \\?\
  // prefix from the path this handle actually resolves to and compares it with the validated
  // target, which catches a swap.
  if(!GetFileInformationByHandle(handle,out var info)||info.Links!=1||(info.Attributes&0x400)!=0||stream.Length>64u*1024u*1024u)throw new InvalidDataException("Regular single-link bounded file required"); var finalPath=new StringBuilder(32768);if(GetFinalPathNameByHandle(handle,finalPath,(uint)finalPath.Capacity,0)==0||!string.Equals(finalPath.ToString().Replace(@"\\?\",""),target,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Response target changed");
  var actual=Convert.ToHexString(SHA256.HashData(stream));if(!actual.Equals(sha,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Response hash mismatch");
  // Capture and readback happen while the handle still blocks writers. A null record, or a stored
  // hash that differs, throws with the source file still in place.
  var provider=new QuarantineVaultProvider(vault);var rec=provider.Quarantine(target,"Administrator requested quarantine","REMOTE",commandId)??throw new IOException("Encrypted capture failed; source preserved");
  if(!provider.ComputeStoredSha256(rec.Id).Equals(sha,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("Vault readback mismatch; source preserved");
  vaultId=rec.Id;bytes=rec.Size;
  // Class 4 sets the delete disposition, so removal happens when the handle closes at the end of
  // this block. The existence check after the block confirms it.
  var del=1;if(!SetFileInformationByHandle(handle,4,ref del,4))throw new IOException("Captured; immediate removal unavailable");
  }
  if(File.Exists(target))throw new IOException("Removal not confirmed");
  return new JsonObject{["vault_id"]=vaultId,["sha256"]=sha.ToLowerInvariant(),["bytes"]=bytes,["removed"]=true,["encrypted_capture_verified"]=true};
 }

  /// <summary>
  /// The transport defaults to online. Offline and relay read their source path or URI from the
  /// policy, and any other value throws.
  /// </summary>
  public static async Task<JsonObject> UpdateDefinitions(JsonNode localPolicy, CancellationToken ct = default)
  {
   var folder = RegularPath(localPolicy["definitions"]!.GetValue<string>());
   var mode = localPolicy["definitions_transport"]?.GetValue<string>() ?? "online";
   var version = mode switch
   {
    "offline" => await PavFeedClient.ImportAsync(folder, RegularPath(localPolicy["definitions_source"]!.GetValue<string>()), ct),
    "relay" => await PavFeedClient.UpdateFromRelayAsync(folder, new Uri(localPolicy["definitions_relay"]!.GetValue<string>()), ct),
    "online" => await PavFeedClient.UpdateAsync(folder, ct),
    _ => throw new InvalidDataException("Unknown locally configured definition transport")
   };
   // Readback: the applied generation must load through the same signed loader
   // scanning uses, and its reported version must equal what was applied.
   using var loader = CyleTixEngineHost.PavDatabaseLoader.Load(folder);
   // A different version or an empty database fails the update, even though the transport has
   // already written the files.
   if (loader.Version != version || loader.TotalRecords <= 0) throw new InvalidDataException("Applied generation readback failed");
   return new JsonObject{["version"]=version,["records"]=loader.TotalRecords,["transport"]=mode,["verified"]=true,["scope"]="Signed installed definition files verified; engine reload requires independent receipt"};
  }
}
