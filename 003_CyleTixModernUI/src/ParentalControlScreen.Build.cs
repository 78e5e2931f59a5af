using CyleTix.ModernUI.Engine; using System.Net.NetworkInformation; namespace CyleTix.ModernUI.Screens;
/// <summary>
/// Family protection: parent PIN, web categories and domains (hosts file and family DNS, applied
/// elevated), locked applications (closed by ParentalAppGuard) and study hours. Every change asks
/// for the PIN first through Authorize, once per visit.
/// </summary>
sealed partial class ParentalControlScreen
{
 public ParentalControlScreen(IScanEngine engine):base(engine,"family.title","family.subtitle","family.tab.pin","family.tab.web","family.tab.apps","family.tab.study")
 {
  _policy=ParentalControlPolicy.Load();
  var pinPage=Page();Hero(pinPage,"family.pin.title","family.pin.note");
  var state=Metrics(pinPage,138,(T(_policy.HasPin?"family.pin.set":"family.pin.none"),"family.pin.state"),(_policy.BlockedDomains().Count().ToString(),"family.kpi.domains"),(_policy.Applications.Length.ToString(),"family.kpi.apps"));
  _pin=Input(pinPage,262,"family.pin.current",true);
  var newPin=Input(pinPage,304,"family.pin.new",true);
  var pinStatus=Copy(pinPage,_policy.HasPin?"family.pin.locked":"family.pin.open",346,40);
  void Refresh(){state[0].Text=T(_policy.HasPin?"family.pin.set":"family.pin.none");state[1].Text=_policy.BlockedDomains().Count().ToString();state[2].Text=_policy.Applications.Length.ToString();}
  Action(pinPage,396,"family.pin.save",()=>{
   // SetPin checks the current PIN itself; the new one must be four digits.
   _policy.SetPin(newPin.Text,_pin.Text);_policy.Save();_unlocked=true;_pin.Clear();newPin.Clear();pinStatus.Text=T("family.pin.saved");Refresh();return Task.CompletedTask;});

  var web=Page();Hero(web,"family.web.title","family.web.note");
  var dns=Metrics(web,138,(NetworkInterface.GetAllNetworkInterfaces().Count(n=>n.OperationalStatus==OperationalStatus.Up&&UsesFamilyDns(n)).ToString(),"family.kpi.dns"),(_policy.BlockedDomains().Count().ToString(),"family.kpi.domains"));
  var categories=ParentalControlPolicy.CategoryDomains.Keys.Select((c,i)=>new CheckBox{Text=T("family.category."+c),Tag=c,Checked=_policy.Categories.Contains(c),Location=new Point(18+i%2*260,262+i/2*36),Size=new Size(240,32),Font=Theme.Body(10)}).ToArray();
  foreach(var box in categories)web.Controls.Add(box);
  var domain=Input(web,342,"family.web.domain");
  var domains=Output(web,560,420);
  void ShowDomains(){domains.SetItems(_policy.Domains.Select(d=>new LuxuryFindingList.Item(d,T("family.web.blocked"),T("family.web.listed"),null,T("lux.remove"),()=>{try{Authorize();}catch(UnauthorizedAccessException){MessageBox.Show(FindForm(),T("family.pin.required"));return;}_policy.Domains=_policy.Domains.Where(x=>x!=d).ToArray();_policy.Save();ShowDomains();Refresh();})));dns[1].Text=_policy.BlockedDomains().Count().ToString();}
  ShowDomains();
  Action(web,392,"family.web.add",()=>{Authorize();var d=ParentalControlPolicy.NormalizeDomain(domain.Text);_policy.Domains=_policy.Domains.Append(d).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();_policy.Save();domain.Clear();ShowDomains();Refresh();return Task.CompletedTask;});
  Action(web,450,"family.web.apply",async()=>{Authorize();_policy.Categories=categories.Where(c=>c.Checked).Select(c=>(string)c.Tag!).ToArray();_policy.Save();ShowDomains();Refresh();await FamilyWebEnforcement.ApplyElevated("--apply-family-web",_policy.BlockedDomains());});
  Action(web,450,"family.dns.apply",async()=>{Authorize();await FamilyWebEnforcement.ApplyElevated("--apply-family-dns");dns[0].Text=NetworkInterface.GetAllNetworkInterfaces().Count(n=>n.OperationalStatus==OperationalStatus.Up&&UsesFamilyDns(n)).ToString();},300);

  var apps=Page();Hero(apps,"family.apps.title","family.apps.note");
  var app=Input(apps,140,"family.apps.name");
  var appList=Output(apps,250,420);
  void ShowApps(){appList.SetItems(_policy.Applications.Select(a=>new LuxuryFindingList.Item(a,T("family.apps.locked"),T("family.web.listed"),null,T("lux.remove"),()=>{try{Authorize();}catch(UnauthorizedAccessException){MessageBox.Show(FindForm(),T("family.pin.required"));return;}_policy.Applications=_policy.Applications.Where(x=>x!=a).ToArray();_policy.Save();ShowApps();Refresh();})));}
  ShowApps();
  Action(apps,190,"family.apps.add",()=>{Authorize();var name=Path.GetFullPath(app.Text.Trim());_policy.Applications=_policy.Applications.Append(name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();_policy.Save();app.Clear();ShowApps();Refresh();return Task.CompletedTask;});

  var study=Page();Hero(study,"family.study.title","family.study.note");
  var studyModeBox=new CheckBox{Text=T("family.study.enable"),Checked=_policy.StudyMode,Location=new Point(18,140),Size=new Size(ContentWidth-36,32),Font=Theme.Body(10)};study.Controls.Add(studyModeBox);
  DateTimePicker Clock(int minute,int x){var p=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="HH:mm",ShowUpDown=true,Value=DateTime.Today.AddMinutes(minute),Location=new Point(x,182),Size=new Size(120,32),Font=Theme.Body(10)};study.Controls.Add(p);return p;}
  var from=Clock(_policy.StartMinute,18);var to=Clock(_policy.EndMinute,158);
  var studyState=Copy(study,_policy.IsStudyTime(DateTime.Now)?"family.study.active":"family.study.inactive",226,40);
  Action(study,276,"family.study.save",()=>{Authorize();_policy.StudyMode=studyModeBox.Checked;_policy.StartMinute=from.Value.Hour*60+from.Value.Minute;_policy.EndMinute=to.Value.Hour*60+to.Value.Minute;_policy.Save();studyState.Text=T(_policy.IsStudyTime(DateTime.Now)?"family.study.active":"family.study.inactive");return Task.CompletedTask;});
  CompactUtilityPages();UpdatePage();
 }
}
