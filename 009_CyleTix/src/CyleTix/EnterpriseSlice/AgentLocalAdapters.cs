/*
 * Dispatches named local adapter operations to content, canary, mail and posture guards and turns
 * each outcome into an ExecutionReceipt, and also runs a self-test of those guards. Execute gates
 * file reads on an explicit opt_in flag, resolves staged files only through Leaf, and adds local
 * policy decisions to the JSON returned by PowerShell. Every result is serialized and size-capped
 * before return. The self-test works in a fresh scratch root, tallies checks through shared
 * counters and writes receipts.json.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CyleTix.EnterpriseAgent;
namespace CyleTix.EnterpriseSlice;
internal static class EnterpriseAdapterOperations
{
    /// <summary>
    /// Appends eleven local names to the EntBOperations list, and each appended name has a case in
    /// Execute.
    /// </summary>
    internal static readonly string[] Operations=[.. EntBOperations.Operations,"content.inspect","content.admit","canary.deploy","canary.inspect","canary.restore","server.posture","bitlocker.posture","usb.evaluate","cloud.posture","mail.inspect","ad.posture"];
    /// <summary>
    /// Denials return early, but exceptions from Leaf, strict UTF-8 decoding or the guards are not
    /// caught here and reach the caller. UTF8Encoding(false,true) throws on invalid bytes instead
    /// of substituting replacement characters. Canary guards are disposed before serialization.
    /// </summary>
    internal static async Task<ExecutionReceipt> Execute(string operation,System.Text.Json.Nodes.JsonNode p,string state){object result;switch(operation){case "content.inspect":case "mail.inspect":if(p["opt_in"]?.GetValue<bool>() is not true)return new("denied","Explicit local-content inspection consent required");string text=File.ReadAllText(Leaf(p["leaf"]!.GetValue<string>(),state),new UTF8Encoding(false,true));object inspected=operation=="content.inspect"?new{Findings=ContentGuard.Classify(text),Evidence="redacted UTF-8 candidate classification; no application or clipboard interception"}:MailPosture.Analyze(text);result=inspected;break;case "content.admit":if(p["opt_in"]?.GetValue<bool>() is not true)return new("denied","Explicit staging guard consent required");EnterpriseRoamingGuard.Protect(state);result=ContentGuard.Admit(Leaf(p["leaf"]!.GetValue<string>(),state),Path.Combine(state,"approved-outbox"),Path.Combine(state,"content-quarantine"));break;case "canary.deploy":case "canary.inspect":case "canary.restore":EnterpriseRoamingGuard.Protect(state);using(var c=new CanaryGuard(Path.Combine(state,"canary"))){var r=operation=="canary.deploy"?c.Deploy():operation=="canary.restore"?c.Restore():c.Inspect();result=r;}break;case "usb.evaluate":case "cloud.posture":case "server.posture":case "bitlocker.posture":case "ad.posture":
 string kind=operation.Split('.')[0]switch{"cloud"=>"cloud-sync","ad"=>"ad-domain",_=>operation.Split('.')[0]};string json=await EnterpriseAgent.PowerShellFile(Path.Combine(AppContext.BaseDirectory,"Collect-EnterprisePosture.ps1"),"-Kind",kind);var node=System.Text.Json.Nodes.JsonNode.Parse(json)!;if(operation=="server.posture")node["exclusion_candidates"]=JsonSerializer.SerializeToNode(ServerRoles.Candidates(node["roles"]!.AsArray().Select(v=>v!.GetValue<string>())));if(operation=="usb.evaluate"){var allow=(p["allowlist"]is not null?p["allowlist"]!.Deserialize<UsbIdentity[]>(new JsonSerializerOptions{PropertyNameCaseInsensitive=true}):null)??[];foreach(var d in node["devices"]!.AsArray()){d!["allowlist_decision"]=JsonSerializer.SerializeToNode(DevicePolicy.Evaluate(d["instance_id"]!.GetValue<string>(),allow));d["usb_network_adapter"]=DevicePolicy.IsUsbNetworkAdapter(d["instance_id"]!.GetValue<string>(),d["pnp_class"]?.GetValue<string>()??"",d["service"]?.GetValue<string>()??"");}}result=node;break;
// The cap counts UTF-16 characters: 30000 succeeds, while 30001 gives a failed receipt with no
// partial payload.
default:return new("unsupported","Unknown adapter operation");}string serialized=JsonSerializer.Serialize(result);return serialized.Length<=30000?new("succeeded",serialized):new("failed","Receipt exceeds limit; no complete result claimed");}
 /// <summary>
 /// Maps a caller-supplied name to a file in state\inspection-inbox or throws InvalidDataException.
 /// </summary>
 static string Leaf(string leaf,string state){
 // Reject any traversal, rooted path, drive, alternate-data-stream or unusual filename before Path.Combine can escape inspection-inbox.
 if(leaf.Length is <1 or >128||Path.GetFileName(leaf)!=leaf||leaf.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'.'or'_'))||leaf is "."or"..")throw new InvalidDataException("Staged leaf required");
 // The parent directory is checked for reparse points before the file itself. A file of exactly
 // 4,194,304 bytes passes the size check. A missing file makes File.GetAttributes throw.
 string path=Path.Combine(state,"inspection-inbox",leaf);ContentGuard.NoReparse(Path.GetDirectoryName(path));if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||new FileInfo(path).Length>4*1024*1024)throw new InvalidDataException("Staged file limit");return path;}}
internal static class EnterpriseAdapterTests
{
 /// <summary>
 /// The trailing backslash keeps a sibling folder whose name only begins with _test-output from
 /// matching the prefix check.
 /// </summary>
 const string CanonicalOutput="D:\\CyleTix-Build\\_test-output\\";
 /// <summary>
 /// Returns 0 only when no check failed. If the resolved root is under neither prefix, it throws
 /// before creating anything. The GUID suffix gives each run a new folder.
 /// </summary>
 internal static async Task<int> Run(string output)
 {
 // The selftest deliberately creates malformed, binary and oversized files. Only its fresh
 // digest-managed build output or an isolated NEW qualification guest may receive them.
 string root=Path.Combine(Path.GetFullPath(output),"adapters-"+Guid.NewGuid().ToString("N"));if(!root.StartsWith(CanonicalOutput,StringComparison.OrdinalIgnoreCase)&&!root.StartsWith("C:\\Program Files\\CyleTix-QA-Lab\\T502u\\",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Canonical evidence root or isolated NEW guest fixture required");
 Directory.CreateDirectory(root);var rows=new List<object>();int passed=0,failed=0;
 void Check(string name,bool ok){rows.Add(new{Name=name,Passed=ok,Time=DateTimeOffset.UtcNow});Console.WriteLine((ok?"PASS ":"FAIL ")+name);if(ok)Interlocked.Increment(ref passed);else Interlocked.Increment(ref failed);} 
 // Passes only when one of four expected exception types is thrown. Any other type escapes the
 // filter to the outer catch, which ends the remaining checks.
 void Reject(string name,Action action){bool ok=false;try{action();}catch(Exception ex)when(ex is ArgumentException or InvalidDataException or IOException or System.Security.Cryptography.CryptographicException){ok=true;}Check(name,ok);}
 // An unexpected exception becomes one recorded failure, and receipts.json is still written.
 try{
 // RFC 6238 Appendix B SHA-1/SHA-256 vectors use the same 8-digit decimal time-step fixtures.
 var sha1=Encoding.ASCII.GetBytes("12345678901234567890");var sha256=Encoding.ASCII.GetBytes("12345678901234567890123456789012");
 long[] times={59,1111111109,1111111111,1234567890,2000000000,20000000000};string[] sha1V={"94287082","07081804","14050471","89005924","69279037","65353130"};string[] sha256V={"46119246","68084774","67062674","91819424","90698825","77737706"};
 // At t=59 the time step is 59/30=1, and 287082 is the last six digits of 94287082. Verify must
 // return 1 for that token. It must reject the same token when 1 is passed as the fourth argument,
 // at t=150 (step 5), and when it is written in full-width digits.
 for(int i=0;i<times.Length;i++){Check("RFC6238 SHA1 vector "+i,Totp.Code(sha1,times[i],"SHA1",8)==sha1V[i]);Check("RFC6238 SHA256 vector "+i,Totp.Code(sha256,times[i],"SHA256",8)==sha256V[i]);}Check("six digit token accepted",Totp.Verify(sha1,"287082",59)==1);Check("counter replay denied",Totp.Verify(sha1,"287082",59,1)==-1);Check("expired token denied",Totp.Verify(sha1,"287082",150,-1)==-1);Check("non-ASCII token denied",Totp.Verify(sha1,"２８７０８２",59,-1)==-1);Reject("unknown algorithm denied",()=>Totp.Code(sha1,59,"MD5",6));Check("authenticator provisioning URI",Totp.ProvisioningUri(sha1,"test@example.invalid","SHA1").Contains("secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&issuer=CyleTix&algorithm=SHA1&digits=6&period=30"));
 // Serial matching ignores case, so UNIT-1 matches unit-1. An MI_00 interface path is denied even
 // when VID and PID match.
 var allow=new[]{new UsbIdentity("1234","ABCD","unit-1")};Check("exact physical USB identity allowed",DevicePolicy.Evaluate(@"USB\VID_1234&PID_ABCD\UNIT-1",allow).Allowed);Check("different serial denied",!DevicePolicy.Evaluate(@"USB\VID_1234&PID_ABCD\unit-2",allow).Allowed);Check("composite identity needs physical resolution",!DevicePolicy.Evaluate(@"USB\VID_1234&PID_ABCD&MI_00\unit-1",allow).Allowed);Check("USB network adapter detected",DevicePolicy.IsUsbNetworkAdapter(@"USB\VID_1234&PID_ABCD\unit-1","Net","RNDISMP"));Check("USB disk is not network adapter",!DevicePolicy.IsUsbNetworkAdapter(@"USB\VID_1234&PID_ABCD\unit-1","DiskDrive","USBSTOR"));
 // All zeros satisfies the Luhn sum (0 mod 10 is 0), so rejecting it needs a repeated-digit rule
 // on top of the checksum. SetEquals requires exactly the five kinds.
 Check("PCI valid checksum",ContentGuard.Luhn("4111 1111 1111 1111"));Check("PCI invalid checksum",!ContentGuard.Luhn("4111 1111 1111 1112"));Check("repeated digits excluded",!ContentGuard.Luhn("0000000000000000"));var findings=ContentGuard.Classify("ABCPA1234F 27ABCPA1234F1Z5 2345 6789 0123 4111-1111-1111-1111 namespace Example");Check("five content classifier candidates",findings.Select(f=>f.Kind).ToHashSet().SetEquals(["pan","gstin","aadhaar","pci","source-code"]));
 // Guard admission must hash the read observation and verify the stored vault byte-for-byte before outbox.
 string input=Path.Combine(root,"input.txt"),good=Path.Combine(root,"good"),vault=Path.Combine(root,"vault");File.WriteAllText(input,"namespace SecretProject");byte[] original=File.ReadAllBytes(input);var blocked=ContentGuard.Admit(input,good,vault);Check("sensitive content blocked before outbox",blocked.Decision=="blocked-to-quarantine"&&!Directory.Exists(good));Check("quarantine readback and source preserved",File.ReadAllBytes(blocked.StoredPath!).SequenceEqual(original)&&File.ReadAllBytes(input).SequenceEqual(original));Check("repeat admission idempotent",ContentGuard.Admit(input,good,vault).Sha256==blocked.Sha256);File.WriteAllText(input,"benign local text");var admitted=ContentGuard.Admit(input,good,vault);Check("benign content admitted with readback",admitted.Decision=="admitted"&&File.ReadAllText(admitted.StoredPath!)=="benign local text");Reject("overlapping outbox quarantine rejected",()=>ContentGuard.Admit(input,good,good));File.WriteAllBytes(input,[0xff,0xfe,0]);Reject("undecodable content never clean",()=>ContentGuard.Admit(input,good,vault));File.WriteAllText(input,"binary\0content");Reject("binary content never clean",()=>ContentGuard.Admit(input,good,vault));File.WriteAllBytes(input,new byte[4*1024*1024+1]);Reject("oversized content never clean",()=>ContentGuard.Admit(input,good,vault));
 // Real filesystem watcher operation. Deletion detection is not mislabeled as touch detection.
 string canaryRoot=Path.Combine(root,"canary");using(var canary=new CanaryGuard(canaryRoot)){Check("canary deployment readback",canary.Deploy().Status=="intact");Reject("canary deployment never overwrites",()=>canary.Deploy());var change=new TaskCompletionSource<CanaryReceipt>(TaskCreationOptions.RunContinuationsAsynchronously);canary.Changed+=r=>{if(r.Status=="changed")change.TrySetResult(r);};File.WriteAllText(Path.Combine(canaryRoot,"canary.txt"),"test-owned changed data");var observed=await change.Task.WaitAsync(TimeSpan.FromSeconds(5));Check("real filesystem watcher reports canary change",observed.Status=="changed");var restored=canary.Restore();Check("canary restore preserves changed bytes",restored.Status=="intact"&&restored.PreservedChange is not null&&File.ReadAllText(restored.PreservedChange)=="test-owned changed data");File.Delete(Path.Combine(canaryRoot,"canary.txt"));Check("canary deletion detected",canary.Inspect().Status=="deleted");Check("canary deletion restore",canary.Restore().Status=="intact");File.WriteAllText(Path.Combine(canaryRoot,"canary.snapshot"),"tampered snapshot");Reject("tampered snapshot cannot restore",()=>canary.Restore());}
 // An Authentication-Results header must be reported but never treated as verified. Text with no
 // headers must throw.
 var mail=MailPosture.Analyze("From: sender@a.invalid\r\nReply-To: recipient@b.invalid\r\nAuthentication-Results: forged; spf=fail dkim=pass dmarc=fail\r\n\r\nContent-Disposition: attachment; filename=test.txt\r\n");Check("mail reply-domain mismatch",mail.Findings.Contains("reply-to-domain-mismatch"));Check("local authentication headers cannot establish verification",!mail.AuthenticationCryptographicallyVerified&&mail.Findings.Contains("authentication-results-untrusted-local-claim"));Check("SPF DMARC claimed failures triaged",mail.Findings.Contains("spf-reported-failure")&&mail.Findings.Contains("dmarc-reported-failure"));Check("MIME attachment header counted",mail.MimeAttachmentHeaders==1);Reject("malformed mail rejected",()=>MailPosture.Analyze("not mail"));
 Check("role candidates cover six server roles",ServerRoles.Candidates(["Web-Server","SQLServer","AD-Domain-Services","Hyper-V","Print-Server","FS-FileServer"]).Length==6);Check("unknown roles never create exclusions",ServerRoles.Candidates(["unknown"]).Length==0);
 // Adapter dispatch is separately consent-gated; no file is selected without explicit operator-created input.
 foreach(string op in new[]{"content.inspect","mail.inspect","content.admit"}){string name=op+" requires privacy consent";var receipt=await EnterpriseAdapterOperations.Execute(op,new System.Text.Json.Nodes.JsonObject(),root);Check(name,receipt.Status=="denied");}
 // GetAwaiter().GetResult() rethrows Leaf's InvalidDataException without wrapping it in
 // AggregateException, so Reject's filter sees it.
 foreach(string bad in new[]{"../outside.txt",@"C:\outside.txt","..","a:b","folder/file"})Reject("staged path traversal denied "+bad,()=>EnterpriseAdapterOperations.Execute("content.inspect",new System.Text.Json.Nodes.JsonObject{["opt_in"]=true,["leaf"]=bad},root).GetAwaiter().GetResult());
 }catch(Exception ex){Check("unexpected "+ex.GetType().Name+": "+ex.Message,false);} 
 // The exit code is nonzero whenever any failure was counted.
 File.WriteAllText(Path.Combine(root,"receipts.json"),JsonSerializer.Serialize(new{Passed=passed,Failed=failed,Scope="Real scratch file operations and RFC/policy fixtures; not full 32-capability endpoint qualification",Rows=rows},new JsonSerializerOptions{WriteIndented=true}));Console.WriteLine($"ADAPTER SELFTEST pass={passed} fail={failed}");return failed==0?0:1;
 }
}
