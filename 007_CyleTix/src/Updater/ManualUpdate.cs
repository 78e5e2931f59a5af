/*
 * Checks a locally supplied installer against a signed update manifest and stages it for a manual
 * upgrade of the installed app. StageAsync runs its checks in a fixed order and returns a distinct
 * nonzero code at the first one that fails. It then copies the installer, the rollback installer
 * and the bundle files into a new folder under BackgroundUpdate.Root. Last, it writes a JSON job
 * there and starts the copied updater on it.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Updater;

internal static class ManualUpdate
{
    /// <summary>
    /// The manifest must describe this exact upgrade: Version equals target, RollbackVersion equals
    /// current, and target is strictly newer. For example, current 2.0.9 with target 2.1.0 passes,
    /// but equal versions fail. Size must be from 1 to 2147483648 bytes, and Sha256 must be 64 hex
    /// characters.
    /// </summary>
    internal static bool OfferMatches(AppUpdateManifest m, string current, string target) => UpdatePolicy.IsExactNumericVersion(current) && UpdatePolicy.IsExactNumericVersion(target) && m.Version==target && m.RollbackVersion==current && Version.Parse(target)>Version.Parse(current) && BackgroundUpdate.IsHttps(m.Url) && m.Size>0 && m.Size<=2147483648 && m.Sha256.Length==64 && m.Sha256.All(Uri.IsHexDigit);
    internal static async Task<int> StageAsync(string installer,string target,string manifestUrl)
    {
        // Every path is fixed under the Program Files folder; none comes from the arguments.
        string roots=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); string installed=Path.Combine(roots,"CyleTix"); string updater=Path.Combine(installed,"CyleTixUpdater.exe"); string app=Path.Combine(installed,"RalleRio.exe"); string key=Path.Combine(installed,"resources","update-public-key","cyletix-update-public.xml");
        if(!UpdatePolicy.IsExactNumericVersion(target)||!BackgroundUpdate.IsHttps(manifestUrl)||!File.Exists(app)||!File.Exists(key)||!File.Exists(installer)) return 26;
        // Returns 27 unless the running executable is the installed updater, comparing full paths
        // case-insensitively.
        string? proc=Process.GetCurrentProcess().MainModule?.FileName; if(proc==null||!Path.GetFullPath(proc).Equals(Path.GetFullPath(updater),StringComparison.OrdinalIgnoreCase)) return 27;
        // The app's file version is the current version; a missing version becomes an empty
        // string, which fails the numeric check.
        string current=(FileVersionInfo.GetVersionInfo(app).FileVersion??"").Trim(); if(!UpdatePolicy.IsExactNumericVersion(current)||Version.Parse(target)<=Version.Parse(current)) return 28;
        foreach(string f in BackgroundUpdate.BundleFiles) if(!File.Exists(Path.Combine(installed,f))) return 29;
        // Both updater files must pass the publisher check and have identical file versions.
        string updaterDll=Path.Combine(installed,"CyleTixUpdater.dll"); if(!Program.VerifyPublisher(updater).Ok || !Program.VerifyPublisher(updaterDll).Ok || FileVersionInfo.GetVersionInfo(updater).FileVersion!=FileVersionInfo.GetVersionInfo(updaterDll).FileVersion) return 30;
        // Redirects are off, so each request goes only to the URL given.
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};
        // A trailing ".json" is replaced, so manifest.json becomes manifest.sig; other URLs get
        // ".sig" appended. If the signature download fails, sig stays null and the verifier
        // decides.
        string json=await ReadSmallAsync(http,manifestUrl); string sigUrl=manifestUrl.EndsWith(".json",StringComparison.OrdinalIgnoreCase)?manifestUrl[..^5]+".sig":manifestUrl+".sig"; string? sig=null; try{sig=await ReadSmallAsync(http,sigUrl);}catch(HttpRequestException){}
        var (ok,_,r)=AppUpdateManifestVerifier.Validate(json,sig,File.ReadAllText(key),current); if(!ok||r is null||!OfferMatches(r,current,target)) return 31;
        // Size, hash and publisher of the given installer must match before anything is copied.
        var fi=new FileInfo(installer); if(fi.Length!=r.Size || !HashMatches(installer,r.Sha256) || !Program.VerifyPublisher(installer).Ok) return 32;
        // A new GUID names each staging folder, so separate runs get separate folders.
        BackgroundUpdate.SecureRoot(); string root=Path.Combine(BackgroundUpdate.Root,"manual-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        // The copy is checked again because the job points at the staged file, not the original.
        string pending=Path.Combine(root,"CyleTix-TotalSecurity-Setup-pending.exe"); File.Copy(installer,pending); if(new FileInfo(pending).Length!=r.Size || !HashMatches(pending,r.Sha256) || !Program.VerifyPublisher(pending).Ok) return 33;
        string rollback=Path.Combine(installed,"rollback-setup.exe"); if(r.RollbackVersion!=current || !File.Exists(rollback) || (FileVersionInfo.GetVersionInfo(rollback).FileVersion??"").Trim()!=current || !Program.VerifyPublisher(rollback).Ok) return 34;
        string savedRollback=Path.Combine(root,"CyleTix-TotalSecurity-Setup-rollback.exe"); File.Copy(rollback,savedRollback); if(!Program.VerifyPublisher(savedRollback).Ok || BackgroundUpdate.Hash(savedRollback)!=BackgroundUpdate.Hash(rollback)) return 35;
        // Each bundle copy is compared by hash with its installed source.
        foreach(string f in BackgroundUpdate.BundleFiles){string source=Path.Combine(installed,f); string saved=Path.Combine(root,f); File.Copy(source,saved); if(BackgroundUpdate.Hash(source)!=BackgroundUpdate.Hash(saved)) return 36;}
        string savedUpdater=Path.Combine(root,"CyleTixUpdater.exe"); string savedUpdaterDll=Path.Combine(root,"CyleTixUpdater.dll"); if(!Program.VerifyPublisher(savedUpdater).Ok||!Program.VerifyPublisher(savedUpdaterDll).Ok||FileVersionInfo.GetVersionInfo(savedUpdater).FileVersion!=FileVersionInfo.GetVersionInfo(savedUpdaterDll).FileVersion) return 37;
        // Both version and currentVersion hold the current version; automatic is false for this
        // manual path.
        string jobPath=Path.Combine(root,"update-job.json"); File.WriteAllText(jobPath,JsonSerializer.Serialize(new{version=current,target,installer=pending,sha256=r.Sha256,publisher="CyleTix Private Limited",rollbackPath=savedRollback,rollbackSha256=BackgroundUpdate.Hash(savedRollback),currentVersion=current,automatic=false}));
        // Returns 38 if no process starts; the staging folder is the working directory and the job
        // path is the only argument.
        using var p=Process.Start(new ProcessStartInfo(savedUpdater){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root,ArgumentList={jobPath}}); return p==null?38:0;
    }
    /// <summary>
    /// Rejects a malformed expected hash before hashing the file; the comparison ignores case.
    /// </summary>
    internal static bool HashMatches(string path,string expected) => expected.Length==64 && expected.All(Uri.IsHexDigit) && BackgroundUpdate.Hash(path).Equals(expected,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Non-success statuses throw. The body is read in 8192-byte chunks, and an IOException is
    /// thrown once the total would pass 1048576 bytes.
    /// </summary>
    internal static async Task<string> ReadSmallAsync(HttpClient http,string url)
    {
        using HttpResponseMessage response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead); response.EnsureSuccessStatusCode();
        using Stream stream=await response.Content.ReadAsStreamAsync(); using var output=new MemoryStream(); byte[] b=new byte[8192]; int count;
        while((count=await stream.ReadAsync(b))>0){ if(output.Length+count>1048576) throw new IOException("manifest_too_large"); output.Write(b,0,count);} return Encoding.UTF8.GetString(output.ToArray());
    }
}
