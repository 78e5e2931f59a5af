/*
 * Runs the built engine host as a separate process through HostProcess.Run, once per command-line
 * switch, and checks the exit code and standard output. Scan switches print a JSON result as the
 * first output line, which Result parses; status and self-test output is checked by substring or
 * by DefinitionFreshness.FromWire. Each test gets its own temporary Root and cache folder from
 * TempDirectoryTest, so sets built or tampered with here stay within one test. In these
 * assertions, 0 marks success, 2 a missing installed package, DSN or engine set, and 3 a set that
 * failed to load.
 */
using System.Net;
using System.Text.Json;

namespace CyleTix.Tests.EngineHost;

/// <summary>The engine host's command-line jobs, each run as its own process.</summary>
public sealed class EngineHostCommandLineTests : TempDirectoryTest
{
    /// <summary>
    /// Only the first line is parsed, because the host prints more lines after the JSON result,
    /// such as the freshness text checked below.
    /// </summary>
    static JsonElement Result(string stdout) => JsonDocument.Parse(stdout.Split('\n')[0]).RootElement;

    [Fact]
    public void Scan_pav_with_the_shipped_set_names_test_pattern_listed_hash_and_md5_and_passes_clean_and_empty_files()
    {
        // Uses the set shipped in the test output folder rather than one built by BuildSet, so the
        // deployed definitions themselves are exercised.
        string set = Path.Combine(AppContext.BaseDirectory, "definitions");
        string eicar = Path.Combine(Root, "pattern.com");
        File.WriteAllBytes(eicar, CyleTix.Canary.TestPattern.Bytes());
        var expected = new (string Path, string Verdict, string Name)[]
        {
            (eicar, "DETECTED", "EICAR-Test-File"),
            (FileWith("listed.txt", HostProcess.SampleText), "DETECTED", "CyleTix_Test_Sample"),
            (FileWith("md5.txt", HostProcess.Md5SampleText), "DETECTED", "CyleTix.PAV.MD5"),
            (FileWith("clean.txt", "nothing to see\n"), "CLEAN", ""),
            (FileWith("empty.txt", ""), "CLEAN", ""),
        };
        // Each file is scanned by its own host process; the empty file must come back CLEAN with
        // an empty name, not as an error.
        foreach (var (path, verdict, name) in expected)
        {
            var (exit, stdout, _) = HostProcess.Run(Cache, null, "--scan-pav", set, path);
            var result = Result(stdout);
            // The exit code is 0 for detected and clean files alike, so the verdict field, not the
            // exit code, carries the scan result.
            Assert.Equal((0, verdict, name), (exit, result.GetProperty("Verdict").GetString(), result.GetProperty("VirusName").GetString()));
            Assert.Contains("freshness=Fresh", stdout);
        }
    }

    [Fact]
    public void Scan_pav_refuses_a_missing_or_tampered_set_with_exit_3()
    {
        string file = FileWith("clean.txt", "nothing\n");
        // A set folder that does not exist must fail the load with exit 3 and a LOAD_FAILED line,
        // instead of scanning with no definitions.
        var (exit, stdout, _) = HostProcess.Run(Cache, null, "--scan-pav", Path.Combine(Root, "no-such-set"), file);
        Assert.Equal(3, exit);
        Assert.StartsWith("LOAD_FAILED", stdout);

        string set = HostProcess.BuildSet(Path.Combine(Root, "set"));
        byte[] bytes = File.ReadAllBytes(Path.Combine(set, "malware.pav"));
        // One bit near the end of malware.pav is flipped, and the host must refuse the whole set
        // and name the signature in its output.
        bytes[bytes.Length - 80] ^= 1;
        File.WriteAllBytes(Path.Combine(set, "malware.pav"), bytes);
        (exit, stdout, _) = HostProcess.Run(Cache, null, "--scan-pav", set, file);
        Assert.Equal(3, exit);
        Assert.Contains("signature", stdout);
    }

