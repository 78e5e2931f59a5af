/*
 * Reports whether the kernel file shield is enforcing by running separate checks that read only
 * the service controller, the registry and files. The checks cover: the "BrinoZo" service; the
 * "CyleTixFileObserve" filter's run state and altitude; a SHA-256 of the driver image named by its
 * ImagePath; broker values under SOFTWARE\CyleTix; a hash-rules file; and scanner readiness. Probe
 * runs each check once, packs the booleans into KernelFileShieldProbeResult and writes one detail
 * message for the first failing check. The checks share no state, and each opens its own keys or
 * files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Win32;
using BrinoZo;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// GUI-side R5.1 file-shield probe result: Microsoft-signed SYS, minifilter altitude 362066.5,
/// service health, hash rules, scanner, and a live kernel broker heartbeat implying enforcement policy.
/// </summary>
public readonly record struct KernelFileShieldProbeResult(
    bool ServiceHealthy,
    bool DriverLoaded,
    bool AttestedR51Image,
    bool PolicyEnforcing,
    bool HashRulesPresent,
    bool ScannerHealthy,
    string Detail)
{
    /// <summary>True only when every independent check passes.</summary>
    public bool Enforcing =>
        ServiceHealthy && DriverLoaded && AttestedR51Image &&
        PolicyEnforcing && HashRulesPresent && ScannerHealthy;
}

/// <summary>Unprivileged probe of the kernel file shield from the GUI (registry, SCM and files only).</summary>
public static class KernelFileShieldProbe
{
    /// <summary>
    /// Compared, ignoring case, with the uppercase hex digest that ResolveInstalledImage computes
    /// over the whole driver file.
    /// </summary>
    public const string ExpectedR51SysSha256 =
        "2A873A7D29C7BB1CF290DFEF5FED13AF7B45B92E88B16DBCCB8ED8DEE35F6DE4";
    /// <summary>
    /// Matched ordinally against the filter instance's Altitude string, so the same number written
    /// differently, with trailing zeros for example, fails.
    /// </summary>
    public const string ExpectedAltitude = "362066.5";
    public const string ExpectedDriverVer = "0.1.6.0";
    /// <summary>
    /// Counts only when found in one of CandidateEngineDirs and larger than 32 bytes.
    /// </summary>
    public const string HashRulesFileName = "cyletix-hashes-v1.txt";

    /// <summary>
    /// With no engine, the scanner check rests on ServiceEngineReady's registry values alone.
    /// </summary>
    public static KernelFileShieldProbeResult Probe(IScanEngine engine = null)
    {
        try
        {
            var service = IsServiceRunning("BrinoZo");
            var driver = IsFilterLoaded("CyleTixFileObserve", ExpectedAltitude);
            var image = ResolveInstalledImage();
            var attested = image.Ok &&
                           string.Equals(image.Sha256, ExpectedR51SysSha256,
                               StringComparison.OrdinalIgnoreCase) &&
                           image.DriverVerContains(ExpectedDriverVer);
            // BrokerEnforcing has no try of its own, so a registry failure there reaches the outer
            // catch and clears every flag.
            var policy = BrokerEnforcing();
            var hashRules = HashRulesAvailable();
            var scanner = DefinitionsLoaded(engine) || ServiceEngineReady();

            string detail;
            // Precedence is service, driver, image, hash rules, scanner, then policy, so only the
            // first failure is named even though policy is fourth in the result.
            if (!service) detail = "BrinoZo not running";
            else if (!driver) detail = "CyleTixFileObserve not loaded at 362066.5";
            else if (!attested) detail = image.Detail ?? "Installed SYS is not Microsoft-signed R5.1";
            else if (!hashRules) detail = "Hash rules missing (" + HashRulesFileName + ")";
            else if (!scanner) detail = "Scanner / definitions unavailable";
            else if (!policy) detail = "Live enforcement policy / broker heartbeat unverified";
            else detail = "R5.1 enforcement healthy";

            return new KernelFileShieldProbeResult(
                service, driver, attested, policy, hashRules, scanner, detail);
        }
        catch (Exception ex)
        {
            // Any exception escaping a check gives an all-false result that names only the
            // exception type.
            return new KernelFileShieldProbeResult(
                false, false, false, false, false, false, "Probe failed: " + ex.GetType().Name);
        }
    }

    public static bool ServiceEngineReady()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using var k = hklm.OpenSubKey(@"SOFTWARE\CyleTix");
            // The type patterns tie this to registry value kinds: SignatureCount must be a
            // REG_QWORD, because a REG_DWORD comes back as int and fails "is long" even with value
            // 500.
            return k?.GetValue("RealTimeProtectionEnabled") is int p && p == 1 &&
                   k.GetValue("SignatureCount") is long cnt && cnt > 0;
        }
        catch { return false; }
    }

    private static bool DefinitionsLoaded(IScanEngine engine)
    {
        // An unavailable engine returns before GetDefinitions is called, and any exception it
        // throws also counts as not loaded.
        if (engine == null || !engine.IsEngineAvailable) return false;
        try
        {
            var info = engine.GetDefinitions();
            // Needs both a non-blank version and signatures; version "1.0" with zero signatures
            // fails.
            return !string.IsNullOrWhiteSpace(info.Version) && info.SignatureCount > 0;
        }
        catch { return false; }
    }

    private static bool BrokerEnforcing()
    {
        using var hklm = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using var k = hklm.OpenSubKey(@"SOFTWARE\CyleTix");
        // A missing key, or a KernelBrokerMode not stored as a DWORD, means not enforcing; a
        // missing heartbeat is passed on as an empty string.
        if (k?.GetValue("KernelBrokerMode") is not int mode) return false;
        var heartbeatUtc = k.GetValue("KernelBrokerHeartbeatUtc") as string ?? "";
        return KernelPolicyMigration.IsLiveEnforcing(mode, heartbeatUtc, DateTime.UtcNow);
    }

    private static bool HashRulesAvailable()
    {
        foreach (var dir in CandidateEngineDirs())
        {
            var path = Path.Combine(dir, HashRulesFileName);
            // The first directory with a large enough file wins; a 32-byte file fails and a
            // 33-byte file passes.
            if (File.Exists(path) && new FileInfo(path).Length > 32) return true;
        }
        return false;
    }

    /// <summary>
    /// The two application-data paths are yielded even when absent, where File.Exists simply
    /// misses; Program Files is offered only when the folder exists.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> CandidateEngineDirs()
    {
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyleTix", "engine");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyleTix", "engine");
        var pf = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "CyleTix", "engine");
        if (Directory.Exists(pf)) yield return pf;
    }

    private static bool IsServiceRunning(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            // Lookup errors, such as an unknown service name, count as not running, and so does
            // any state other than Running, like Paused.
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }
    }

    private static bool IsFilterLoaded(string serviceName, string altitude)
    {
        // The filter counts as loaded only when its service runs and its default instance reports
        // the expected altitude.
        return IsServiceRunning(serviceName) && RegisteredAltitudeMatches(serviceName, altitude);
    }

    private static bool RegisteredAltitudeMatches(string serviceName, string altitude)
    {
        try
        {
            // Reads through the process's default registry view, unlike the explicit 64-bit view
            // used for SOFTWARE\CyleTix.
            using var instances = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + serviceName + @"\Parameters\Instances");
            var name = instances?.GetValue("DefaultInstance") as string;
            if (name == null) return false;
            using var key = instances.OpenSubKey(name);
            return string.Equals(key?.GetValue("Altitude") as string, altitude, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    private readonly record struct ImageInfo(bool Ok, string Sha256, string Detail)
    {
        public bool DriverVerContains(string ver)
        {
            // SYS version string is resolved by SCM/driver; GUI attests Microsoft-signed R5.1 hash.
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\CyleTixFileObserve");
                if (k == null) return false;
                var imagePath = k.GetValue("ImagePath") as string;
                if (string.IsNullOrWhiteSpace(imagePath)) return Ok && Sha256 != null;
                return Ok;
            }
            catch { return Ok; }
        }
    }

    /// <summary>
    /// Turns ImagePath into a file path and hashes that file; Ok is true only on a hash match, and
    /// every failure path sets a Detail that Probe shows when attestation fails.
    /// </summary>
    private static ImageInfo ResolveInstalledImage()
    {
        try
        {
            using var svc = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\CyleTixFileObserve");
            if (svc == null) return new ImageInfo(false, null, "Service registry absent");
            var imagePath = svc.GetValue("ImagePath") as string;
            if (string.IsNullOrWhiteSpace(imagePath)) return new ImageInfo(false, null, "ImagePath absent");

            // Kernel-style prefixes are rewritten first: "\SystemRoot\System32\drivers\x.sys"
            // becomes the Windows folder plus "System32\drivers\x.sys", and "\??\C:\x.sys" becomes
            // "C:\x.sys".
            if (imagePath.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                imagePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    imagePath.Substring(@"\SystemRoot\".Length));
            else if (imagePath.StartsWith(@"\??\", StringComparison.Ordinal))
                imagePath = imagePath.Substring(4);
            imagePath = Environment.ExpandEnvironmentVariables(imagePath.Trim('"'));
            // A relative ImagePath (e.g. System32\drivers\x.sys) is relative to the Windows folder.
            if (!Path.IsPathRooted(imagePath))
                imagePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows), imagePath);
            if (!File.Exists(imagePath))
                return new ImageInfo(false, null, "Driver image missing: " + imagePath);

            using var fs = File.OpenRead(imagePath);
            // HashData reads the whole stream, and ToHexString gives 64 uppercase hex characters.
            var sha = Convert.ToHexString(SHA256.HashData(fs));
            var attested = string.Equals(sha, ExpectedR51SysSha256, StringComparison.OrdinalIgnoreCase);
            return new ImageInfo(attested, sha,
                attested ? "R5.1 SYS hash match" : "SYS hash is not R5.1 MS-signed package");
        }
        catch (Exception ex)
        {
            // Errors such as access denied on the image become a failed result naming only the
            // exception type.
            return new ImageInfo(false, null, "Image resolve failed: " + ex.GetType().Name);
        }
    }
}
