using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>
/// The vendor-services stand-in (stubs/vendor-services), started once per test run on free loopback ports,
/// with a release to offer, the shipped definitions and a hash list holding <see cref="ListedHash"/>.
/// </summary>
static class VendorServices
{
    public const string ReleaseVersion = "1.0.5.0";
    public const string ListedHash = "69A5963C875610BA9837D13B7F1272FC645278954F447F0112445DFF6BAFFA1E";
    static readonly Lazy<Dictionary<string, string>> Started = new(Start);

    /// <summary>The settings the stand-in printed (CYLETIX_* = URL, plus OLLAMA).</summary>
    public static IReadOnlyDictionary<string, string> Settings => Started.Value;

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "CyleTix.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("CyleTix.sln");
        }
    }

    /// <summary>Sets the process environment the GUI reads its endpoints from.</summary>
    public static void PointEnvironment()
    {
        foreach (var (name, value) in Settings)
            if (name.StartsWith("CYLETIX_", StringComparison.Ordinal)) Environment.SetEnvironmentVariable(name, value);
    }

    static Dictionary<string, string> Start()
    {
        var root = RepoRoot;
        var dll = new[] { "Debug", "Release" }
            .Select(c => Path.Combine(root, "stubs", "vendor-services", "bin", c, "net10.0", "VendorServicesStandIn.dll"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            ?? throw new FileNotFoundException("build stubs/vendor-services first");
        var work = Path.Combine(Path.GetTempPath(), "vendor-services-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        File.WriteAllText(Path.Combine(work, "setup.exe"), "CyleTix test setup " + ReleaseVersion + "\n");
        File.WriteAllText(Path.Combine(work, "hashes.txt"), ListedHash.ToLowerInvariant() + " malicious\n");
        int port = LoopbackPort.Free(), modelPort = LoopbackPort.Free();
        var command = $"dotnet '{dll}' --port {port} --model-port {modelPort} --hashes hashes.txt --setup setup.exe --version {ReleaseVersion} "
            + $"--definitions '{Path.Combine(root, "004_CyleTixEngineHost", "definitions")}'";
        // A watcher stops the stand-in once this test process has ended (the test host may end without ProcessExit).
        int self = Process.GetCurrentProcess().Id;
        var psi = new ProcessStartInfo("/bin/sh", $"-c \"{command} & x=$!; while kill -0 {self} 2>/dev/null && kill -0 $x 2>/dev/null; do sleep 1; done; kill $x 2>/dev/null\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = work,
        };
        var process = Process.Start(psi)!;
        var settings = new Dictionary<string, string> { ["OLLAMA"] = $"http://127.0.0.1:{modelPort}" };
        string? line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("# Ollama", StringComparison.Ordinal))
            if (line.StartsWith("export ", StringComparison.Ordinal))
            {
                var kv = line.Substring(7).Split(new[] { '=' }, 2);
                settings[kv[0]] = kv[1];
            }
        if (line == null) throw new InvalidOperationException("stand-in did not start: " + process.StandardError.ReadToEnd());
        // The stand-in logs each request; keep its output drained.
        _ = Task.Run(() => process.StandardOutput.ReadToEnd());
        _ = Task.Run(() => process.StandardError.ReadToEnd());
        return settings;
    }
}
