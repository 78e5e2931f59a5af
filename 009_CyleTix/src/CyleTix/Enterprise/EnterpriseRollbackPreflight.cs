/*
 * Checks that a rollback from an expected installed version to an older, pinned installer can
 * begin, and records hashes of protected files so they can be compared after the rollback. Check
 * tests in order the installed version, the downgrade direction, the installer's SHA-256 pin, its
 * Authenticode signature and its file version, and stops at the first failure. Only a passing
 * Check calls Capture for the protected paths. PreservationMatches compares that snapshot with a
 * later Capture.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using CyleTix.Updater;
namespace CyleTix.Enterprise;

public static class EnterpriseRollbackPreflight
{
    public sealed record Result(bool Ready,string Reason,string CurrentVersion,string TargetVersion,string InstallerSha256,IReadOnlyDictionary<string,string> PreservationHashes);

    public static Result Check(string installedGui,string targetInstaller,string expectedInstallerSha256,Version expectedCurrent,Version expectedTarget,IReadOnlyDictionary<string,string> protectedPaths)
    {
        // A missing file yields "missing" and a file with no version resource yields "unknown";
        // neither parses, so both are denied on the next line.
        var current=File.Exists(installedGui)?FileVersionInfo.GetVersionInfo(installedGui).FileVersion??"unknown":"missing";
        // Denials carry an empty installer hash and no preservation hashes.
        Result Deny(string reason)=>new(false,reason,current,expectedTarget.ToString(),"",new Dictionary<string,string>());
        if(!Version.TryParse(current,out var installed)||installed!=expectedCurrent)return Deny("expected current version is not installed");
        // Equal versions are denied too, so only a strict downgrade passes.
        if(expectedTarget>=expectedCurrent)return Deny("target must be older than current");
        // The pin must be exactly 64 hex characters, the length of a SHA-256 hex digest.
        if(!File.Exists(targetInstaller)||expectedInstallerSha256.Length!=64||expectedInstallerSha256.Any(c=>!Uri.IsHexDigit(c)))return Deny("pinned target installer required");
        var hash=Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(targetInstaller)));
        if(!hash.Equals(expectedInstallerSha256,StringComparison.OrdinalIgnoreCase))return Deny("target installer hash mismatch");
        if(!AuthenticodeTrust.IsValid(targetInstaller))return Deny("target installer Windows signature validation failed");
        var targetText=FileVersionInfo.GetVersionInfo(targetInstaller).FileVersion??"";
        if(!Version.TryParse(targetText,out var targetVersion)||targetVersion!=expectedTarget)return Deny("target installer version mismatch");
        return new(true,"preflight only; installation and preservation read-back still required",current,targetText,hash,Capture(protectedPaths));
    }

    public static IReadOnlyDictionary<string,string> Capture(IReadOnlyDictionary<string,string> protectedPaths)
    {
        var result=new SortedDictionary<string,string>(StringComparer.Ordinal);
        foreach(var pair in protectedPaths)
        {
            var path=Path.GetFullPath(pair.Value);
            if(File.Exists(path))result[pair.Key]=Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
            else if(Directory.Exists(path))
            {
                // Reparse points are skipped; with IgnoreInaccessible false, an unreadable entry
                // throws instead of being left out.
                var options=new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint,IgnoreInaccessible=false};
                // Each file gets its own key, e.g. key "config" with child sub\a.json becomes
                // "config/sub/a.json"; an empty directory adds no key.
                foreach(var child in Directory.EnumerateFiles(path,"*",options).Order(StringComparer.Ordinal))result[pair.Key+"/"+Path.GetRelativePath(path,child).Replace('\\','/')]=Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(child)));
            }
            else result[pair.Key]="absent";
        }
        return result;
    }

    /// <summary>
    /// Serializing both key-ordered sequences makes the result true only when keys and hash values
    /// are identical.
    /// </summary>
    public static bool PreservationMatches(IReadOnlyDictionary<string,string> before,IReadOnlyDictionary<string,string> after)=>JsonSerializer.Serialize(before.OrderBy(k=>k.Key))==JsonSerializer.Serialize(after.OrderBy(k=>k.Key));
}
