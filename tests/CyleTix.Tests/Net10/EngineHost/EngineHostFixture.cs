/*
 * Starts the engine host DLL through dotnet exec with redirected output, and builds signed
 * definition sets with DefinitionSetBuilder for the engine host tests. StartInfo assembles the
 * arguments and environment, Run starts the process, reads both streams and waits with a timeout,
 * and BuildSet writes a set that lists one SHA-256 and one MD5 sample. TempDirectoryTest gives
 * each test a unique temporary Root, with a cache folder path below it, created in the constructor
 * and deleted on dispose.
 */
using System.Diagnostics;
using CyleTix.DefinitionsFeed;

namespace CyleTix.Tests.EngineHost;

/// <summary>
/// Starts the built engine host as a user would, and makes fresh signed sets with the feed
/// stand-in's builder. The first-party store goes to a private CYLETIX_PAV_CACHE.
/// </summary>
internal static class HostProcess
{
    internal const string SampleText = "CyleTix definitions test sample (SHA-256)\n";
    internal const string Md5SampleText = "CyleTix definitions test sample (MD5)\n";

    internal static string HostDll => Path.Combine(AppContext.BaseDirectory, "CyleTixEngineHost.dll");

    internal static ProcessStartInfo StartInfo(string cache, IDictionary<string, string?>? env, params string[] args)
    {
        // dotnet exec runs the DLL straight from the test output folder; UseShellExecute must be
        // false for the output redirection that Run and the pipe tests read.
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("exec");
        info.ArgumentList.Add(HostDll);
        foreach (string a in args) info.ArgumentList.Add(a);
        // Every host run gets the caller's cache folder, so the first-party store stays inside the
        // test's own Root.
        info.Environment["CYLETIX_PAV_CACHE"] = cache;
        // Removed first so an inherited DSN never reaches the host; callers that want one pass it
        // in env, which is applied afterwards and wins.
        info.Environment.Remove("SENTRY_DSN");
        if (env is not null) foreach (var pair in env) info.Environment[pair.Key] = pair.Value;
        return info;
    }

    internal static (int Exit, string Out, string Err) Run(string cache, IDictionary<string, string?>? env, params string[] args)
    {
        using var process = Process.Start(StartInfo(cache, env, args))!;
        // Both streams are read before waiting, so a host that fills an output pipe cannot stall
        // while WaitForExit waits for it.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // After 60 seconds the host and its child processes are killed and the run fails with
        // TimeoutException.
        if (!process.WaitForExit(60000)) { process.Kill(true); throw new TimeoutException("engine host did not exit"); }
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>A signed set whose SHA-256 list holds the sample text and whose MD5 list holds the second sample.</summary>
    internal static string BuildSet(string directory, long sequence = 1)
    {
        var builder = new DefinitionSetBuilder { Sequence = sequence };
        builder.Hashes.Add((Sha256(SampleText), "CyleTix_Test_Sample"));
        // The MD5 entry is added with an empty name; the command-line test expects a match on it
        // to report CyleTix.PAV.MD5.
        builder.Hashes.Add((Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Md5SampleText))), ""));
        builder.Build(directory, DefinitionSetBuilder.DefaultKeyPath);
        return directory;
    }

    internal static string Sha256(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
}

public abstract class TempDirectoryTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "cyletix-host-" + Guid.NewGuid().ToString("N"));
    protected TempDirectoryTest() => Directory.CreateDirectory(Root);
    protected string Cache => Path.Combine(Root, "cache");
    protected string FileWith(string name, string text) { string path = Path.Combine(Root, name); File.WriteAllText(path, text); return path; }
    /// <summary>
    /// An IOException during deletion, such as a file still held open, is ignored so cleanup does
    /// not fail a test that passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
