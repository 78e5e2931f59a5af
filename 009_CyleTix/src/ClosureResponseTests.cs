/*
 * Self-tests host containment and response: it checks the address ranges and firewall rule plan
 * from HostIsolationExecutor, drives SequentialPlaybook with RSA-signed step requests against fake
 * adapters that record calls, and runs the real recovery and quick-scan handlers on files in a new
 * working directory. Each check goes through rf, which throws on the first failure and otherwise
 * counts a pass in n, so Run either throws or returns 0. All steps share one state directory, so
 * later checks see earlier journals, vault snapshots and files. The replay and file-count checks
 * depend on that order.
 */
using CyleTix.EnterpriseAgent;using CyleTix.ModernUI.Engine;using System.Linq;using System.Net;using System.Numerics;using System.Net.NetworkInformation;using System.Net.Sockets;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.Json.Nodes;namespace CyleTix.EnterpriseSlice;
internal static class ClosureResponseTests{
 /// <summary>
 /// Creates a unique closure-&lt;guid&gt; directory under the output path, so each run starts with
 /// no journals or vault contents.
 /// </summary>
 internal static async Task<int> Run(string output){string aqm=Path.GetFullPath(output);string aqn="closure-";Guid ip=Guid.NewGuid();string state=Path.Combine(aqm,aqn+ip.ToString("N"));Directory.CreateDirectory(state);int n=0;
 // L60 exact interface-scoped firewall semantics, independent of command strings.
 IPAddress[] management={IPAddress.Parse("192.0.2.8"),IPAddress.Parse("192.0.2.9"),IPAddress.Parse("::1")};var v4=HostIsolationExecutor.Complement(management,4);var v6=HostIsolationExecutor.Complement(management,16);
 rf(!nz(management[0],v4)&&!nz(management[1],v4),"adjacent management addresses excluded from blocks");rf(nz(IPAddress.Parse("192.0.2.7"),v4)&&nz(IPAddress.Parse("192.0.2.10"),v4),"non-management neighbors remain blocked");rf(nz(IPAddress.Any,v4)&&nz(IPAddress.Broadcast,v4),"address-space boundaries covered");rf(!nz(IPAddress.IPv6Loopback,v6)&&nz(IPAddress.Parse("2001:db8::8"),v6),"IPv6 management exclusion and other traffic coverage");
 // The plan's rules describe blocked traffic: rg returns true when any rule matches, so !rg means
 // allowed.
 JsonObject plan=HostIsolationExecutor.BuildPlan(new[]{IPAddress.Parse("192.0.2.8"),IPAddress.Parse("2001:db8::8")},443,new[]{IPAddress.Parse("192.0.2.53"),IPAddress.Parse("2001:db8::53")},new[]{IPAddress.Broadcast,IPAddress.Parse("ff02::1:2")},180,"configured management");
 // Only TCP remote port 443 stays open at a management address. TCP 444, UDP 443 and protocol 47
 // still hit a block rule.
 foreach(var ok in new[]{"192.0.2.8","2001:db8::8"}){rf(!rg(ok,"TCP",443,50000,0)&&rg(ok,"TCP",444,50000,0)&&rg(ok,"UDP",443,50000,0),"management HTTPS port only "+ok);rf(rg(ok,"47",0,50000,0),"GRE cannot bypass containment at management address "+ok);}
 foreach(var ok in new[]{"192.0.2.53","2001:db8::53"})rf(!rg(ok,"TCP",53,50000,0)&&!rg(ok,"UDP",53,50000,0)&&rg(ok,"TCP",443,50000,0)&&rg(ok,"UDP",54,50000,0),"DNS TCP/UDP53 only "+ok);
 // DHCP passes only from the client's local port: remote 67 from local 68, or remote 547 from
 // local 546. The same remote port from local 1234 is blocked.
 rf(!rg("255.255.255.255","UDP",67,68,0)&&rg("255.255.255.255","UDP",67,1234,0),"DHCPv4 client/server ports");rf(!rg("ff02::1:2","UDP",547,546,0)&&rg("ff02::1:2","UDP",547,1234,0),"DHCPv6 client/server ports");
 rf(!rg("127.123.45.6","TCP",1234,50000,0)&&!rg("::1","TCP",1234,50000,0),"complete IPv4 and IPv6 loopback retained");rf(!rg("fe80::1","ICMPv6",0,50000,135)&&rg("fe80::1","ICMPv6",0,50000,128)&&rg("2001:db8::8","ICMPv6",0,50000,135),"IPv6 discovery bounded to link scope and types");
 // Protocol 58 is ICMPv6's number. These IPv4 checks confirm its exceptions don't apply to IPv4,
 // even at a management address, while loopback stays exempt.
 rf(rg("192.0.2.99","58",0,50000,0)&&rg("192.0.2.8","58",0,50000,0)&&!rg("127.0.0.1","58",0,50000,0),"IPv4 protocol58 has no ICMPv6 exception");File.WriteAllText(Path.Combine(state,"isolation-policy.json"),plan.ToJsonString());
 // L61a playbook against explicit fakes and exercised recovery adapter.
 using var rsa=RSA.Create(3072);var cfg=new AgentConfig("https://console.example/api/enterprise.php","fixture","fixture",new string('a',64),rsa.ExportSubjectPublicKeyInfoPem());var order=new List<string>();
 // A false condition throws InvalidDataException carrying the check name, which ends Run.
 // Otherwise the pass is counted and printed.
 void rf(bool ok,string name){if(!ok)throw new InvalidDataException(name);n++;Console.WriteLine("PASS "+name);}
 // A null list means no constraint. Entries are "a-b" or a single "a"; without a dash parts[^1]
 // equals parts[0], so "443" matches only 443.
 static bool within(int value,JsonNode? ranges)=>ranges==null||ranges.AsArray().Any(r=>{var parts=r!.GetValue<string>().Split('-');return value>=int.Parse(parts[0])&&value<=int.Parse(parts[^1]);});
 static bool cidr(string address,string range){var ip=IPAddress.Parse(address);var parts=range.Split('/');if(parts.Length==2){var network=IPAddress.Parse(parts[0]);int prefix=int.Parse(parts[1]);if(network.AddressFamily!=ip.AddressFamily)return false;var left=ip.GetAddressBytes();var right=network.GetAddressBytes();return Enumerable.Range(0,prefix).All(i=>(left[i/8]&(1<<(7-i%8)))==(right[i/8]&(1<<(7-i%8))));}var value=IPAddress.Parse(range.Split('-')[0]);return value.AddressFamily==ip.AddressFamily&&nz(ip,new[]{range});}
 // True when at least one rule with exactly this protocol string covers the address, remote port,
 // local port and ICMP type; a field missing from a rule doesn't restrict it.
 bool rg(string ip,string protocol,int remotePort=0,int localPort=50000,int type=0)=>plan["rules"]!.AsArray().Any(r=>r!["protocol"]!.GetValue<string>()==protocol&&r["remote_addresses"]!.AsArray().Any(a=>cidr(ip,a!.GetValue<string>()))&&within(remotePort,r["remote_ports"])&&within(localPort,r["local_ports"])&&within(type,r["icmp_types"]));
 static bool nz(IPAddress ip,string[] ranges){static BigInteger value(IPAddress x)=>new BigInteger(x.GetAddressBytes(),isUnsigned:true,isBigEndian:true);var v=value(ip);return ranges.Any(r=>{var a=r.Split('-');return v>=value(IPAddress.Parse(a[0]))&&v<=value(IPAddress.Parse(a[^1]));});}
 // The payload carries a fresh nonce, the tenant (cfg.Tenant unless overridden), the device, a
 // 300-second validity window and the operation. The signature covers the exact serialized bytes
 // with SHA-256 and PKCS#1 v1.5 padding, and the outer id repeats the nonce.
 JsonObject request(string op,string? tenant=null){var nonce=Guid.NewGuid().ToString("N");string svc=tenant??cfg.Tenant;long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();var payload=JsonSerializer.SerializeToUtf8Bytes(new{id=nonce,tenant=svc,device=cfg.Device,issued=now,expires=now+300,operation=op,parameters=new{}});return new JsonObject{["id"]=nonce,["envelope"]=new JsonObject{["payload"]=Convert.ToBase64String(payload),["signature"]=Convert.ToBase64String(rsa.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))}};}
 // Records each operation in call order and reports success, so tests can see which steps ran.
 Task<ExecutionReceipt> adapter(JsonNode c){string op=c["operation"]!.GetValue<string>();order.Add(op);return Task.FromResult(new ExecutionReceipt("succeeded","fixture adapter"));}
 // Same as adapter, except that process.kill reports failed, to drive the failure path.
 Task<ExecutionReceipt> failing(JsonNode c){string op=c["operation"]!.GetValue<string>();order.Add(op);return Task.FromResult(new ExecutionReceipt(op=="process.kill"?"failed":"succeeded","fixture failure"));}
 // The replay check below reuses this exact object, including its nonces.
 var steps=new JsonObject{["steps"]=new JsonArray(request("network.isolate"),request("process.kill"),request("collect.diagnostics"),request("scan.quick"),request("recover.ransomware"),request("network.release"))};
 var run=await SequentialPlaybook.Run(steps,new JsonObject(),state,cfg,adapter,CancellationToken.None);
 // The order must match the array exactly: one adapter call per step, in array order.
 rf(run.Status=="succeeded"&&order.SequenceEqual(new[]{"network.isolate","process.kill","collect.diagnostics","scan.quick","recover.ransomware","network.release"}),"signed actions execute sequentially through fixture adapters");order.Clear();
 // A previously authorized signed journal cannot rerun and replay the same step.
 var replay=await SequentialPlaybook.Run(steps,new JsonObject(),state,cfg,adapter,CancellationToken.None);rf(replay.Status=="failed"&&order.Count==0,"step journals prevent replay");
 // L61b bounded completed-step recovery. First step succeeds, then an ordinary
 // action fails. The signed release must still execute.
 order.Clear();
 // These are newly signed requests with new nonces, so the earlier journals don't reject them.
 var rollback=await SequentialPlaybook.Run(new JsonObject{["steps"]=new JsonArray(request("network.isolate"),request("process.kill"),request("network.release"))},new JsonObject(),state,cfg,failing,CancellationToken.None);
 rf(rollback.Status=="failed"&&order.SequenceEqual(new[]{"network.isolate","process.kill","network.release"}),"failure stops normal steps and executes authorized release rollback");
 // foreign fail-closed signature and cancellation before OS mutation.
 bool denied=false;order.Clear();try{await SequentialPlaybook.Run(new JsonObject{["steps"]=new JsonArray(request("network.isolate"),request("process.kill","foreign"))},new JsonObject(),state,cfg,adapter,CancellationToken.None);}catch(InvalidDataException){denied=true;}
 // Only the second step has the foreign tenant, so an empty order shows every step is validated
 // before the first adapter call.
 rf(denied&&order.Count==0,"all step authority validated before first mutation");
 // The step is signed for the right tenant, so the rejection rests on the operation alone.
 denied=false;try{await SequentialPlaybook.Run(new JsonObject{["steps"]=new JsonArray(request("inventory"))},new JsonObject(),state,cfg,adapter,CancellationToken.None);}catch(InvalidDataException){denied=true;}rf(denied,"unsupported playbook action denied");
 // The token is already cancelled, so the playbook must return failed before any adapter call.
 using var cancelled=new CancellationTokenSource();cancelled.Cancel();order.Clear();var cancel=await SequentialPlaybook.Run(new JsonObject{["steps"]=new JsonArray(request("process.kill"))},new JsonObject(),state,cfg,adapter,cancelled.Token);
 rf(cancel.Status=="failed"&&order.Count==0,"cancellation before execution preserves OS state");
 // With an empty second argument, recovery returns denied rather than throwing.
 var policyless=await EnterpriseAgent.Execute(new JsonObject{["operation"]="recover.ransomware",["parameters"]=new JsonObject()},new JsonObject(),state,cfg);rf(policyless.Status=="denied","missing local response policy denies production restoration");
 // actual handlers: known-plaintext authenticated restore and deterministic quick scan.
 string documents=Path.Combine(state,"documents");string vault=Path.Combine(state,"vault");Directory.CreateDirectory(documents);string original=Path.Combine(documents,"closure.txt");string restored=Path.Combine(documents,"restored.txt");File.WriteAllText(original,"known plaintext for actual recovery adapter");
 // The snapshot is taken before the overwrite, so the vault holds the only copy of the known
 // plaintext.
 var manager=new RansomwareRollbackManager(vault);rf(manager.SnapshotFile(original),"real recovery manager captures pre-existing plaintext");File.WriteAllText(original,"benign damaged bytes");
 // quick_roots limits the scan to the documents directory.
 var parameters=new JsonObject{["root"]=state,["vault"]=vault,["definitions"]=Environment.GetEnvironmentVariable("CYLETIX_CLOSURE_DEFINITIONS")??@"D:\CyleTix-Build\_test-output\t435u-real-32-adapters-and-v103\packaging-source\_stage\engine-runtime",["quick_roots"]=new JsonArray(documents)};
 var recovered=EnterpriseResponseHandlers.Execute("recover.ransomware",new JsonObject{["original"]=original,["destination"]=restored},parameters);rf(recovered["restored"]!.GetValue<bool>()&&File.ReadAllText(restored)=="known plaintext for actual recovery adapter","actual authenticated recovery adapter restores exact bytes");
 // The two files are closure.txt and restored.txt from the restore above. The vault sits beside
 // documents, not inside it, so the scan doesn't reach it.
 var quick=EnterpriseResponseHandlers.Execute("scan.quick",new JsonObject(),parameters);rf(quick["complete"]!.GetValue<bool>()&&quick["files_scanned"]!.GetValue<int>()==2&&quick["definition_records"]!.GetValue<int>()>0,"actual signed-definition quick scan adapter scans both files");
 // The destination is in the output directory one level above state, outside the root given in
 // parameters.
 denied=false;try{EnterpriseResponseHandlers.Execute("recover.ransomware",new JsonObject{["original"]=original,["destination"]=Path.Combine(Path.GetDirectoryName(state)!,"outside.txt")},parameters);}catch(InvalidDataException){denied=true;}
 rf(denied,"recovery cannot escape locally authorized root");
 // Identity is DPAPI-protected. An unreadable key must be denied,
 // and the destructive decrypt-failure handler must not rewrite vault ACLs.
 string keyPath=Path.Combine(vault,".catalog-key.dpapi");var originalKey=File.ReadAllBytes(keyPath);File.WriteAllBytes(keyPath,new byte[32]);string acl=new DirectoryInfo(vault).GetAccessControl().GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All);
 // The expected outcome is a CryptographicException.
 denied=false;try{EnterpriseResponseHandlers.Execute("recover.ransomware",new JsonObject{["original"]=original,["destination"]=restored,["overwrite"]=true},parameters);}catch(CryptographicException){denied=true;}
 // The SDDL must be unchanged. The saved key is then written back so later handler calls find the
 // vault as before.
 rf(denied&&acl==new DirectoryInfo(vault).GetAccessControl().GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All),"inaccessible DPAPI identity denied before vault ACL mutation");File.WriteAllBytes(keyPath,originalKey);
 // resource budgets return incomplete rather than certifying missed malware as clean.
 string deep=documents;for(int i=0;i<33;i++){deep=Path.Combine(deep,"d");Directory.CreateDirectory(deep);}File.WriteAllText(Path.Combine(deep,"sentinel.txt"),"deep fixture");
 // The scan must throw TimeoutException. A normal return leaves denied false and fails the check.
 denied=false;try{EnterpriseResponseHandlers.Execute("scan.quick",new JsonObject(),parameters);}catch(TimeoutException){denied=true;}
 rf(denied,"depth budget returns incomplete rather than false clean");
 // Runs only on this machine name, where the real isolation call must return denied.
 if(Environment.MachineName.Equals("devbox.example",StringComparison.OrdinalIgnoreCase)){var denial=await HostIsolationExecutor.Execute("network.isolate",new JsonObject(),state,cfg);rf(denial.Status=="denied","developer isolation refused before privilege or firewall mutation");}
 // Reached only when every check passed; aspects records the pass count.
 File.WriteAllText(Path.Combine(state,"qualification.json"),JsonSerializer.Serialize(new{verdict="PASS",aspects=n,note="protocol/port/address planner; signed orchestration with explicit fake OS adapters; real signed-definition scan and authenticated recovery handlers; no live firewall or elevated agent enforcement"}));Console.WriteLine($"CLOSURE RESPONSE SELFTEST PASS {n}");return 0;}
}
