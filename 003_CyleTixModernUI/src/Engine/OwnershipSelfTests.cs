/*
 * Runs branding and legal checks over files shipped beside the application, passing each
 * description and its pass or fail result to the caller's check callback. It reads version
 * metadata from four binaries, then searches the EULA and the installer script in the ownership
 * folder for fixed text fragments.
 */
using System.Diagnostics;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Engine;

internal static class OwnershipSelfTests
{
    internal static void Run(Action<string, bool> check)
    {
        // A missing file is not reported as a failed check. FileVersionInfo.GetVersionInfo and
        // File.ReadAllText throw, which ends the run.
        foreach (var file in new[]{"RalleRio.exe","RalleRio.dll","CyleTix.OfflineLicensing.dll","CyleTix.Telemetry.dll"})
        {
            var path=Path.Combine(AppContext.BaseDirectory,file); var v=FileVersionInfo.GetVersionInfo(path);
            check(file+" identifies CyleTix company",v.CompanyName=="CyleTix Private Limited");
            check(file+" identifies company and author copyright",(v.LegalCopyright?.Contains("CyleTix Private Limited")??false) && v.LegalCopyright.Contains("Alex Morgan"));
            check(file+" uses CyleTix product brand",v.ProductName?.StartsWith("CyleTix",StringComparison.Ordinal)??false);
        }
        var eula=File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"ownership","EULA.txt"));
        check("EULA identifies company and author",eula.Contains("CyleTix Private Limited") && eula.Contains("Alex Morgan"));
        check("EULA preserves third-party licence rights",eula.Contains("Nothing in this") && eula.Contains("THIRD_PARTY_NOTICES.md"));
        var installer=File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"ownership","CyleTix-Release.iss"));
        // Matches are exact substrings, including the spacing inside the define line, so
        // reformatting the installer script fails these checks.
        check("Installer publisher resolves to CyleTix company",installer.Contains("#define Pub     \"CyleTix Private Limited\"") && installer.Contains("AppPublisher={#Pub}") && installer.Contains("VersionInfoCompany={#Pub}"));
        check("Installer displays company and author copyright",installer.Contains("AppCopyright=Copyright (c) 2026 CyleTix Private Limited (Alex Morgan)") && installer.Contains("VersionInfoCopyright=Copyright (c) 2026 CyleTix Private Limited (Alex Morgan)"));
        check("Installer selects the reviewed EULA",installer.Contains("LicenseFile=legal\\EULA.txt"));
    }
}
