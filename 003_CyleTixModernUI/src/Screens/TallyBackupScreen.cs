/*
 * Builds a form for a cloud Tally connection (host, user, password, folder) and restores it from
 * local settings and the backup service's stored password. Before the detect and backup actions
 * run, Save writes the current entries back to settings. Their values are then copied on the UI
 * thread and handed to background tasks. Inventory lists the local backup archives with size,
 * entry count and a hash from each archive's sidecar file, and is refreshed after each backup.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using CyleTix.ModernUI.Engine;
namespace CyleTix.ModernUI.Screens;
/// <summary>Native Tally cloud to local backup workspace with connection persistence and backup evidence.</summary>
internal sealed class TallyBackupScreen : FeatureTabsScreen
{
    public TallyBackupScreen(IScanEngine engine) : base(engine, "lux.tally.title", "lux.tally.note", "lux.tally.title")
    {
        var panel = Page();
        Hero(panel, "lux.tally.title", "lux.tally.note");
        var host = Input(panel,140,"lux.tally.host",false);
        host.Text = GuiLocalSettings.GetString("tally.host");
        var user = Input(panel,190,"lux.tally.user",false);
        user.Text = GuiLocalSettings.GetString("tally.user");
        var password = Input(panel,240,"lux.tally.password",true);
        password.Text = TallyCloudBackupService.LoadPassword();
        // The box starts ticked only when a stored password was loaded, so an empty result from
        // LoadPassword leaves it unticked.
        var remember = new CheckBox { Text = T("lux.tally.remember"), Location = new(18,284), Size = new(ContentWidth-36,32), Font=Theme.Body(10), Checked = password.Text.Length>0 };
        panel.Controls.Add(remember);
        var folder = Input(panel,330,"lux.tally.folder",false);
        folder.Text = GuiLocalSettings.GetString("tally.folder");
        var status = Copy(panel,"lux.tally.connection",386,52);
        var list = Output(panel,686,650);
        void Save()
        {
            GuiLocalSettings.SetString("tally.host", host.Text.Trim());
            GuiLocalSettings.SetString("tally.user", user.Text.Trim());
            GuiLocalSettings.SetString("tally.folder", folder.Text.Trim());
            TallyCloudBackupService.SavePassword(password.Text, remember.Checked);
        }
        void Inventory()
        {
            var items=new List<LuxuryFindingList.Item>();
            if (Directory.Exists(TallyCloudBackupService.LocalFolder))
                foreach (var zip in Directory.EnumerateFiles(TallyCloudBackupService.LocalFolder,"Tally-Cloud-Backup-*.zip").OrderDescending())
                {
                    // Size is bytes over 1048576, so 3145728 bytes shows "3.0 MB". Any failure
                    // opening the zip or reading the sidecar (zip path plus ".json", property
                    // "sha256") gives a review row with a null state instead of a saved one.
                    string detail=$"{new FileInfo(zip).Length/1048576.0:0.0} MB"; try{using var archive=ZipFile.OpenRead(zip);detail+=" · "+archive.Entries.Count+" "+T("lux.tally.files");if(File.Exists(zip+".json")){using var doc=JsonDocument.Parse(File.ReadAllText(zip+".json"));detail+=" · SHA-256 "+doc.RootElement.GetProperty("sha256").GetString();}items.Add(new(Path.GetFileName(zip),detail,T("lux.tally.saved"),true));}catch{items.Add(new(Path.GetFileName(zip),detail,T("vapt.review"),null));}
                }
            list.SetItems(items);
        }
        Inventory();
        Action(panel,448,"lux.tally.detect",async()=>{
            // Fields are read into locals here, on the UI thread, so the background task never
            // touches the controls.
            Save(); string hostValue=host.Text.Trim(),userValue=user.Text,passwordValue=password.Text,folderValue=folder.Text;
            // Detect's returned string replaces the folder field.
            folder.Text=await Task.Run(()=>TallyCloudBackupService.Detect(hostValue,userValue,passwordValue,folderValue));
            status.Text=T("lux.tally.connected");
        });
        Action(panel,506,"lux.tally.backup",async()=>{
            Save(); string hostValue=host.Text.Trim(),userValue=user.Text,passwordValue=password.Text,folderValue=folder.Text;
            await Task.Run(()=>TallyCloudBackupService.Backup(hostValue,userValue,passwordValue,folderValue));
            status.Text=T("lux.tally.done"); Inventory();
        });
        // Runs synchronously on the UI thread with the current folder text and calls Save first.
        Action(panel,564,"lux.tally.helper",()=>{TallyCloudBackupService.RdpHelper(folder.Text); status.Text=T("lux.tally.helper.done"); return Task.CompletedTask;});
        // The folder is created first so there is always a directory to open.
        Action(panel,622,"lux.tally.open",()=>{Directory.CreateDirectory(TallyCloudBackupService.LocalFolder);OpenSettings(TallyCloudBackupService.LocalFolder);return Task.CompletedTask;});
        // The embedded page is laid out at the host's column width, not the default control width.
        Width = ContentWidth; CompactUtilityPages(); UpdatePage(); ShowOnlyPage(0);
    }
}
