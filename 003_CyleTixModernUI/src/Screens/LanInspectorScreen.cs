/*
 * Builds a three-tab network screen: a device list for the local network, a list of network
 * adapters, and a guest Wi-Fi page that draws a QR code and offers sharing actions. The
 * constructor wires everything together through local functions and closures. These share the
 * blocked IP set and the active SSID and signal strings, and Render reads all three each time it
 * rebuilds the device list. Wireless status is fetched once at the end of the constructor. On the
 * first time the screen becomes visible it is fetched again, along with the stored key, unless
 * headless QA mode is set. Disposal cancels discovery and releases the timer and the QR image.
 */
using System.Diagnostics; using CyleTix.ModernUI.Controls; using CyleTix.ModernUI.Engine; using CyleTix.ModernUI.Localization; using QRCoder;
namespace CyleTix.ModernUI.Screens;
internal sealed class LanInspectorScreen:FeatureTabsScreen
{
 /// <summary>
 /// True once the last assigned wireless refresh has finished; RefreshWireless swallows its
 /// exceptions, so that task completes normally even when the query fails.
 /// </summary>
 public bool CaptureDataReady=>_wirelessStatus.IsCompleted;
 /// <summary>
 /// Clamped to the three tabs passed to the base constructor, so SelectMode(5) selects the guest
 /// tab.
 /// </summary>
 public void SelectMode(int mode){SelectTab(Math.Clamp(mode,0,2));UpdatePage();}
 /// <summary>
 /// Starts as a completed task, so CaptureDataReady is true until the end of the constructor
 /// replaces it; _lifetime's token cancels discovery scans.
 /// </summary>
 private Task _wirelessStatus=Task.CompletedTask; private readonly CancellationTokenSource _lifetime=new();
 public LanInspectorScreen(IScanEngine engine):base(engine,"lan.title","lan.subtitle","wifi.mode.devices","wifi.mode.adapters","wifi.mode.guest")
 {
  // Only the exact value "1" enables QA mode, which skips restoring the stored Wi-Fi key on first
  // show.
  bool qa=Environment.GetEnvironmentVariable("CYLETIX_HEADLESS_QA")=="1";
  var devices=Page();Hero(devices,"lux.lan.hero","wifi.devices.note");
  var metrics=Metrics(devices,138,("—","wifi.kpi.devices"),("—","wifi.kpi.adapters"),("—","wifi.kpi.blocked"));
  // Makes the whole adapter metric card, and its value, clickable so that either one jumps to the
  // adapters tab.
  metrics[1].Parent!.Controls[1].Font=Theme.Body(9f);metrics[1].Parent!.Controls[1].Height=38;metrics[1].Parent!.Cursor=System.Windows.Forms.Cursors.Hand;
  metrics[1].Parent!.Click+=(_,_)=>SelectMode(1);metrics[1].Click+=(_,_)=>SelectMode(1);
  var list=Output(devices,364,550);var connection=Copy(devices,"wifi.active.lan",316);
  // Empty activeSsid means no Wi-Fi name is known yet, and the views then fall back to "LAN"
  // wording.
  var blocked=new HashSet<string>(); string activeSsid="",signal="";
  void Render(){
    var active=WifiNetworkManagerService.Active();var neighbors=LanInspector.Read().ToList();
    if(active is not null){
      // Adds the gateway as a placeholder when the neighbor table lacks it, so the router is
      // always listed while a connection is active.
      if(!neighbors.Any(n=>n.Ip==active.Gateway.ToString()))neighbors.Add(new(active.Gateway.ToString(),"Unknown","Router / Gateway",active.Adapter.Name,false));
      // Removes this PC's own address before re-adding it with the adapter's MAC as
      // colon-separated hex pairs (bytes 0A,1B become "0A:1B"), leaving exactly one entry for it.
      neighbors.RemoveAll(n=>n.Ip==active.Address.ToString());
      var macStr=string.Join(":",active.Adapter.GetPhysicalAddress().GetAddressBytes().Select(b=>b.ToString("X2")));
      neighbors.Add(new(active.Address.ToString(),macStr,"This PC · "+Environment.MachineName,active.Adapter.Name,false));
    }
    var adapters=WifiNetworkManagerService.Adapters();
    // Counts distinct IPs on the active adapter's subnet, including the gateway and this PC; with
    // no active connection the count is 0.
    metrics[0].Text=neighbors.Where(n=>active is not null&&n.Interface==active.Adapter.Name&&WifiNetworkManagerService.OnSubnet(n.Ip,active)).Select(n=>n.Ip).Distinct().Count().ToString();
    // Shows "SSID (signal)" once Wi-Fi is known; otherwise shows counts of non-virtual Wi-Fi
    // adapters and adapters that are up. The font is shrunk to fit the width minus 8.
    metrics[1].Text=activeSsid.Length>0?activeSsid+" ("+signal+")":$"{adapters.Count(n=>n.NetworkInterfaceType==System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211&&!WifiNetworkManagerService.IsVirtual(n))} Wi-Fi · {adapters.Count(n=>n.OperationalStatus==System.Net.NetworkInformation.OperationalStatus.Up)} Active Adapters";metrics[1].Font=Draw.FitFont(metrics[1].Text,Theme.Body(12f,FontStyle.Bold),metrics[1].Width-8);metrics[2].Text=blocked.Count.ToString();
    list.SetItems(neighbors.OrderByDescending(n=>active is not null&&n.Interface==active.Adapter.Name&&WifiNetworkManagerService.OnSubnet(n.Ip,active)).ThenBy(n=>n.Ip).Select(n=>{
      bool isActiveDevice=active is not null && n.Ip==active.Address.ToString();
      bool isGateway=active is not null && n.Ip==active.Gateway.ToString();
      bool isVirtual=adapters.Any(a=>WifiNetworkManagerService.IsVirtual(a)&&a.GetIPProperties().UnicastAddresses.Any(ip=>ip.Address.ToString()==n.Ip));
      // Only ordinary peers count as LAN devices; this PC, the gateway and virtual-switch
      // addresses get no isolate or kick actions.
      bool isLan=active is not null && n.Interface==active.Adapter.Name && WifiNetworkManagerService.OnSubnet(n.Ip, active) && !isActiveDevice && !isGateway && !isVirtual;
      string wifiName=activeSsid.Length>0?activeSsid:"LAN";
      string mac=WifiNetworkManagerService.Mac(n.Mac);
      string vendor=WifiNetworkManagerService.Vendor(n.Mac);
      
      // Naming precedence is gateway, then this PC, then virtual switch, then vendor, with
      // "Network Device" when the vendor lookup returns its unknown marker.
      string deviceName=n.Ip+" · "+(isGateway?"Wi-Fi Router / Gateway ("+wifiName+")":(isActiveDevice?"This PC ("+Environment.MachineName+")":(isVirtual?"Windows Hyper-V Virtual Switch":(vendor=="Unknown / private MAC"?"Network Device":vendor))));
      string description=isGateway?"Primary Network Gateway · MAC: "+mac:(isActiveDevice?"Connected to "+wifiName+(signal.Length>0?" ("+signal+" Signal)":"")+" · MAC: "+mac:(isVirtual?"Local Virtual Network Interface · MAC: "+mac:"Connected on "+wifiName+" · Vendor: "+vendor+" · MAC: "+mac));
      string deviceStatus=isGateway?"Router / Gateway":(isActiveDevice?"This PC (Protected)":(isVirtual?"Virtual Switch":(blocked.Contains(n.Ip)?"Blocked / Isolated":"Connected on " + (activeSsid.Length>0?"Wi-Fi":"LAN"))));
      
      return new LuxuryFindingList.Item(deviceName,
        description,
        deviceStatus,
        (bool?)!blocked.Contains(n.Ip),
        isGateway?T("wifi.router.open"):(isLan?T(blocked.Contains(n.Ip)?"wifi.unblock":"wifi.isolate"):null),
        isGateway?(Action)(() => OpenSettings("http://"+active!.Gateway?.ToString())):(isLan?()=>{try{WifiNetworkManagerService.SetIsolated(n.Ip,!blocked.Contains(n.Ip));if(!blocked.Remove(n.Ip))blocked.Add(n.Ip);Render();}catch{MessageBox.Show(T("wifi.firewall.failed"));}}:null),
        isLan?T("wifi.router.kick"):null,
        isLan?()=>{Clipboard.SetText(mac + " (" + n.Ip + ")");OpenSettings("http://"+active!.Gateway?.ToString());}:null);
    }).ToList());
  }
  // After discovery, blocked is replaced with the firewall's current list before re-rendering.
  Action(devices,262,"wifi.scan",async()=>{await WifiNetworkManagerService.Discover(_lifetime.Token);blocked=await WifiNetworkManagerService.Blocked();Render();},18,340);
  // A failure in the first render shows the empty text instead of escaping the constructor.
  try{Render();}catch{list.Text=T("lan.empty");}

  // Network adapters tab
  var adaptersPage=Page();
  Hero(adaptersPage,"wifi.adapters.hero","wifi.adapters.note");
  var adapterList=Output(adaptersPage,138,720);
  void RenderAdapters() {
    var adapters=WifiNetworkManagerService.Adapters();
    adapterList.SetItems(adapters.Select(n => {
      bool connected = n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up;
      // An adapter that is up reads as connected; otherwise physical adapters read as disconnected
      // and all others as standby.
      return new LuxuryFindingList.Item(n.Name + " · " + n.Description, 
        WifiNetworkManagerService.AdapterDetail(n), 
        T(connected ? "wifi.connected" : (WifiNetworkManagerService.IsPhysicalAdapter(n) ? "wifi.disconnected" : "wifi.standby")), 
        connected, 
        T("wifi.adapter.settings"), 
        () => OpenSettings("ms-settings:network-status"));
    }).ToList());
  }
  try { RenderAdapters(); } catch { adapterList.Text = T("lan.empty"); }

  var guest=Page();Hero(guest,"wifi.guest.hero","wifi.guest.note");CompactHero(guest);
  var qrBox=new PictureBox{Name="GuestQrPreview",Location=new(0,110),Size=new(150,150),BorderStyle=BorderStyle.FixedSingle,BackColor=Color.White,SizeMode=PictureBoxSizeMode.Zoom};
  guest.Controls.Add(qrBox);
  var scanCaption=MakeLabel(T("wifi.scan.caption"),Theme.Small(8.5f),Theme.TextMuted,0,266,154);
  scanCaption.Height=38;
  guest.Controls.Add(scanCaption);
  int left=166;
  int rightWidth=ContentWidth-left;
  var ssid=Input(guest,110,"wifi.ssid");var password=Input(guest,110,"wifi.password",true);
  // The two inputs split the right column minus 74 (the 58-pixel show button plus two 8-pixel
  // gaps); for example, rightWidth 600 gives 263 each.
  int inputWidth=(rightWidth-74)/2;
  ssid.SetBounds(left,110,inputWidth,30);password.SetBounds(left+inputWidth+8,110,inputWidth,30);
  ssid.Font=password.Font=Theme.Body(9f);
  var show=new FlatButton{Text=T("wifi.show"),Location=new(ContentWidth-58,110),Size=new(58,30),Font=Theme.Small(9f)};
  show.Click+=(_,_)=>{password.UseSystemPasswordChar=!password.UseSystemPasswordChar;show.Text=T(password.UseSystemPasswordChar?"wifi.show":"wifi.hide");};
  guest.Controls.Add(show);
  var status=Copy(guest,"wifi.timer.idle",154,52);
  status.Left=left;
  status.Width=rightWidth;
  status.Font=Theme.Small(9f);
  var timerState=new WifiNetworkManagerService.GuestTimer();
  var timer=new System.Windows.Forms.Timer{Interval=1000};
  // Ticks every second; once Expire reports the guest period is over, the timer stops and the user
  // is notified once.
  timer.Tick+=(_,_)=>{if(timerState.Expire(DateTimeOffset.Now)){timer.Stop();status.Text=T("wifi.timer.expired");MessageBox.Show(FindForm(),T("wifi.timer.expired"),T("wifi.mode.guest"));}};
  // Detaches the image before disposing it, so the PictureBox never holds a disposed bitmap.
  void ClearQr(){var old=qrBox.Image;qrBox.Image=null;old?.Dispose();}
  ssid.TextChanged+=(_,_)=>ClearQr();password.TextChanged+=(_,_)=>ClearQr();
  ssid.Text="CyleTix-Guest-WiFi";password.Text="GuestPass#2026";
  void RenderQr(){var qr=GuestWifiPass.Qr(ssid.Text,password.Text,148);ClearQr();qrBox.Image=qr;}
  RenderQr();
  // Reloads the blocked list and wireless state, then preloads the SSID and its stored key. Each
  // await is followed by an IsDisposed check, so nothing touches a disposed screen.
  async Task RestoreGuestSettings()
  {
    try
    {
      blocked = await WifiNetworkManagerService.Blocked();
      if (IsDisposed) return;
      Render();
      var active = await WifiNetworkManagerService.Wireless();
      if (IsDisposed) return;
      activeSsid = active.Ssid; signal = active.Signal; Render();
      connection.Text = string.IsNullOrEmpty(active.Ssid) ? T("wifi.active.lan") : active.Ssid + " · " + active.Signal;
      if (!string.IsNullOrEmpty(active.Ssid))
      {
        ssid.Text = active.Ssid;
        // Cleared before the key lookup, so an old password is never shown beside the new SSID.
        password.Clear();
        var key = await WifiNetworkManagerService.StoredKey(active.Ssid);
        if (!IsDisposed)
        {
          password.Text = key;
          RenderQr();
        }
      }
    }
    catch { if (!IsDisposed) connection.Text = T("wifi.active.lan"); }
  }
  async Task RefreshWireless()
  {
    try
    {
      // Errors are swallowed, so the task assigned to _wirelessStatus always completes.
      var w=await WifiNetworkManagerService.Wireless();
      if(!IsDisposed){activeSsid=w.Ssid;signal=w.Signal;connection.Text=activeSsid.Length>0?activeSsid+" · "+signal:T("wifi.active.lan");Render();}
    }catch{}
  }
  var loaded = false;
  // The loaded flag limits this work to the first time the screen becomes visible.
  VisibleChanged += async (_, _) =>
  {
    if (Visible && !loaded)
    {
      loaded = true;
      if (!qa) await RestoreGuestSettings();
      else
      {
        try
        {
          var w=await WifiNetworkManagerService.Wireless();
          if(!IsDisposed){activeSsid=w.Ssid;signal=w.Signal;Render();}
        }catch{}
      }
    }
  };
  var actions=new List<Control>();
  // Redraws the preview from the current fields, then copies a card image; the card is disposed
  // once the clipboard holds it.
  void CopyCard(){RenderQr();using var card=GuestWifiPass.Card(ssid.Text,password.Text);Clipboard.SetImage(card);status.Text=T("wifi.copied");}
  void AddAction(string key,Func<Task> action)
  {
    var b=Action(guest,0,key,action,18,260);
    // Each button takes half of the right column minus 16 pixels.
    b.Size=new((rightWidth-16)/2,40);
    b.Font=Theme.Small(9f,FontStyle.Bold);
    actions.Add(b);
  }
  AddAction("wifi.generate",()=>{RenderQr();return Task.CompletedTask;});
  AddAction("wifi.copy",()=>{CopyCard();return Task.CompletedTask;});
  AddAction("wifi.whatsapp",()=>{CopyCard();OpenSettings(GuestWifiPass.WhatsAppUrl(ssid.Text));return Task.CompletedTask;});
  // Overwrites a single HTML pass under the common application data folder, creating the folder if
  // needed, and then opens it.
  AddAction("wifi.print",()=>{RenderQr();var path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"CyleTix","guest-wifi-pass.html");Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllText(path,GuestWifiPass.Html(ssid.Text,password.Text),System.Text.Encoding.UTF8);OpenSettings(path);return Task.CompletedTask;});
  AddAction("wifi.save",()=>{RenderQr();using var d=new SaveFileDialog{Filter="PNG (*.png)|*.png",FileName="CyleTix-Guest-WiFi-QR.png"};if(d.ShowDialog(FindForm())==DialogResult.OK){using var card=GuestWifiPass.Card(ssid.Text,password.Text);card.Save(d.FileName,System.Drawing.Imaging.ImageFormat.Png);status.Text=L.T("wifi.saved.path",d.FileName);}return Task.CompletedTask;});
  AddAction("wifi.timer.start",()=>{timerState.Start(DateTimeOffset.Now);timer.Start();status.Text=T("wifi.timer.running");return Task.CompletedTask;});
  // Stopping also clears the QR and the password, so the old pass cannot be shared again without
  // re-entering it.
  AddAction("wifi.timer.stop",()=>{timerState.Stop();timer.Stop();ClearQr();password.Clear();status.Text=T("wifi.timer.stopped");return Task.CompletedTask;});
  AddAction("wifi.portal",()=>{var active=WifiNetworkManagerService.Active();if(active is not null)OpenSettings("http://"+active.Gateway);return Task.CompletedTask;});
  var toolbar=Toolbar(guest,214,actions.ToArray());
  toolbar.Left=left;
  toolbar.Width=rightWidth;
  // Capping the width keeps the toolbar inside the right column; PerformLayout applies the new
  // bounds at once.
  toolbar.MaximumSize=new Size(rightWidth, 0);
  toolbar.PerformLayout();
  _wirelessStatus=RefreshWireless();
  // Cancels pending discovery before disposing the token source, then releases the timer and the
  // preview image.
  Disposed+=(_,_)=>{_lifetime.Cancel();_lifetime.Dispose();timer.Dispose();ClearQr();};
  CompactUtilityPages();UpdatePage();
 }
}
