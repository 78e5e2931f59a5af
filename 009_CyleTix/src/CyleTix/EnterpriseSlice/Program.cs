/*
 * Implements four agent tasks driven by signed policy or commands, plus two plain data types.
 * EnterpriseDlp maps a USB mode to two machine registry values, saving the values it first found
 * in the state directory so that "allow" can restore them. RecoveryQualification runs a
 * self-contained backup-and-restore drill on generated files and reports what it proved and what
 * it did not. SequentialPlaybook verifies every step before running any, runs them in order with a
 * journal per step, stops at the first failure and, if the host was left isolated, reruns the last
 * release step. ServiceBridge talks to two local named-pipe services, one to reload definitions
 * and one to read update status.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
namespace CyleTix.EnterpriseSlice;
static class EnterpriseDlp
{
 /// <summary>
 /// Both paths are under HKEY_LOCAL_MACHINE, opened through the 64-bit view below.
 /// </summary>
 private const string DenyKey="SOFTWARE\\Policies\\Microsoft\\Windows\\RemovableStorageDevices";
 private const string WriteKey="SYSTEM\\CurrentControlSet\\Control\\StorageDevicePolicies";
 /// <summary>
 /// Present false means the value did not exist; Value is then 0 and restoring it deletes the value
 /// instead of writing 0.
 /// </summary>
 private sealed record Previous(bool Present,int Value);
 /// <summary>
 /// Applies the signed policy's dlp.usb: "audit" changes nothing, "block" sets Deny_All for
 /// removable storage, "read-only" sets WriteProtect, "allow" puts both values back as they were
 /// before the first change (kept in dlp-previous.json). The receipt is the mode now in force.
 /// </summary>
 internal static Dictionary<string,string> Apply(JsonNode policy,string state)
 {
  // A missing dlp section or usb entry means "audit"; an entry that is not a string throws.
  string usb=policy["dlp"]?["usb"]?.GetValue<string>()??"audit";
  if(usb is not("audit"or"allow"or"read-only"or"block"))throw new InvalidDataException("DLP USB mode");
  if(usb!="audit")
  {
   string saved=Path.Combine(state,"dlp-previous.json");
   // The 64-bit view makes a 32-bit process read and write the same keys as a 64-bit one.
   using var machine=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64);
   // Only DWORD values count as present; a missing key, missing value or value of another type
   // reads as absent.
   Previous Read(string key,string name)=>machine.OpenSubKey(key)?.GetValue(name) is int v?new(true,v):new(false,0);
   void Write(string key,string name,Previous value){using var k=machine.CreateSubKey(key);if(value.Present)k.SetValue(name,value.Value,Microsoft.Win32.RegistryValueKind.DWord);else k.DeleteValue(name,false);}
   // The values found before the first change are kept once, so repeated applies never record an
   // enforced value as the one to go back to.
   if(!File.Exists(saved)&&usb!="allow")EnterpriseAgent.Atomic(saved,System.Text.Json.JsonSerializer.Serialize(new[]{Read(DenyKey,"Deny_All"),Read(WriteKey,"WriteProtect")}));
   // For "block" and "read-only" the saved file exists here because the step above just wrote it;
   // only "allow" without a saved file reads the current values, so they are written back
   // unchanged.
   var before=File.Exists(saved)?System.Text.Json.JsonSerializer.Deserialize<Previous[]>(File.ReadAllText(saved))!:new[]{Read(DenyKey,"Deny_All"),Read(WriteKey,"WriteProtect")};
   // Each mode sets only its own value and restores the other, so going from "block" to
   // "read-only" sets WriteProtect to 1 and returns Deny_All to its saved state.
   Write(DenyKey,"Deny_All",usb=="block"?new(true,1):before[0]);Write(WriteKey,"WriteProtect",usb=="read-only"?new(true,1):before[1]);
   // Removing the snapshot after "allow" lets the next enforcement capture a fresh baseline.
   if(usb=="allow"&&File.Exists(saved))File.Delete(saved);
  }
  return new Dictionary<string,string>{["dlp:usb"]=usb};
 }
}
static class RecoveryQualification
{
 internal static JsonNode Run(string state)
 {
  // Each run gets its own uniquely named directory under the state directory, and the method does
  // not delete it.
  string diagnostic=Path.Combine(Path.GetFullPath(state),"recovery-diagnostic-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(diagnostic);
  string scratch=Path.Combine(diagnostic,"scratch"),vault=Path.Combine(diagnostic,"vault"),restore=Path.Combine(diagnostic,"restore");Directory.CreateDirectory(scratch);Directory.CreateDirectory(vault);Directory.CreateDirectory(restore);
  // The sorted dictionary keeps serialization in key order, so the signed bytes are the same for
  // the same hashes.
  var authored=new Dictionary<string,string>{["ledger.csv"]="account,amount\nfixture,100\n",["document.txt"]="CyleTix harmless recovery qualification\n"};var hashes=new SortedDictionary<string,string>();
  foreach(var f in authored){File.WriteAllText(Path.Combine(scratch,f.Key),f.Value,new UTF8Encoding(false));File.Copy(Path.Combine(scratch,f.Key),Path.Combine(vault,f.Key));hashes[f.Key]=EnterpriseAgent.Hash(f.Value);}
  // The key is random and exists only for this run, so the signature proves consistency within the
  // drill, not across runs.
  byte[] canonical=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(hashes),key=RandomNumberGenerator.GetBytes(32);byte[] signature=HMACSHA256.HashData(key,canonical);
  // Only the scratch copy is damaged; the vault copy made above stays intact and is the restore
  // source.
  File.WriteAllText(Path.Combine(scratch,"ledger.csv"),"SIMULATED DAMAGE - scratch file only");
  bool damage=EnterpriseAgent.Hash(File.ReadAllText(Path.Combine(scratch,"ledger.csv")))!=hashes["ledger.csv"];
  bool authenticated=CryptographicOperations.FixedTimeEquals(signature,HMACSHA256.HashData(key,canonical));
  // Flipping one bit of the first byte must change the MAC; if it still matches, tamperDenied is
  // false and the drill fails.
  byte[] tamper=(byte[])canonical.Clone();tamper[0]^=1;bool tamperDenied=!CryptographicOperations.FixedTimeEquals(signature,HMACSHA256.HashData(key,tamper));
  // Every vault file is checked against its recorded hash before it is copied to restore; one
  // mismatch throws and stops the drill.
  foreach(string name in hashes.Keys){byte[] content=File.ReadAllBytes(Path.Combine(vault,name));if(!Convert.ToHexStringLower(SHA256.HashData(content)).Equals(hashes[name],StringComparison.Ordinal))throw new CryptographicException("vault integrity");File.WriteAllBytes(Path.Combine(restore,name),content);}
  bool equal=authored.All(e=>File.ReadAllText(Path.Combine(restore,e.Key))==e.Value);int exact=hashes.Count(e=>Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(restore,e.Key))))==e.Value);
  // The key is zeroed before the pass/fail check, so it is cleared whether or not the drill
  // throws.
  CryptographicOperations.ZeroMemory(key);if(!damage||!authenticated||!tamperDenied||!equal)throw new InvalidDataException("scratch recovery failed");
  // Only the directory name is reported, not the full path.
  return new JsonObject{["damage_detected"]=damage,["scratch_restore_hashes_match"]=equal,["catalog_tamper_denied"]=tamperDenied,["files_attempted"]=authored.Count,["files_restored"]=authored.Count,["exact_sha256_matches"]=exact,["scope"]="benign scratch-file simulation only",["ransomware_resistant_vault"]="NOT_QUALIFIED: protected service storage and isolated adversarial tests required",["application_consistency"]="NOT_MEASURED: SQL VSS writer and accounting applications are absent from this diagnostic",["diagnostic_directory"]=Path.GetFileName(diagnostic)};
 }
}
static class SequentialPlaybook
{
 static readonly string[] Allowed={"network.isolate","network.release","process.kill","collect.diagnostics","scan.quick","recover.ransomware"};

 internal static async Task<ExecutionReceipt> Run(JsonNode parameters,JsonNode snapshot,string state,
     AgentConfig cfg,Func<JsonNode,Task<ExecutionReceipt>>? executor=null,CancellationToken cancellation=default)
 {
  // A playbook needs between one and eight steps.
  var steps=parameters["steps"]?.AsArray()??throw new InvalidDataException("signed playbook steps required");
  if(steps.Count<1||steps.Count>8)throw new InvalidDataException("playbook step limit");
  var commands=new List<JsonNode>();var seen=new HashSet<string>();
  foreach(var s in steps)
  {
   // Each id must be 32 hex characters and unique in the playbook; one bad step rejects the whole
   // playbook before anything runs.
   string id=s!["id"]!.GetValue<string>();if(id.Length!=32||id.Any(c=>!Uri.IsHexDigit(c))||!seen.Add(id))throw new InvalidDataException("duplicate or invalid step id");
   // Every envelope is verified against its step id up front, so a forged later step stops earlier
   // steps from running too.
   var c=EnterpriseAgent.VerifyCommand(s["envelope"],id,cfg,DateTimeOffset.UtcNow.ToUnixTimeSeconds());
   if(!Allowed.Contains(c["operation"]!.GetValue<string>()))throw new InvalidDataException("playbook action not allowed");
   commands.Add(c);
  }
  var receipts=new JsonArray();bool isolated=false;
  executor??=c=>EnterpriseAgent.Execute(c,snapshot,state,cfg);
  string status="succeeded";var elapsed=Stopwatch.StartNew();
  foreach(var c in commands)
  {
   string id=c["id"]!.GetValue<string>(),op=c["operation"]!.GetValue<string>();
   string journal=Path.Combine(state,"command-"+id+".json");
   ExecutionReceipt r;
   try
   {
    cancellation.ThrowIfCancellationRequested();
    // network.release is exempt from the two-minute budget and the cancel file so isolation can
    // still be lifted after either triggers.
    if(op!="network.release"&&elapsed.Elapsed>TimeSpan.FromMinutes(2))throw new TimeoutException("playbook total budget exceeded");
    if(op!="network.release"&&File.Exists(Path.Combine(state,"cancel-playbook")))throw new OperationCanceledException();
    // Expiry is checked again just before running because earlier steps may have taken time.
    if(c["expires"]!.GetValue<long>()<=DateTimeOffset.UtcNow.ToUnixTimeSeconds())throw new InvalidDataException("step expired before execution");
    // CreateNew fails if a journal for this id already exists, so a step that was ever started is
    // not run again; that exception marks the step failed.
    using(var mutate=new FileStream(journal,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}
    // The journal says failed first, so a crash inside the executor leaves an unknown outcome on
    // record rather than a success.
    EnterpriseAgent.Atomic(journal,"{\"Status\":\"failed\",\"Detail\":\"interrupted; outcome unknown; no replay\"}");
    r=await executor(c);EnterpriseAgent.Atomic(journal,System.Text.Json.JsonSerializer.Serialize(r));
   }catch(OperationCanceledException){r=new ExecutionReceipt("failed","playbook cancelled");}catch(Exception x){r=new ExecutionReceipt("failed","step rejected or failed: "+x.GetType().Name);}
   // Details longer than 1024 characters are replaced by a note, but detail_sha256 is always
   // computed over the full detail.
   receipts.Add(new JsonObject{["id"]=id,["operation"]=op,["status"]=r.Status,["detail"]=r.Detail.Length<=1024?r.Detail:"full signed step receipt retained in protected command journal",["detail_sha256"]=EnterpriseAgent.Hash(r.Detail),["completed_utc"]=DateTimeOffset.UtcNow.ToString("O")});
   if(r.Status!="succeeded"){status="failed";break;}
   // Only succeeded steps reach here, so isolated reflects the last network step that actually
   // completed.
   if(op=="network.isolate")isolated=true;if(op=="network.release")isolated=false;
  }
  if(status!="succeeded"&&isolated)
  {
   var release=commands.LastOrDefault(c=>c["operation"]!.GetValue<string>()=="network.release");
   // Rollback uses the last release step in the verified playbook and only while it is unexpired;
   // it runs as a one-step playbook through this method, which writes its own last-playbook.json
   // before the outer report overwrites it.
   if(release is not null&&release["expires"]!.GetValue<long>()>DateTimeOffset.UtcNow.ToUnixTimeSeconds())
   try{var release_playbook=new JsonObject{["steps"]=new JsonArray(steps.Last(s=>s!["id"]!.GetValue<string>()==release["id"]!.GetValue<string>())!.DeepClone())};var rr=await Run(release_playbook,snapshot,state,cfg,executor);receipts.Add(new JsonObject{["operation"]="rollback.network.release",["status"]=rr.Status,["detail"]=rr.Detail});}
   catch(Exception x){receipts.Add(new JsonObject{["operation"]="rollback.network.release",["status"]="failed",["detail"]=x.GetType().Name});}
  }
  // The combined report is both saved and returned as the receipt detail.
  string report=new JsonObject{["status"]=status,["steps"]=receipts,["retry_policy"]="zero automatic retries of mutating actions; isolation lease/watchdog remains authoritative"}.ToJsonString();
  EnterpriseAgent.Atomic(Path.Combine(state,"last-playbook.json"),report);return new ExecutionReceipt(status,report);
 }

}
static class ServiceBridge
{
 internal static async Task<JsonNode> ReloadDefinitions(string directory, int expectedRecords)
 {
  // One 90-second token covers connect, send and reply together.
  using var pipe=new NamedPipeClientStream(".","CyleTix.EngineHost",PipeDirection.InOut,PipeOptions.Asynchronous);using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(90));
  await pipe.ConnectAsync(timeout.Token);using var writer=new StreamWriter(pipe,new UTF8Encoding(false),leaveOpen:true){AutoFlush=true};using var reader=new StreamReader(pipe,Encoding.UTF8,true,leaveOpen:true);await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(new EngineCommand("loadbases",directory)).AsMemory(),timeout.Token);
  // A null line means the engine closed the pipe before replying.
  string? line=await reader.ReadLineAsync(timeout.Token);if(line is null)throw new IOException("Engine closed reload channel");if(line.Length>32*1024)throw new InvalidDataException("Engine reload reply limit");
  // The reload counts only when the engine reports success and exactly the expected record count,
  // e.g. expecting 5000 but seeing 4999 throws.
  var r=JsonNode.Parse(line)!;if(r["ok"]?.GetValue<bool>()!=true||r["totalRecords"]?.GetValue<int>()!=expectedRecords)throw new IOException("Installed engine reload not confirmed");
  return new JsonObject{["reloaded"]=true,["records"]=expectedRecords};
 }
 internal static async Task<JsonNode> QueryUpdateStatus()
 {
  try
  {
   using var pipe=new NamedPipeClientStream(".","BrinoZoPipe",PipeDirection.InOut,PipeOptions.Asynchronous);
   using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));
   // The three-second token covers connect, write and every read below.
   await pipe.ConnectAsync(timeout.Token);await pipe.WriteAsync(Encoding.UTF8.GetBytes("GUST\n"),timeout.Token);await pipe.FlushAsync(timeout.Token);
   byte[] buffer=new byte[8192];StringBuilder data=new();
   // Reading stops once 16384 characters have accumulated or the service ends the stream.
   while(data.Length<16384)
   {
    int n=await pipe.ReadAsync(buffer,timeout.Token);if(n==0)break;
    data.Append(Encoding.UTF8.GetString(buffer,0,n));
    // The whole accumulated text is searched on every read, so a marker split across reads is
    // still found.
    string all=data.ToString();int at=all.IndexOf("evtUpdateInfo|",StringComparison.Ordinal);
    if(at>=0)
    {
     // A two-character form of the separator is turned into the separator itself before splitting,
     // and trailing NULs and line breaks are trimmed.
     var parts=all[(at+"evtUpdateInfo|".Length)..].Replace("Â¤","¤",StringComparison.Ordinal).Trim('\0','\r','\n').Split('¤');
     // With fewer than four fields the loop keeps reading in case more data arrives.
     if(parts.Length>=4)return new JsonObject{["available"]=true,["status_key"]=parts[0],["base_version"]=parts[1],["last_update"]=parts[2],["last_succeeded"]=parts[3],["source"]="BrinoZo GUST; same protocol as installed GUI"};
    }
   }
   return new JsonObject{["available"]=false,["reason"]="service reply incomplete"};
  }catch(Exception x) when(x is IOException or OperationCanceledException or UnauthorizedAccessException)
  {
   // Only I/O, timeout and access errors become an unavailable result carrying the exception type
   // name; any other exception propagates.
   return new JsonObject{["available"]=false,["reason"]=x.GetType().Name};
  }
 }
}
internal sealed record CmdResult(bool Ok,string CommandId,string Nonce,DateTimeOffset ExpiresUtc);
internal sealed class ProcessEvent
{
 public DateTimeOffset TimestampUtc{get;set;}
 public int Pid{get;set;}
 public int ParentPid{get;set;}
 public long Sequence{get;set;}
 /// <summary>
 /// String properties default to empty rather than null.
 /// </summary>
 public string TenantId{get;set;}=""; public string DeviceId{get;set;}=""; public string ProcessName{get;set;}=""; public string ParentProcessName{get;set;}=""; public string Provenance{get;set;}="";
}
