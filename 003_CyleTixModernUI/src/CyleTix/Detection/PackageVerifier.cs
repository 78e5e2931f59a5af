/*
 * Checks signed detection definitions and runs YARA rules through external command-line tools.
 * PackageVerifier wraps a serialized DefinitionPackage in a signed envelope. On receipt, it checks
 * the ECDSA P-256 signature over the exact payload bytes before deserializing, then validates
 * ring, sequence, engine version, counts, licences and rule text. YaraProvider compiles source
 * rules once into a per-instance scratch directory and refuses a rule set that matches benign
 * fixtures. Every tool run first checks the binary against a pinned SHA-256 and enforces an output
 * cap and a deadline; Dispose deletes the scratch directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace CyleTix.Detection;
public static class PackageVerifier{
 /// <summary>
 /// Reads the embedded PEM resource afresh on every access rather than caching it.
 /// </summary>
 public static string TrustedPublicKey{get{using Stream s=typeof(PackageVerifier).Assembly.GetManifestResourceStream("CyleTix.Detection.trusted-public.pem")!;using StreamReader r=new(s);return r.ReadToEnd();}}
 public static byte[] Sign(DefinitionPackage package,ECDsa key){
  // Only the public parameters are exported here, just to confirm the key is on P-256 before
  // signing.
  var p=key.ExportParameters(false);if(p.Curve.Oid.Value!=ECCurve.NamedCurves.nistP256.Oid.Value)throw new InvalidDataException("P-256 required");
  var payload=DefinitionJson.Write(package);var env=new SignedEnvelope("ECDSA-P256-SHA256-P1363",Convert.ToBase64String(payload),Convert.ToBase64String(key.SignData(payload,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
  return DefinitionJson.Write(env);
 }
 /// <summary>
 /// The signature is checked over the raw payload bytes before they are deserialized, so unsigned
 /// JSON is never parsed as a package; Validate then runs on the parsed result.
 /// </summary>
 public static DefinitionPackage Verify(byte[] envelope,string publicKey,long installedSequence,Version engineVersion,DateTimeOffset now){
  var env=DefinitionJson.Read<SignedEnvelope>(envelope);if(env.Algorithm!="ECDSA-P256-SHA256-P1363")throw new InvalidDataException("Unsupported signature algorithm");
  var payload=Convert.FromBase64String(env.Payload);var signature=Convert.FromBase64String(env.Signature);
  using var key=ECDsa.Create();key.ImportFromPem(publicKey.AsSpan());var param=key.ExportParameters(false);
  // A P1363 P-256 signature is two 32-byte values, so any other length is rejected before
  // VerifyData.
  if(param.Curve.Oid.Value!=ECCurve.NamedCurves.nistP256.Oid.Value||signature.Length!=64||!key.VerifyData(payload,signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new InvalidDataException("Invalid definitions signature");
  var package=DefinitionJson.Read<DefinitionPackage>(payload);
  Validate(package,installedSequence,engineVersion,now);
return package;}
 public static void Validate(DefinitionPackage p,long installedSequence,Version engineVersion,DateTimeOffset now){
  if(p.Ring!="private"&&p.Ring!="canary"&&p.Ring!="stable")throw new InvalidDataException("Invalid definition ring");
  // Equal sequences are accepted, so reinstalling the same package passes. With installedSequence
  // 10, sequence 10 passes and 9 fails. RollbackTarget must lie in 0..Sequence-1.
  if((p.Schema!=1&&p.Schema!=2)||p.Sequence<=0||p.Sequence<installedSequence||p.RollbackTarget<0||p.RollbackTarget>=p.Sequence)throw new InvalidDataException("Schema, sequence or rollback target invalid");
  Text(p.Source);Text(p.Licence);if(!Version.TryParse(p.MinimumEngineVersion,out var minimum)||minimum>engineVersion)throw new InvalidDataException("Incompatible detection engine version");
  // Allows up to 50,000 hashes and 1024 rules, but rejects a package with neither.
  if(p.Hashes.Count>50_000||p.Rules.Count>1024||p.Hashes.Count+p.Rules.Count==0)throw new InvalidDataException("Invalid rule count");
  var ids=new HashSet<string>(StringComparer.Ordinal);var hashes=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Each revoked hash must be exactly 64 hex characters, and entries differing only by letter case
  // count as duplicates.
  if(p.RevokedHashes.Count>50_000||p.RevokedHashes.Any(h=>!Regex.IsMatch(h,@"\A[0-9a-fA-F]{64}\z"))||p.RevokedHashes.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=p.RevokedHashes.Count)throw new InvalidDataException("Invalid authenticated hash revocations");
  // The ids set is shared with the rule loop below, so a hash and a rule cannot reuse the same ID.
  // Only approved hashes first seen no later than the package creation time are accepted.
  foreach(var h in p.Hashes){ValidateIndicator(h);if(!ids.Add(h.Id)||!hashes.Add(h.Sha256)||h.Review!="approved"||h.FirstSeen>p.Created)throw new InvalidDataException("Unapproved or duplicate hash");}
  // A rule must be created no later than the package, expire strictly after creation and hold at
  // most 65,536 characters.
  foreach(var r in p.Rules){Id(r.Id);Text(r.Source);Licence(r.Licence);if(!ids.Add(r.Id)||r.Review!="approved"||r.Created>p.Created||r.Created>=r.Expires||r.Text.Length>65536)throw new InvalidDataException("Invalid source rule metadata");
   // Removes double-quoted strings (honouring backslash escapes), block comments and line
   // comments, so the keyword test below ignores words inside them.
   var lexical=Regex.Replace(r.Text,"\"(?:\\\\.|[^\"\\\\])*\"|/\\*[\\s\\S]*?\\*/|//[^\\r\\n]*","");
   // The rule-header count runs on the unstripped text and must be exactly one. The declared name
   // must equal r.Id and be followed by '{' or ':' (tags).
   if(Regex.IsMatch(lexical,@"\b(import|include|global|private)\b")||Regex.Matches(r.Text,@"(?m)^\s*rule\s+([A-Za-z_][A-Za-z0-9_]*)").Count!=1||!Regex.IsMatch(r.Text,@"\brule\s+"+Regex.Escape(r.Id)+@"\s*(\{|:)"))throw new InvalidDataException("Unsupported YARA source profile or rule ID mismatch");}}
 /// <summary>
 /// Unlike Validate, this accepts pending and rejected reviews, so it checks shape only, not
 /// approval.
 /// </summary>
 public static void ValidateIndicator(Indicator h){Id(h.Id);Text(h.Source);Licence(h.Licence);Text(h.RightsEvidence);if(!Regex.IsMatch(h.Sha256,@"\A[0-9a-fA-F]{64}\z")||h.FirstSeen>=h.Expires||h.Review is not("pending"or"approved"or"rejected"))throw new InvalidDataException("Malformed indicator");}
 /// <summary>
 /// Allows 1 to 128 characters, starting with a letter or underscore.
 /// </summary>
 static void Id(string value){if(!Regex.IsMatch(value,@"\A[A-Za-z_][A-Za-z0-9_]{0,127}\z"))throw new InvalidDataException("Malformed identifier");}
 static void Text(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>2048||value.Any(char.IsControl))throw new InvalidDataException("Missing or invalid metadata");}
 /// <summary>
 /// Any licence outside this fixed list is rejected.
 /// </summary>
 static void Licence(string value){if(value is not("CC0-1.0"or"Apache-2.0"or"BSD-3-Clause"or"BSD-2-Clause"or"Unlicense"or"MIT"or"CyleTix-Owned"or"Commercial-Agreement"))throw new InvalidDataException("Licence requires commercial rights review");}
}
public sealed record SourceRule(string Id,string Source,string Licence,DateTimeOffset Created,DateTimeOffset Expires,string Review,string Text);
public sealed class YaraProvider:IDisposable
{
 /// <summary>
 /// MaximumScanBytes is 32 MiB; _ids holds the rule IDs accepted from the scanner's output.
 /// </summary>
 readonly string _tools,_scratch,_compiled;readonly HashSet<string> _ids;public const long MaximumScanBytes=32L*1024*1024;public int TimeoutMilliseconds{get;}
 /// <summary>
 /// Appends a fixed attribution suffix for exactly one rule ID and returns every other ID
 /// unchanged.
 /// </summary>
 public string DescribeMatch(string id)=>id=="SIGNATURE_BASE_APT_MAL_RU_WIN_Snake_Malware_May23_1"?id+" [Matt Suiche (Magnet Forensics); DRL-1.1]":id;
 public YaraProvider(IEnumerable<SourceRule> rules,string toolsDirectory,string scratchRoot,int timeoutMilliseconds=2000)
 {
  // Accepts only 1 to 10,000 ms; the value is also passed to the scanner as whole seconds.
  if(timeoutMilliseconds<1||timeoutMilliseconds>10000)throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));TimeoutMilliseconds=timeoutMilliseconds;
  // A fresh GUID-named scratch directory keeps concurrent providers from sharing compiled rules or
  // temporary files.
  _tools=Path.GetFullPath(toolsDirectory);_scratch=Path.Combine(scratchRoot,"yara-"+Guid.NewGuid().ToString("N"));_compiled=Path.Combine(_scratch,"local.yarc");
  // Duplicate rule IDs collapse into one set entry, and ScanFile uses an empty set to mean that
  // there is nothing to scan.
  var list=rules.ToList();_ids=list.Select(r=>r.Id).ToHashSet(StringComparer.Ordinal);Directory.CreateDirectory(_scratch);
  try
  {
   // With no rules, nothing is compiled and the scratch directory stays empty.
   if(list.Count==0)return;
   // All rule texts are joined into one BOM-less UTF-8 file, and compilation gets a fixed
   // 60-second deadline.
   var source=Path.Combine(_scratch,"source.yar");File.WriteAllText(source,string.Join("\n\n",list.Select(r=>r.Text)),new UTF8Encoding(false));Run("yarac32.exe",new[]{"--fail-on-warnings",source,_compiled},60000);
   var fixture=Path.Combine(_scratch,"fixture.txt");
   // Any match against empty text, a short line or 1 MiB of 'a' rejects the whole rule set.
   foreach(var content in new[]{"","CyleTix benign preflight text\r\n",new string('a',1024*1024)}){File.WriteAllText(fixture,content);if(ScanFile(fixture).Count!=0)throw new InvalidDataException("YARA rule fails benign preflight");}
   File.Delete(fixture);
  }
  catch{Dispose();throw;}
 }
 /// <summary>
 /// Rounds the timeout up to whole seconds for -a: 2000 ms gives 2 and 2500 ms gives 3. Each output
 /// line must start with a known rule ID followed by a space, otherwise the whole scan fails.
 /// Repeated IDs are de-duplicated.
 /// </summary>
 public List<string> ScanFile(string path){if(_ids.Count==0)return new();path=Path.GetFullPath(path);if(new FileInfo(path).Length>MaximumScanBytes)throw new IOException("YARA file size limit exceeded; scan incomplete");var output=Run("yara32.exe",new[]{"-C","--fail-on-warnings","-a",Math.Max(1,(TimeoutMilliseconds+999)/1000).ToString(),_compiled,path},TimeoutMilliseconds);var matches=new List<string>();foreach(var line in output.Split('\n',StringSplitOptions.RemoveEmptyEntries)){var parsed=Regex.Match(line,@"^([A-Za-z_][A-Za-z0-9_]*) ");if(!parsed.Success||!_ids.Contains(parsed.Groups[1].Value))throw new InvalidDataException("Unexpected YARA output");matches.Add(parsed.Groups[1].Value);}return matches.Distinct().ToList();}
 /// <summary>
 /// Copies the stream to a uniquely named scratch file opened with FileShare.None. While scanning,
 /// it holds a read handle that only allows other readers, so writers are kept out. The copy is
 /// deleted even when the scan throws.
 /// </summary>
 public List<string> ScanOpenFile(Stream input){if(_ids.Count==0)return[];if(input.Length>MaximumScanBytes)throw new IOException("YARA snapshot size limit exceeded");string copy=Path.Combine(_scratch,"scan-"+Guid.NewGuid().ToString("N"));try{input.Position=0;using(var output=new FileStream(copy,FileMode.CreateNew,FileAccess.Write,FileShare.None))input.CopyTo(output);using var fixedSnapshot=new FileStream(copy,FileMode.Open,FileAccess.Read,FileShare.Read);return ScanFile(copy);}finally{File.Delete(copy);}}
 /// <summary>
 /// For a 64-bit caller, rewrites arguments under System32 to Sysnative. For example, with
 /// C:\Windows, C:\Windows\System32\x.dll becomes C:\Windows\Sysnative\x.dll; other arguments pass
 /// through unchanged.
 /// </summary>
 public static string NativeToolPath(string argument,bool parentIs64Bit,string windowsDirectory){string system32=Path.Combine(windowsDirectory,"System32")+Path.DirectorySeparatorChar;if(!parentIs64Bit||!argument.StartsWith(system32,StringComparison.OrdinalIgnoreCase))return argument;return Path.Combine(windowsDirectory,"Sysnative")+Path.DirectorySeparatorChar+argument[system32.Length..];}
 string Run(string fileName,IEnumerable<string> arguments,int deadline){
  string path=Path.Combine(_tools,fileName);
  string expected=fileName=="yarac32.exe" ? "93C43CB2E6E713DD19434021176EB182AF65C53B6D44D58FD4BB63987E5B46A8" : "AAA13179C1BBD68922DAEFB7F6D230B8340C2AFCC6F14687067F55ED26C47E1D";
  // The handle stays open until Run returns, and its FileShare.Read mode blocks writers while the
  // tool runs.
  using var binary=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);int originalLength=fileName=="yarac32.exe"?1609728:1664512;
  if(!MatchesPinnedTool(binary,expected,originalLength))throw new InvalidDataException("YARA tool integrity failure");
  // Hash the opened file and execute the same snapshot; restrictive sharing prevents swap.
  var info=new ProcessStartInfo(path){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=_scratch};foreach(var a in arguments)info.ArgumentList.Add(NativeToolPath(a,Environment.Is64BitProcess,Environment.GetFolderPath(Environment.SpecialFolder.Windows)));
  // Both pipes are drained before waiting, so a full pipe cannot stall the child. On timeout, the
  // whole process tree is killed and reader errors are ignored. Any non-zero exit code or any
  // stderr text rejects the run.
  using var p=Process.Start(info)??throw new IOException("YARA process failed to start");var stdout=ReadBounded(p.StandardOutput,p);var stderr=ReadBounded(p.StandardError,p);if(!p.WaitForExit(deadline)){p.Kill(true);p.WaitForExit();try{Task.WhenAll(stdout,stderr).GetAwaiter().GetResult();}catch{}throw new TimeoutException("YARA deadline exceeded; scan incomplete");}Task.WhenAll(stdout,stderr).GetAwaiter().GetResult();if(p.ExitCode!=0||!string.IsNullOrWhiteSpace(stderr.Result))throw new InvalidDataException("YARA compile/scan rejected: "+stderr.Result.Trim());return stdout.Result;
 }
 static bool MatchesPinnedTool(FileStream binary,string expected,int originalLength)
 {
  // The file may be at most 1 MiB longer than the pinned length; the extra bytes are handled as a
  // trailing certificate below.
  if(binary.Length<originalLength||binary.Length>originalLength+1048576)return false;
  binary.Position=0;var bytes=new byte[originalLength];binary.ReadExactly(bytes);
  if(binary.Length!=originalLength)
  {
   // Under the PE format, the value at 0x3C plus 0x18 locates the optional header, and 0x10b marks
   // PE32.
   int optionalHeader=BitConverter.ToInt32(bytes,0x3C)+0x18;
   if(optionalHeader<64||optionalHeader>bytes.Length-0x88||BitConverter.ToUInt16(bytes,optionalHeader)!=0x10b)return false;
   // Offset 128 into the PE32 optional header is the certificate-table directory entry.
   int directory=optionalHeader+128;uint offset=BitConverter.ToUInt32(bytes,directory),size=BitConverter.ToUInt32(bytes,directory+4);
   // The certificate must start exactly at the pinned length and run to the end of the file.
   if(offset!=(uint)originalLength||size<8||(ulong)offset+size!=(ulong)binary.Length)return false;
   // Zeroes the checksum field and the certificate-table entry, which change when a certificate is
   // appended, so the hash matches the unsigned image.
   Array.Clear(bytes,optionalHeader+64,4);Array.Clear(bytes,directory,8);
  }
  return Convert.ToHexString(SHA256.HashData(bytes))==expected;
 }
 /// <summary>
 /// Once the output passes 65,536 characters, kills the process tree and fails instead of buffering
 /// more.
 /// </summary>
 static async Task<string> ReadBounded(StreamReader reader,Process process){var result=new StringBuilder();var buffer=new char[2048];while(await reader.ReadAsync(buffer)is int count and>0){if(result.Length+count>65536){try{process.Kill(true);}catch(InvalidOperationException){}throw new InvalidDataException("YARA output limit exceeded");}result.Append(buffer,0,count);}return result.ToString();}
 /// <summary>
 /// Deletes the scratch directory with everything in it, including compiled rules and leftover
 /// copies.
 /// </summary>
 public void Dispose(){if(Directory.Exists(_scratch))Directory.Delete(_scratch,true);}
}