    [Fact]
    public void Definition_status_and_first_party_scan_read_the_installed_package()
    {
        string set = HostProcess.BuildSet(Path.Combine(Root, "set"), sequence: 4);
        var (exit, stdout, _) = HostProcess.Run(Cache, null, "--definition-status", set);
        Assert.Equal(0, exit);
        // --definition-status prints one wire-format freshness record, decoded here with the
        // library's own parser.
        var status = CyleTix.Detection.DefinitionFreshness.FromWire(stdout.Trim());
        Assert.Equal(("Fresh", "CyleTix definitions stand-in"), (status.State, status.Source));

        (exit, stdout, _) = HostProcess.Run(Cache, null, "--scan-first-party", set, FileWith("listed.txt", HostProcess.SampleText));
        var result = Result(stdout);
        // PackageSequence names the package that produced the verdict, and it matches the sequence
        // 4 passed to BuildSet.
        Assert.Equal((0, "DETECTED", 4L), (exit, result.GetProperty("Verdict").GetString(), result.GetProperty("PackageSequence").GetInt64()));

        // No installed package: Unavailable, exit 2, and scans become errors rather than clean.
        (exit, stdout, _) = HostProcess.Run(Cache, null, "--definition-status", Path.Combine(Root, "empty"));
        Assert.Equal((2, "Unavailable"), (exit, CyleTix.Detection.DefinitionFreshness.FromWire(stdout.Trim()).State));
        (exit, stdout, _) = HostProcess.Run(Cache, null, "--scan-first-party", Path.Combine(Root, "empty"), FileWith("clean.txt", "x"));
        Assert.Equal((2, "ERROR_KERNEL"), (exit, Result(stdout).GetProperty("Verdict").GetString()));
    }

    [Fact]
    public void Self_tests_pass_file_classification_queue_and_binary_hashes()
    {
        var (exit, stdout, _) = HostProcess.Run(Cache, null, "--selftest-file-classification", Path.Combine(Root, "classification"));
        Assert.Equal(0, exit);
        Assert.Contains("FILE-CLASSIFICATION: 10 passed, 0 failed", stdout);

        string set = HostProcess.BuildSet(Path.Combine(Root, "set"));
        (exit, stdout, _) = HostProcess.Run(Cache, null, "--selftest-queue", "--engine-dir", set, "--jobs", "40", "--producers", "4");
        Assert.Equal(0, exit);
        Assert.Contains("submitted=40", stdout);
        Assert.Contains("SELFTEST-QUEUE: PASS", stdout);
        (exit, _, _) = HostProcess.Run(Cache, null, "--selftest-queue", "--engine-dir", Root);
        Assert.Equal(2, exit);

        (exit, stdout, _) = HostProcess.Run(Cache, null, "--selftest-pav-binary");
        Assert.Equal(0, exit);
        Assert.DoesNotContain("FAIL", stdout);
    }

    [Fact]
    public void Sentry_test_reports_false_without_dsn_and_true_when_a_local_receiver_takes_the_event()
    {
        // StartInfo removes SENTRY_DSN, so with no override there is no DSN and the command exits
        // 2.
        Assert.Equal(2, HostProcess.Run(Cache, null, "--sentry-test").Exit);

        int port = LoopbackPort.Free();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = Task.Run(() =>
        {
            // Serves exactly one request, records its path and answers 200; received.Result below
            // blocks until the host has sent it.
            var context = listener.GetContext();
            string path = context.Request.Url!.AbsolutePath;
            context.Response.StatusCode = 200;
            context.Response.Close();
            return path;
        });
        // The DSN points at the local listener, and the asserted path shows the project id 42,
        // taken from the DSN's last segment, placed in the envelope route.
        var env = new Dictionary<string, string?> { ["SENTRY_DSN"] = $"http://publickey@127.0.0.1:{port}/42" };
        Assert.Equal(0, HostProcess.Run(Cache, env, "--sentry-test").Exit);
        Assert.Equal("/api/42/envelope/", received.Result);
    }
}
