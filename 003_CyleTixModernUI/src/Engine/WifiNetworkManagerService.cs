using System.Diagnostics; using System.Globalization; using System.Net; using System.Net.NetworkInformation; using System.Net.Sockets; using System.Text; using System.Text.RegularExpressions;
namespace CyleTix.ModernUI.Engine;
internal static class WifiNetworkManagerService{
 /// <summary>
 /// Excludes loopback, unspecified, IPv6 link-local and IPv4 169.254.x.x addresses.
 /// </summary>
 public static bool UsableGateway(IPAddress address)=>!IPAddress.IsLoopback(address)&&!address.Equals(IPAddress.Any)&&!address.Equals(IPAddress.IPv6Any)&&!address.IsIPv6LinkLocal&&!(address.AddressFamily==AddressFamily.InterNetwork&&address.GetAddressBytes()[0]==169&&address.GetAddressBytes()[1]==254);
 /// <summary>
 /// Lower sorts first: physical outweighs up, which outweighs Wi-Fi. A physical, up, wired adapter
 /// ranks 1; a virtual, down Wi-Fi adapter ranks 6.
 /// </summary>
 public static int AdapterRank(bool physical,bool up,bool wifi)=>(physical?0:4)+(up?0:2)+(wifi?0:1);
 public static bool IsVirtual(NetworkInterface n)=>Regex.IsMatch(n.Name+" "+n.Description,@"vEthernet|virtual|hyper-v|vmware|vpn|tunnel|loopback|tap|tun|wi-fi direct|filter driver|packet scheduler|qos|wfp|lightweight",RegexOptions.IgnoreCase);
 public static bool IsPhysicalAdapter(NetworkInterface n)=>!IsVirtual(n)&&n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211;
 public static bool VisibleAdapter(string name)=>!Regex.IsMatch(name,@"vSwitch|Extension Adapter|Extension Filter|PF1|PF-1|Loopback|WAN Miniport|Kernel Debug|6to4|Teredo|ISATAP|Native WiFi Filter|Virtual WiFi Filter|QoS Packet Scheduler|WFP |LightWeight Filter",RegexOptions.IgnoreCase);
 /// <summary>
 /// Strips every non-hex character, so "aa-bb-cc" and "AABBCC" both become "AA:BB:CC". An empty
 /// input gives "".
 /// </summary>
 public static string Mac(string mac)=>string.Join(":",Regex.Replace(mac,"[^0-9a-fA-F]","").ToUpperInvariant().Chunk(2).Select(c=>new string(c)));
 public static NetworkInterface[] Adapters()=>NetworkInterface.GetAllNetworkInterfaces().Where(n=>VisibleAdapter(n.Name+" "+n.Description)).OrderBy(n=>AdapterRank(IsPhysicalAdapter(n),n.OperationalStatus==OperationalStatus.Up,n.NetworkInterfaceType==NetworkInterfaceType.Wireless80211)).ThenBy(n=>n.Name).ToArray();
 public sealed record Connection(NetworkInterface Adapter,IPAddress Address,IPAddress Mask,IPAddress Gateway);
 /// <summary>
 /// Returns the first up, non-virtual adapter in Adapters order that has both an IPv4 address and a
 /// usable IPv4 gateway, or null.
 /// </summary>
 public static Connection? Active(){foreach(NetworkInterface n in Adapters().Where(n=>n.OperationalStatus==OperationalStatus.Up&&!IsVirtual(n)&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback)){IPInterfaceProperties p=n.GetIPProperties();UnicastIPAddressInformation? a=p.UnicastAddresses.FirstOrDefault(a=>a.Address.AddressFamily==AddressFamily.InterNetwork);GatewayIPAddressInformation? g=p.GatewayAddresses.FirstOrDefault(a=>a.Address.AddressFamily==AddressFamily.InterNetwork&&UsableGateway(a.Address));if(a!=null&&g!=null)return new(n,a.Address,a.IPv4Mask,g.Address);}return null;}
 /// <summary>
 /// Both streams are read concurrently before waiting so a full stderr pipe cannot stall the
 /// process. On timeout the whole process tree is killed, and the reads are drained before
 /// throwing. A non-zero exit yields an empty string, so callers see no matches rather than an
 /// error.
 /// </summary>
 static async Task<string> Netsh(params string[] args){var startInfo=new ProcessStartInfo("netsh.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(string a in args)startInfo.ArgumentList.Add(a);using var p=Process.Start(startInfo)??throw new IOException("Network query unavailable");var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));try{await p.WaitForExitAsync(timeout.Token);}catch{try{p.Kill(true);}catch{}await Task.WhenAll(output,error);throw new IOException("Network query timed out");}await error;return p.ExitCode==0?await output:"";}
 public static async Task<(string Ssid,string Signal)> Wireless(){string text=await Netsh("wlan","show","interfaces");return(Regex.Match(text,@"(?m)^\s*SSID\s*:\s*(.+)$").Groups[1].Value.Trim(),Regex.Match(text,@"(?m)^\s*Signal\s*:\s*(.+)$").Groups[1].Value.Trim());}
 /// <summary>
 /// SSIDs longer than 64 characters, blank or holding control characters yield "" without calling
 /// netsh. The name goes in as its own argument, so spaces need no quoting.
 /// </summary>
 public static async Task<string> StoredKey(string ssid)=>string.IsNullOrWhiteSpace(ssid)||ssid.Length>64||ssid.Any(char.IsControl)?"":Regex.Match(await Netsh("wlan","show","profile","name="+ssid,"key=clear"),@"(?m)^\s*Key Content\s*:\s*(.+)$").Groups[1].Value.Trim();
 public static async Task Discover(CancellationToken token){Connection? c=Active();if(c==null)return;var a=c.Address.GetAddressBytes();var m=c.Mask.GetAddressBytes();uint ip=ToUInt(a),mask=ToUInt(m),net=ip&mask,bcast=net|~mask;if(bcast-net<2)return;uint first=Math.Max(net+1,(ip&0xFFFFFF00)+1),last=Math.Min(bcast-1,(ip&0xFFFFFF00)+254);if(last<first)return;await Parallel.ForEachAsync(Enumerable.Range(0,checked((int)(last-first+1))),new ParallelOptions{MaxDegreeOfParallelism=32,CancellationToken=token},async(x,ct)=>{uint h=first+(uint)x;using var p=new Ping();try{await p.SendPingAsync(new IPAddress([(byte)(h>>24),(byte)(h>>16),(byte)(h>>8),(byte)h]),TimeSpan.FromMilliseconds(180),null,null,ct);}catch(PingException){}});}
 static uint ToUInt(byte[] b)=>((uint)b[0]<<24)|((uint)b[1]<<16)|((uint)b[2]<<8)|b[3];
 public static bool OnSubnet(string ip,Connection c)=>IPAddress.TryParse(ip,out IPAddress? a)&&a.AddressFamily==AddressFamily.InterNetwork&&(ToUInt(a.GetAddressBytes())&ToUInt(c.Mask.GetAddressBytes()))==(ToUInt(c.Address.GetAddressBytes())&ToUInt(c.Mask.GetAddressBytes()));
 public static async Task<HashSet<string>> Blocked()=>new HashSet<string>(Regex.Matches(await Netsh("advfirewall","firewall","show","rule","name=all"),@"CyleTix_WiFi_Isolate_((?:\d{1,3}\.){3}\d{1,3})").Select(m=>m.Groups[1].Value));
 /// <summary>
 /// Runs elevated through the shell, so output cannot be redirected; only the exit code is checked.
 /// Rules are applied one direction at a time, and a failure after "in" succeeds can leave only one
 /// direction changed.
 /// </summary>
 public static void SetIsolated(string ip,bool blocked){if(!IPAddress.TryParse(ip,out IPAddress? a)||a.AddressFamily!=AddressFamily.InterNetwork||Active() is not {} c||!OnSubnet(ip,c)||a.Equals(c.Address)||a.Equals(c.Gateway))throw new ArgumentException("Choose a neighbor on the active subnet");ip=a.ToString();foreach(string d in new[]{"in","out"}){var startInfo=new ProcessStartInfo("netsh.exe"){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};startInfo.Arguments=blocked?$"advfirewall firewall add rule name=CyleTix_WiFi_Isolate_{ip} dir={d} action=block remoteip={ip}":"advfirewall firewall delete rule name=CyleTix_WiFi_Isolate_"+ip+" dir="+d;using var p=Process.Start(startInfo)??throw new IOException("Firewall action unavailable");p.WaitForExit();if(p.ExitCode!=0)throw new IOException("Firewall action failed; check both directions before retrying");}}
 public static string AdapterDetail(NetworkInterface n){var p=n.GetIPProperties();var parts=new List<string>{n.NetworkInterfaceType==NetworkInterfaceType.Wireless80211?"Wi-Fi":IsVirtual(n)?"Virtual / VPN":"Ethernet"};if(n.OperationalStatus!=OperationalStatus.Up)parts.Add("Disconnected"+(n.NetworkInterfaceType==NetworkInterfaceType.Ethernet?" (Cable unplugged)":""));else{parts.Add($"{n.Speed/1_000_000} Mbps");string ipv4List=string.Join(", ",p.UnicastAddresses.Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork).Select(a=>a.Address));if(ipv4List.Length>0)parts.Add("IPv4: "+ipv4List);GatewayIPAddressInformation? g=p.GatewayAddresses.Where(a=>UsableGateway(a.Address)).OrderBy(a=>a.Address.AddressFamily!=AddressFamily.InterNetwork).FirstOrDefault();if(g!=null)parts.Add("Gateway: "+(g.Address.AddressFamily==AddressFamily.InterNetwork?g.Address.ToString():"IPv6 configured"));}string mac=Mac(n.GetPhysicalAddress().ToString());if(mac.Length>0)parts.Add("MAC: "+mac);return string.Join(" · ",parts);}
 static readonly Dictionary<string,string>Vendors=new(StringComparer.OrdinalIgnoreCase){["F0:ED:B8"]="Wi-Fi Router / Gateway",["00:15:5D"]="Microsoft Hyper-V Virtual Switch",["00:17:F2"]="Apple",["F0:18:98"]="Apple",["00:16:32"]="Samsung",["8C:77:12"]="Samsung",["64:09:80"]="Xiaomi",["F8:A4:5F"]="Xiaomi",["C0:EE:FB"]="OnePlus",["00:9C:C0"]="Vivo",["A8:1B:5A"]="Oppo",["0C:90:43"]="Realme",["00:1B:21"]="Intel",["3C:6A:A7"]="Intel",["00:E0:4C"]="Realtek",["50:C7:BF"]="TP-Link",["00:1F:33"]="Netgear",["00:1B:11"]="D-Link",["B0:2A:43"]="Google",["D8:07:B6"]="TP-Link"};
 /// <summary>
 /// Uses the first three octets ("AA:BB:CC", 8 characters) as the lookup key.
 /// </summary>
 public static string Vendor(string mac)=>Mac(mac).Length>=8&&Vendors.TryGetValue(Mac(mac)[..8],out string? v)?v:"Unknown / private MAC";
 /// <summary>
 /// Remaining never goes negative. Expire clears the timer and reports true only once, on the first
 /// call at or after expiry.
 /// </summary>
 public sealed class GuestTimer{public DateTimeOffset?Expires{get;private set;}public void Start(DateTimeOffset now)=>Expires=now.AddHours(1);public void Stop()=>Expires=null;public TimeSpan Remaining(DateTimeOffset now)=>Expires is {} e&&e>now?e-now:TimeSpan.Zero;public bool Expire(DateTimeOffset now){if(Expires is not {} e||now<e)return false;Stop();return true;}}
}
