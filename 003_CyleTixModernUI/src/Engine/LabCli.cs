/*
 * Handles the validation command line: it either prints a JSON status report or scans files
 * against the loaded definitions and prints a JSON result, also writing it to a report file when
 * one is named. The target can be running process executables, a list file of paths, one file, or
 * a directory tree. TryRun returns false when none of its flags are present, so the caller can
 * carry on; otherwise it returns true and sets an exit code. Status mode also rewrites product
 * values in the registry. Scan mode sends scan-incomplete telemetry when any path failed.
 */
using CyleTix.Telemetry;using System.Diagnostics;using System.Reflection;using System.Security.Principal;using System.ServiceProcess;using System.Text;using System.Text.Json;using System.Threading;
namespace CyleTix.ModernUI.Engine;
/// <summary>Windows-validation command line. It never requires or exposes an administrator action.</summary>
internal static class LabCli{private static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
 /// <summary>
 /// Flags match without regard to case.
 /// </summary>
 internal static bool TryRun(string[] args,out int exit){exit=0;bool status=args.Contains("--status-json",StringComparer.OrdinalIgnoreCase),scan=args.Contains("--scan-processes",StringComparer.OrdinalIgnoreCase),list=args.Contains("--scan-list",StringComparer.OrdinalIgnoreCase);
  if(!status && !scan && !list && !args.Contains("--scan-path",StringComparer.OrdinalIgnoreCase))return false;
  // In status mode the report path comes from --output, otherwise from --scan-report. Arg throws
  // when a flag has no value, and the outer catch then turns that into exit code 2.
  string? report=null; try{report=Arg(status?"--output":"--scan-report",args);
   if(status){var eng=Program.CreateEngine(false);var def=eng.GetDefinitions();bool service=ServiceRunning();var k=KernelFileShieldProbe.Probe(eng);bool rt=k.Enforcing;
    var dir=EngineHostLauncher.ResolveEngineDir();
    // definitionFiles is 0 when the engine directory cannot be resolved.
    var statusOut=new{product="CyleTix Total Security",productVersion=AppBuildInfo.Display,fileVersion=AppBuildInfo.Display,serviceRunning=service,realTimeProtection=rt,engineAvailable=eng.IsEngineAvailable,definitionFiles=dir==null?0:Directory.GetFiles(dir,"*.pav").Length,signatureCount=def.SignatureCount,definitionsReleased=def.Released.ToUniversalTime(),licenseState=eng.GetLicense().State.ToString(),kernelShield=k.Detail,kernelPolicyEnforcing=k.PolicyEnforcing};
    RefreshRegistration(service,rt,def);Write(statusOut,report);return true;}
   // --scan-processes wins over --scan-list and --scan-path. Its target is a fixed label, not a
   // path, so the existence check below skips it.
   string target=scan?"running-process-executables":System.IO.Path.GetFullPath(Arg(list?"--scan-list":"--scan-path",args)!);
   if(!scan && !File.Exists(target) && !Directory.Exists(target))throw new FileNotFoundException();
   using var loader=CyleTixEngineHost.PavDatabaseLoader.Load(EngineHostLauncher.ResolveEngineDir()?? throw new InvalidOperationException("Definitions unavailable"));
   var threats=new List<object>();var errors=new List<object>();int scanned=0,detected=0;
   var missCounts=new CyleTix.Telemetry.ScanIncompleteCounts();int skippedProcesses=0;
   var sw=new Stopwatch();
   // List mode drops blank lines and duplicates that differ only in case. A single file becomes a
   // one-element array, and a directory goes through Walk.
   var paths=scan?ProcessScan.Paths(out skippedProcesses):(list?File.ReadAllLines(target).Where(p=>!string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase):(File.Exists(target)?new[] {target} : Walk(target,errors,missCounts)));
   // Sorting makes the output order stable between runs. The stopwatch restarts for each path, so
   // latencyMs covers only that file. scanned counts only files that did not throw.
   foreach(var path in paths.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase)){sw.Restart();try{string? name=loader.Scan(path);scanned++;if(name!=null){detected++;threats.Add(new {path,threat=name,status="DETECTED",latencyMs=sw.Elapsed.TotalMilliseconds,scannedAt=DateTimeOffset.UtcNow});}}
    catch(Exception ex){errors.Add(new {path,status="ERROR",error=ex.GetType().Name});missCounts.AddError(ex.HResult==unchecked((int)0x80070020)||ex.HResult==unchecked((int)0x80070021)?"locked":(ex.GetType().Name+" "+ex.Message));}}
   // Telemetry is sent only when errors occurred, and the two waits limit the delay on exit to
   // about 15 seconds.
   if(errors.Count>0){SentryTelemetry.Initialize(System.Reflection.Assembly.GetExecutingAssembly(),false);SentryHealth.ReportScanIncomplete(scan?"cli_processes":"cli",missCounts);SentryHealth.WaitForPending(TimeSpan.FromSeconds(5));SentryTelemetry.FlushOnExit(TimeSpan.FromSeconds(10));}
   // Errors outrank detections: 3 detections plus 1 error give exit code 2, detections alone give
   // 1, and a clean scan gives 0.
   exit=errors.Count>0?2:(detected>0?1:0);Write(new{schemaVersion="1.0.2",engine="PAV 1.0.2",signatureRecords=loader.TotalRecords,target,scanned,detected,threats,errors,skippedProcesses,completedAt=DateTimeOffset.UtcNow},report);return true;
  }catch(Exception ex){exit=2;var err=new{schemaVersion="1.0.2",status="ERROR",error=ex.GetType().Name};try{Write(err,report);}catch{Write(err,null);}return true;}}
 /// <summary>
 /// Any exception, for example when the service is not installed, is reported as not running.
 /// </summary>
 internal static bool ServiceRunning(){try{using var sc=new ServiceController("BrinoZo");return sc.Status==ServiceControllerStatus.Running;}catch{return false;}}
 /// <summary>
 /// The report file is written before the console output. If that write throws inside the outer
 /// catch, the fallback writes to the console only.
 /// </summary>
 private static void Write(object value,string? report){var text=JsonSerializer.Serialize(value,Json);if(report!=null)File.WriteAllText(System.IO.Path.GetFullPath(report),text);Console.WriteLine(text);}
 /// <summary>
 /// LocalMachine is tried first, then CurrentUser. break stops after the first hive that succeeds,
 /// so at most one hive is written. Access and IO failures move on silently to the next hive.
 /// </summary>
 internal static void RefreshRegistration(bool service,bool realtime,DefinitionInfo definitions){foreach(var hive in new[]{Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryHive.CurrentUser}){try{using var root=Microsoft.Win32.RegistryKey.OpenBaseKey(hive,Microsoft.Win32.RegistryView.Registry64);using var k=root.CreateSubKey(@"SOFTWARE\CyleTix");k!.SetValue("ProductName","CyleTix Total Security");k.SetValue("Publisher","CyleTix Private Limited");k.SetValue("Version",AppBuildInfo.Display);k.SetValue("FileVersion",AppBuildInfo.Display);k.SetValue("InstallDir",AppContext.BaseDirectory);k.SetValue("ServiceRunning",service?1:0,Microsoft.Win32.RegistryValueKind.DWord);k.SetValue("RealTimeProtectionEnabled",realtime?1:0,Microsoft.Win32.RegistryValueKind.DWord);k.SetValue("DefinitionsVersion",definitions.Version);k.SetValue("DefinitionsTimestamp",definitions.Released.ToUniversalTime().ToString("o"));k.SetValue("SignatureCount",definitions.SignatureCount,Microsoft.Win32.RegistryValueKind.QWord);break;}catch(Exception ex)when(ex is UnauthorizedAccessException or System.Security.SecurityException or IOException){}}}
 /// <summary>
 /// Returns null when the flag is absent.
 /// </summary>
 private static string? Arg(string flag,string[] args){int i=Array.FindIndex(args,a=>a.Equals(flag,StringComparison.OrdinalIgnoreCase));if(i<0)return null;if(i+1>=args.Length||args[i+1].StartsWith("--"))throw new ArgumentException("Missing option value");return args[i+1];}
 /// <summary>
 /// An explicit stack avoids recursion. Reparse points are skipped so links cannot cause loops.
 /// Access errors are not ignored, so each failing directory is recorded.
 /// </summary>
 private static IEnumerable<string> Walk(string root,List<object> errors,ScanIncompleteCounts miss){var files=new List<string>();var opts=new EnumerationOptions{IgnoreInaccessible=false,AttributesToSkip=FileAttributes.ReparsePoint};var stack=new Stack<(string dir,int depth)>();stack.Push((root,0));
  // Directories below depth 64 are not entered, but files in a directory at depth 64 are still
  // collected.
  while(stack.Count>0){var (dir,depth)=stack.Pop();try{files.AddRange(Directory.EnumerateFiles(dir,"*",opts));if(depth<64)foreach(var d in Directory.EnumerateDirectories(dir,"*",opts))stack.Push((d,depth+1));}
   catch(Exception ex){errors.Add(new {path=dir,status="ERROR",error=ex.GetType().Name});miss.AddError(ex.GetType().Name+" "+ex.Message);}}
  // The whole list is built before any scanning starts.
  return files;}
}
