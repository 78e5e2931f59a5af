/*
 * Finds startup entries in the registry Run keys and the Startup folders, toggles them through
 * Explorer's StartupApproved values, and measures and deletes cleanup files. Both startup paths
 * read from GetAllStartupApps: listing merges entries that share a StartupIdentity, and toggling
 * reapplies the change to every raw entry with that identity. Cleanup turns a category name into
 * root folders, walks them with SafeFiles, and filters the files by name or extension. Directory
 * walks and deletes skip reparse points, and access errors are swallowed rather than thrown.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace CyleTix.ModernUI.Engine;

public sealed partial class WindowsPerformanceService : IPerformanceService
{
    /// <summary>
    /// Category names are matched by exact string in Candidates and GetCleanupCategories, so
    /// renaming one here needs the same change there.
    /// </summary>
    private static readonly string[] Categories=["Temporary files","Thumbnail cache","Crash dumps","Browser caches"];
    private const string ApprovalRoot=@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    public IReadOnlyList<StartupApp> GetStartupApps(){
        // Entries with the same identity collapse into the first one found, which counts as
        // enabled if any of its duplicates is; the result is sorted by name, ignoring case.
        return GetAllStartupApps().GroupBy(a=>StartupIdentity(a.Command),StringComparer.OrdinalIgnoreCase).Select(g=>g.First() with {Enabled=g.Any(a=>a.Enabled)}).OrderBy(a=>a.Name,StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// Splits a command into target and arguments so that differently quoted or expanded forms
    /// compare equal; for example "C:/Apps/tool.exe" /min becomes C:\Apps\tool.exe|/min, and a
    /// command with no recognised extension is returned expanded and trimmed.
    /// </summary>
    internal static string StartupIdentity(string command){
        var expanded=Environment.ExpandEnvironmentVariables(command).Trim();
        var match=System.Text.RegularExpressions.Regex.Match(expanded,@"^""?(.*?\.(?:exe|com|cmd|bat|lnk))""?(.*)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if(!match.Success)return expanded;
        return match.Groups[1].Value.Replace('/','\\').Trim()+"|"+match.Groups[2].Value.Trim();
    }
    /// <summary>
    /// Drops a trailing underscore followed by at least 16 hex digits, so Updater_0123456789ABCDEF
    /// becomes Updater.
    /// </summary>
    internal static string FriendlyName(string name){
        name=System.Text.RegularExpressions.Regex.Replace(name,"_[0-9A-F]{16,}$","",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return name.Equals("MicrosoftEdgeAutoLaunch",StringComparison.OrdinalIgnoreCase)?"Microsoft Edge Auto-Launch":name;
    }
    /// <summary>
    /// Gathers raw entries without merging duplicates, so one command can appear several times.
    /// </summary>
    IReadOnlyList<StartupApp> GetAllStartupApps(){
        var items=new List<StartupApp>();
        foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine}){
            // CurrentUser is read only in the 64-bit view; LocalMachine is read in both views, and
            // its 32-bit entries are recorded under the Run32 approval folder.
            foreach(var view in hive==RegistryHive.CurrentUser ? new[]{RegistryView.Registry64} : [RegistryView.Registry64,RegistryView.Registry32]){
                try{using var baseKey=RegistryKey.OpenBaseKey(hive,view);using var key=baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");if(key==null)continue;string folder=view==RegistryView.Registry32?"Run32":"Run";foreach(var n in key.GetValueNames()){var cmd=key.GetValue(n)?.ToString()??"";items.Add(new StartupApp(FriendlyName(n),Publisher(cmd,hive.ToString()),ImpactLevel.Unknown,ReadEnabled(hive,folder,n),cmd,hive==RegistryHive.LocalMachine,folder,n));}}
                catch(Exception ex)when(ex is UnauthorizedAccessException or System.Security.SecurityException or IOException){}
            }
        }
        // Startup-folder files except .ini are listed, and All Users files check their approval
        // state in LocalMachine first.
        foreach(var folderId in new[]{Environment.SpecialFolder.Startup,Environment.SpecialFolder.CommonStartup}){var folder=Environment.GetFolderPath(folderId);if(!Directory.Exists(folder))continue;foreach(var file in SafeFiles(folder,false)){if(Path.GetExtension(file).Equals(".ini",StringComparison.OrdinalIgnoreCase))continue;var common=folderId==Environment.SpecialFolder.CommonStartup;var name=Path.GetFileName(file);items.Add(new StartupApp(Path.GetFileNameWithoutExtension(file),common?"All users startup":"User startup",ImpactLevel.Unknown,ReadEnabled(common?RegistryHive.LocalMachine:RegistryHive.CurrentUser,"StartupFolder",name),file,common,"StartupFolder",name));}}
        return [.. items.OrderBy(a=>a.Name,StringComparer.OrdinalIgnoreCase)];
    }
    /// <summary>
    /// A missing or empty approval value means enabled; the entry's own hive and then CurrentUser
    /// are checked, and any value whose first byte has bit 0 set marks it disabled.
    /// </summary>
    static bool ReadEnabled(RegistryHive hive,string folder,string name){bool enabled=true;foreach(var checkedHive in new[]{hive,RegistryHive.CurrentUser}.Distinct()){using var baseKey=RegistryKey.OpenBaseKey(checkedHive,RegistryView.Registry64);using var key=baseKey.OpenSubKey(ApprovalRoot+folder);if(key?.GetValue(name) is byte[] data&&data.Length>0)enabled&=(data[0]&1)==0;}return enabled;}
    /// <summary>
    /// Builds a 12-byte value whose first byte is 0x02 when enabled or 0x03 when disabled; only the
    /// disabled form stores the UTC time as a FILETIME at offset 4, which leaves bit 0 set for
    /// ReadEnabled to see.
    /// </summary>
    internal static byte[] ApprovalPayload(bool enabled,DateTime utc){var payload=new byte[12];payload[0]= enabled ? (byte)0x02 : (byte)0x03;if(!enabled)BitConverter.GetBytes(utc.ToFileTimeUtc()).CopyTo(payload,4);return payload;}
    public bool SetStartupItemEnabled(StartupApp entry,bool enabled,out string message){
        // Changes every raw entry that shares the identity, so duplicates from other hives or
        // views stay in step with the merged listing.
        var matches=GetAllStartupApps().Where(a=>StartupIdentity(a.Command).Equals(StartupIdentity(entry.Command),StringComparison.OrdinalIgnoreCase)).ToArray();
        message="";
        if(matches.Length==0)return false;
        // Stops at the first failure and returns its message, leaving earlier matches already
        // changed.
        foreach(var item in matches)if(!SetSingleStartupItemEnabled(item,enabled,out message))return false;
        return true;
    }
    static void WriteApproval(RegistryHive hive,StartupApp entry,byte[] data){using var root=RegistryKey.OpenBaseKey(hive,RegistryView.Registry64);using var key=root.CreateSubKey(ApprovalRoot+entry.ApprovalFolder,true);key.SetValue(entry.ApprovalName,data,RegistryValueKind.Binary);}
    /// <summary>
    /// Throws unless exactly one merged entry has the exact name and the toggle succeeds.
    /// </summary>
    public void SetStartupEnabled(string appName,bool enabled){var matches=GetStartupApps().Where(a=>a.Name==appName).ToList();if(matches.Count!=1||!SetStartupItemEnabled(matches[0],enabled,out _))throw new InvalidOperationException("Select a specific startup entry and approve the change.");}
    static string Publisher(string command,string fallback)
    { try{var path=command.StartsWith('"')?command.Split('"')[1]:command.Split(' ')[0];return FileVersionInfo.GetVersionInfo(path).CompanyName??fallback;}catch{return fallback;} }
    static IEnumerable<string> Candidates(string category)
    {
        var local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var roots=category switch
        {
            "Temporary files"=>new[]{Path.GetTempPath(),Path.Combine(local,"Temp"),Path.Combine(windows,"Temp")},
            "Browser caches"=>BrowserCacheRoots(local).ToArray(),
            "Thumbnail cache"=>[Path.Combine(local,@"Microsoft\Windows\Explorer")],
            "Crash dumps"=>[Path.Combine(local,"CrashDumps"),Path.Combine(local,"Temp"),Path.Combine(windows,"Minidump")],
            _=>Array.Empty<string>()
        };
        // Duplicate roots are removed ignoring case, so a folder listed twice is not walked twice.
        foreach(var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only the thumbnail folder is read flat; the other roots are walked into subfolders.
            foreach(var file in SafeFiles(root,category!=@"Thumbnail cache"))
            {
                var name=Path.GetFileName(file);
                if(category=="Thumbnail cache"&&!(name.StartsWith("thumbcache_",StringComparison.OrdinalIgnoreCase)&&name.EndsWith(".db",StringComparison.OrdinalIgnoreCase)))continue;
                if(category=="Crash dumps"){var extension=Path.GetExtension(file).ToLowerInvariant();if(extension!=".dmp"&&extension!=".mdmp")continue;}
                yield return file;
            }
        }
    }
    static IEnumerable<string> BrowserCacheRoots(string local)
    {
        foreach(var browserRoot in new[]{@"Google\Chrome\User Data",@"Microsoft\Edge\User Data"})
        {
            var root=Path.Combine(local,browserRoot);
            if(!Directory.Exists(root))continue;
            foreach(var profile in Directory.GetDirectories(root))
            {
                // Profile folders that are reparse points are skipped; the yielded cache paths may
                // not exist, which SafeFiles accepts.
                if(((File.GetAttributes(profile)&FileAttributes.ReparsePoint)!=0))continue;
                // Profile-local cache/storage only; never cookies, passwords or history.
                foreach(var child in new[]{@"Cache\Cache_Data","Code Cache","GPUCache"})yield return Path.Combine(profile,child);
            }
        }
        var firefox=Path.Combine(local,@"Mozilla\Firefox\Profiles");
        if(Directory.Exists(firefox))foreach(var profile in Directory.GetDirectories(firefox))yield return Path.Combine(profile,"cache2");
    }
    internal static IEnumerable<string> SafeFiles(string root,bool recursive)
    {
        if(!Directory.Exists(root))yield break;
        // Uses an explicit stack instead of recursion, so deep trees cannot overflow the call
        // stack.
        var pending=new Stack<string>();pending.Push(Path.GetFullPath(root));
        while(pending.Count>0)
        {
            var current=pending.Pop();string[] files,dirs;
            try
            {
                // A folder that is a reparse point, or that cannot be read, is skipped along with
                // everything below it.
                if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)continue;
                files=Directory.GetFiles(current);dirs=recursive ? Directory.GetDirectories(current) : [];
            }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException){continue;}
            // A file whose attributes cannot be read is left out.
            foreach(var file in files){bool safe;try{safe=(File.GetAttributes(file)&FileAttributes.ReparsePoint)==0;}catch{safe=false;}if(safe)yield return file;}
            foreach(var dir in dirs)pending.Push(dir);
        }
    }
    /// <summary>
    /// Each size sums the category's distinct files, and a file that cannot be measured counts as 0
    /// bytes.
    /// </summary>
    public IReadOnlyList<CleanupCategory> GetCleanupCategories()=>Categories.Select(c=>new CleanupCategory(c,c=="Temporary files"?"Unused Windows and application temporary files.":c=="Thumbnail cache"?"Regenerable Explorer thumbnails.":"Application and Windows crash dump files.",Candidates(c).Distinct(StringComparer.OrdinalIgnoreCase).Sum(SafeLength))).ToList();
    static long SafeLength(string path){try{return new FileInfo(path).Length;}catch{return 0;}}
    public sealed record CleanupResult(long Bytes,long Files,long Skipped);
    internal static CleanupResult DeleteUnlockedFiles(IEnumerable<string> candidates)
    {
        long bytes=0,files=0,skipped=0;
        // Opening with FileShare.None fails on files another process holds open, which are counted
        // as skipped; DeleteOnClose removes the file when the stream is disposed, and its length
        // is added before that.
        foreach(var file in candidates){try{if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0){skipped++;continue;}using var stream=new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.None,4096,FileOptions.DeleteOnClose);bytes+=stream.Length;files++;}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException){skipped++;}}
        return new(bytes,files,skipped);
    }
    internal static string Quote(string s)=>"\""+s.Replace("\"","\\\"")+"\"";
}
