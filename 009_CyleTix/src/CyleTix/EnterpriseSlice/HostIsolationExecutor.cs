/*
 * Builds and applies a host network isolation plan, and runs verified offline commands. Plan
 * resolves the management host and gathers the machine's DNS and DHCP servers. BuildPlan then
 * turns these, through Complement, PortComplement and ExcludeLoopback, into JSON rules listing the
 * addresses, ports and IP protocols outside the permitted management, DNS, DHCP, loopback and IPv6
 * neighbor-discovery traffic. Execute stores that plan in the state directory and hands it to a
 * PowerShell script, whose receipt says whether the change was verified. OfflineCommand.Run checks
 * a command file, then records one attempt file per command id while holding an exclusive lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
namespace CyleTix.EnterpriseSlice;
internal static class HostIsolationExecutor{
 internal static string[]Complement(IEnumerable<IPAddress>exceptions,int bytes){var max=(BigInteger.One<<(bytes*8))-BigInteger.One;BigInteger next=0;var ranges=new List<string>();
  // Left-pads the big-endian magnitude to the family width, since ToByteArray drops leading zero
  // bytes.
  string ip(BigInteger value){var bs=value.ToByteArray(isUnsigned:true,isBigEndian:true);var full=new byte[bytes];bs.CopyTo(full,bytes-bs.Length);return new IPAddress(full).ToString();}
  void add(BigInteger lo,BigInteger hi){if(lo<=hi)ranges.Add(lo==hi?ip(lo):$"{ip(lo)}-{ip(hi)}");}
  foreach(var value in exceptions.Where(x=>x.GetAddressBytes().Length==bytes).Select(x=>new BigInteger(x.GetAddressBytes(),isUnsigned:true,isBigEndian:true)).Distinct().Order()){add(next,value-BigInteger.One);next=value+BigInteger.One;}add(next,max);
  return ranges.ToArray();}
 /// <summary>
 /// Windows only. The lease defaults to 180 seconds, and the management host must resolve within 10
 /// seconds to 1..32 addresses. Only DNS servers of interfaces that are up are used. DHCP adds the
 /// IPv4 broadcast and the DHCPv6 multicast groups, and Uri.Port supplies the scheme's default port
 /// when the URL names none.
 /// </summary>
 internal static async Task<JsonObject>Plan(AgentConfig cfg,JsonNode p){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();int seconds=p["lease_seconds"]?.GetValue<int>()??180;if(seconds is<30 or>900)throw new InvalidDataException("isolation lease must be 30..900 seconds");var management=new Uri(cfg.Url);var addresses=await Dns.GetHostAddressesAsync(management.DnsSafeHost).WaitAsync(TimeSpan.FromSeconds(10));if(addresses.Length is 0 or>32)throw new InvalidDataException("management resolution");var dns=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up).SelectMany(n=>n.GetIPProperties().DnsAddresses).Distinct().ToArray();var dhcp=NetworkInterface.GetAllNetworkInterfaces().SelectMany(n=>n.GetIPProperties().DhcpServerAddresses).Concat([IPAddress.Broadcast,IPAddress.Parse("ff02::1:2"),IPAddress.Parse("ff05::1:3")]);return BuildPlan(addresses,management.Port,dns,dhcp,seconds,management.DnsSafeHost);}
 /// <summary>
 /// Normalize rebuilds each address from its bytes, dropping any IPv6 scope ID, so Distinct and
 /// Contains compare bytes only. Catch-all TCP and UDP rules cover addresses outside the endpoints
 /// and loopback. Each endpoint then gets rules whose remote ports complement its roles. A DNS
 /// server that is also the DHCPv4 server gets TCP 0-52,54-65535 and UDP 0-52,54-66,68-65535. It
 /// also gets a UDP rule for remote port 67 from local 0-67,69-65535. Add skips empty address
 /// lists.
 /// </summary>
 internal static JsonObject BuildPlan(IEnumerable<IPAddress>management,int port,IEnumerable<IPAddress>dns,IEnumerable<IPAddress>dhcp,int seconds=180,string host="configured management"){if(port is<1 or>65535)throw new InvalidDataException("management port");IPAddress Normalize(IPAddress ip)=>new(ip.GetAddressBytes());var mg=management.Select(Normalize).Distinct().ToArray();var dn=dns.Select(Normalize).Distinct().ToArray();var dh=dhcp.Select(Normalize).Distinct().ToArray();var endpoints=mg.Concat(dn).Concat(dh).Where(x=>!IPAddress.IsLoopback(x)).Distinct().ToArray();string[]Outside(IEnumerable<IPAddress>allowed)=>Complement(allowed.Append(IPAddress.IPv6Loopback),4).SelectMany(ExcludeLoopback).Concat(Complement(allowed.Append(IPAddress.IPv6Loopback),16)).ToArray();var rules=new JsonArray();void Add(string protocol,string[]remote,string[]?remotePorts=null,string[]?localPorts=null){if(remote.Length==0)return;rules.Add(new JsonObject{["protocol"]=protocol,["remote_addresses"]=new JsonArray(remote.Select(x=>JsonValue.Create(x)).ToArray()),["remote_ports"]=remotePorts is null?null:new JsonArray(remotePorts.Select(x=>JsonValue.Create(x)).ToArray()),["local_ports"]=localPorts is null?null:new JsonArray(localPorts.Select(x=>JsonValue.Create(x)).ToArray())});}Add("TCP",Outside(endpoints),null,null);Add("UDP",Outside(endpoints),null,null);foreach(var ip in endpoints){var tcp=new List<int>();var udp=new List<int>();if(mg.Contains(ip))tcp.Add(port);if(dn.Contains(ip)){tcp.Add(53);udp.Add(53);}if(dh.Contains(ip))udp.Add(ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?67:547);Add("TCP",[ip.ToString()],PortComplement(tcp),null);Add("UDP",[ip.ToString()],PortComplement(udp),null);if(dh.Contains(ip))Add("UDP",[ip.ToString()],[ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?"67":"547"],PortComplement([ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?68:546]));}
  // Protocols other than 6, 17 and 58 get a rule over all non-loopback addresses. Protocol 58
  // keeps only IPv4 ranges, judged by each range's first address, because IPv6 ICMPv6 is handled
  // below.
  var proto=Outside(Array.Empty<IPAddress>());for(int n=0;n<=255;n++){if(n is 6 or 17 or 58)continue;Add(n.ToString(),proto,null,null);}Add("58",proto.Where(x=>IPAddress.Parse(x.Split('-')[0]).AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork).ToArray(),null,null);
  // The neighbor ranges cover all IPv6 addresses except ::1, fe80::/10 and ff02::/16. The last
  // rule covers those two prefixes with every ICMPv6 type but 133..136, leaving router and
  // neighbor discovery out of the rules.
  string[] neighbor={"::","::2-fe7f:ffff:ffff:ffff:ffff:ffff:ffff:ffff","fec0::-ff01:ffff:ffff:ffff:ffff:ffff:ffff:ffff","ff03::-ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff"};Add("ICMPv6",neighbor,null,null);rules.Add(new JsonObject{["protocol"]="ICMPv6",["remote_addresses"]=new JsonArray("fe80::/10","ff02::/16"),["icmp_types"]=new JsonArray(Enumerable.Range(0,256).Where(x=>x<133||x>136).Select(x=>JsonValue.Create(x.ToString())).ToArray())});return new JsonObject{["lease_seconds"]=seconds,["management_host"]=host,["management_port"]=port,["rules"]=rules,["scope"]="TCP management port; TCP/UDP DNS 53; DHCP 67/68 and 547/546; loopback; IPv6 link-local neighbor/router discovery 133..136 only"};}
 /// <summary>
 /// Returns the ports 0..65535 not listed, e.g. [53] gives 0-52 and 54-65535, and an empty input
 /// gives 0-65535.
 /// </summary>
 internal static string[]PortComplement(IEnumerable<int>ports){int next=0;var ranges=new List<string>();foreach(var port in ports.Distinct().Order()){if(next<port)ranges.Add(next==port-1?next.ToString():$"{next}-{port-1}");next=port+1;}if(next<=65535)ranges.Add(next==65535?"65535":$"{next}-65535");return[.. ranges];}
 static IEnumerable<string>ExcludeLoopback(string range){var parts=range.Split('-');var lo=ToUInt32(parts[0]);var hi=ToUInt32(parts[^1]);if(hi<0x7F000000u||lo>0x7FFFFFFFu){yield return range;yield break;}
 if(lo<0x7F000000u)yield return $"{FromUInt32(lo)}-126.255.255.255";if(hi>0x7FFFFFFFu)yield return $"128.0.0.0-{FromUInt32(hi)}";}
 /// <summary>
 /// Big-endian conversion between dotted IPv4 text and its 32-bit value, used by ExcludeLoopback to
 /// compare range ends.
 /// </summary>
 internal static uint ToUInt32(string s){var b=IPAddress.Parse(s).GetAddressBytes();return (uint)b[0]<<24|(uint)b[1]<<16|(uint)b[2]<<8|b[3];}
 internal static string FromUInt32(uint n)=>new IPAddress(new byte[]{(byte)(n>>24),(byte)(n>>16),(byte)(n>>8),(byte)n}).ToString();
 /// <summary>
 /// Isolation is refused outright on one fixed machine name. Only network.isolate builds and
 /// atomically writes a plan; any other operation runs the script as Release.
 /// </summary>
 internal static async Task<ExecutionReceipt>Execute(string operation,JsonNode parameters,string state,AgentConfig cfg){if(operation=="network.isolate"&&Environment.MachineName.Equals("dev-workstation.example",StringComparison.OrdinalIgnoreCase))return new("denied","developer-machine isolation is prohibited");EnterpriseRoamingGuard.Protect(state);var request=operation=="network.isolate"?await Plan(cfg,parameters):null;var request2=Path.Combine(state,"isolation-request.json");if(request is not null)EnterpriseAgent.Atomic(request2,request.ToJsonString());
  // Status is succeeded only when the script's receipt has verified true; a null parse throws.
  var receipt=JsonNode.Parse(await EnterpriseAgent.PowerShellFile(Path.Combine(AppContext.BaseDirectory,"Invoke-HostIsolation.ps1"),["-Operation",operation=="network.isolate"?"Isolate":"Release","-State",state]))??throw new InvalidDataException("isolation receipt");return new(receipt["verified"]?.GetValue<bool>()==true?"succeeded":"failed",receipt.ToJsonString());}}
/// <summary>
/// Throws ArgumentException when the key is missing or is the last argument.
/// </summary>
static class OfflineCommand{static string Arg(string key,ref string[]args){var i=Array.IndexOf(args,key);if(i<0||i+1>=args.Length)throw new ArgumentException(key);return args[i+1];}
 /// <summary>
 /// The payload must decode to at most 32768 bytes and carry a 32-hex-digit id before verification.
 /// The lock file, opened with FileShare.None and held until return, makes concurrent runs fail. A
 /// "failed" placeholder is written before execution, so an interrupted run leaves a record and its
 /// replay is refused.
 /// </summary>
 internal static async Task<int>Run(string[]args){try{var state=Path.GetFullPath(Arg("--state",ref args));EnterpriseRoamingGuard.Protect(state);var configPath=Arg("--config",ref args);EnterpriseRoamingGuard.AssertAdminProvisionedFile(configPath);var cfg=JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(configPath),new JsonSerializerOptions{PropertyNameCaseInsensitive=true})!;var cmd=JsonNode.Parse(File.ReadAllText(Arg("--command",ref args)))!;var ct=Convert.FromBase64String(cmd["payload"]!.GetValue<string>());if(ct.Length>32768)throw new InvalidDataException("Command limit");var id=JsonNode.Parse(ct)!["id"]!.GetValue<string>();if(id.Length!=32||id.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Command id");var inner=EnterpriseAgent.VerifyCommand(cmd,id,cfg,DateTimeOffset.UtcNow.ToUnixTimeSeconds());using var commandLock=new FileStream(Path.Combine(state,"agent.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);var attempt=Path.Combine(state,$"command-{id}.json");if(File.Exists(attempt))throw new InvalidDataException("Command already attempted; replay refused");EnterpriseAgent.Atomic(attempt,JsonSerializer.Serialize(new ExecutionReceipt("failed","Execution started; interrupted outcome must be reconciled")));
// Exit codes: 0 succeeded, 3 unsupported, 2 any other status or exception. Only the exception type
// name is printed.
var receipt=await EnterpriseAgent.Execute(inner,new JsonObject(),state,cfg);var result=JsonSerializer.Serialize(receipt);EnterpriseAgent.Atomic(attempt,result);EnterpriseAgent.Atomic(Arg("--receipt",ref args),result);return receipt.Status=="succeeded"?0:receipt.Status=="unsupported"?3:2;}catch(Exception ex){Console.Error.WriteLine("COMMAND FAILED: "+ex.GetType().Name);return 2;}}}
