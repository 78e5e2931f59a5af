/*
 * Starts the engine host as a named-pipe server on a unique pipe name. Tests talk to it through
 * PavServiceClient and through Raw, which opens a fresh connection, sends one JSON request line
 * and reads one JSON reply line. A typical test connects, initialises the host with a built set,
 * loads bases and scans, with folder scans sent through Raw. The cancel test shows that a second
 * connection is served while a first request is still running. The last test ties the host's
 * lifetime to another process whose id is part of the pipe name.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using CyleTix.Adapter;

namespace CyleTix.Tests.EngineHost;

/// <summary>The engine host as a pipe server, driven by the library's PavServiceClient as the GUI drives it.</summary>
public sealed class EngineHostPipeTests : TempDirectoryTest
{
    /// <summary>
    /// The first 12 hex digits of a new Guid keep concurrent tests or leftover hosts from sharing
    /// one pipe.
    /// </summary>
    readonly string _pipe = "CyleTix.EngineHost.Test." + Guid.NewGuid().ToString("N")[..12];

    Process StartHost()
    {
        // The caller owns the returned process and must kill it if the test fails before a
        // Shutdown request.
        var host = Process.Start(HostProcess.StartInfo(Cache, null, "--pipe", _pipe))!;
        // The host logs every request: its output is drained so a full pipe never blocks it.
        host.BeginOutputReadLine(); host.BeginErrorReadLine();
        return host;
    }

    static JsonElement Raw(string pipe, string cmd, string? arg)
    {
        // Each Raw call opens its own connection, so it can run alongside a PavServiceClient on
        // the same pipe.
        using var stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
        stream.Connect(10000);
        // UTF-8 without a byte order mark and a bare newline make each request exactly one JSON
        // line, and AutoFlush sends it before the read below.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 1024, leaveOpen: true);
        writer.WriteLine(JsonSerializer.Serialize(new Dictionary<string, string?> { ["cmd"] = cmd, ["arg"] = arg }));
        // Clone makes the returned element independent of the parsed document.
        return JsonDocument.Parse(reader.ReadLine()!).RootElement.Clone();
    }

    [Fact]
    public void Client_inits_loads_scans_a_file_and_a_folder_and_shuts_the_host_down()
    {
        string set = HostProcess.BuildSet(Path.Combine(Root, "set"));
        string folder = Path.Combine(Root, "folder");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "listed.txt"), HostProcess.SampleText);
        File.WriteAllText(Path.Combine(folder, "clean.txt"), "clean\n");
        using var host = StartHost();
        try
        {
            using var client = new PavServiceClient(_pipe);
            Assert.True(client.Connect(15000));
            Assert.True(client.Init(set));
            Assert.Equal("1.0.2", client.EngineVersion);
            // The built set loads as five bases holding two records, the SHA-256 and MD5 entries
            // that BuildSet adds.
            Assert.Equal(5, client.LoadBases("pav.set"));
            Assert.Equal((5, client.TotalRecords), client.QueryLoaded());
            Assert.Equal(2, client.TotalRecords);

            Assert.Equal(new PavScanResult("DETECTED", "CyleTix_Test_Sample", "CyleTix_Test_Sample"), client.Scan(Path.Combine(folder, "sub", "listed.txt")));
            Assert.Equal("CLEAN", client.Scan(Path.Combine(folder, "clean.txt")).Verdict);

            var reply = Raw(_pipe, "scanfolder", folder);
            Assert.True(reply.GetProperty("ok").GetBoolean());
            var result = reply.GetProperty("folder");
            // The folder holds two files, one inside a subfolder, so a count of 2 shows the scan
            // descends into subfolders; only listed.txt is detected.
            Assert.Equal((2, 1, 0, false), (result.GetProperty("filesScanned").GetInt32(), result.GetProperty("detected").GetInt32(), result.GetProperty("errors").GetInt32(), result.GetProperty("cancelled").GetBoolean()));
            // Each detection entry starts with the virus name followed by " :: ".
            Assert.StartsWith("CyleTix_Test_Sample :: ", result.GetProperty("detections")[0].GetString());

            // Shutdown over the pipe must end the host with exit code 0 within 15 seconds.
            client.Shutdown();
            Assert.True(host.WaitForExit(15000));
            Assert.Equal(0, host.ExitCode);
        }
        finally { if (!host.HasExited) host.Kill(true); }
    }

    [Fact]
    public void Cancel_from_a_second_connection_stops_a_running_folder_scan()
    {
        string set = HostProcess.BuildSet(Path.Combine(Root, "set"));
        string folder = Path.Combine(Root, "many");
        Directory.CreateDirectory(folder);
        // Thirty thousand small files make the scan last long enough for a cancel to arrive before
        // it finishes.
        const int files = 30000;
        for (int i = 0; i < files; i++) File.WriteAllText(Path.Combine(folder, i + ".txt"), "clean " + i);
        using var host = StartHost();
        try
        {
            using var client = new PavServiceClient(_pipe);
            Assert.True(client.Connect(15000));
            Assert.True(client.Init(set));
            // The folder scan runs in the background on its own connection, and the host must
            // still accept the second client while it runs.
            var scan = Task.Run(() => Raw(_pipe, "scanfolder", folder));
            using var second = new PavServiceClient(_pipe);
            Assert.True(second.Connect(15000));
            // The folder scan clears the flag when it starts, so cancel is sent until the scan returns.
            while (!scan.Wait(5)) second.Cancel();
            var result = scan.Result.GetProperty("folder");
            Assert.True(result.GetProperty("cancelled").GetBoolean());
            // An upper bound of files - 1 shows that the scan stopped before reaching every file.
            Assert.InRange(result.GetProperty("filesScanned").GetInt32(), 0, files - 1);
        }
        finally { if (!host.HasExited) host.Kill(true); }
    }

    [Fact]
    public void A_tampered_pav_file_is_refused_at_init()
    {
        string set = HostProcess.BuildSet(Path.Combine(Root, "set"));
        byte[] core = File.ReadAllBytes(Path.Combine(set, "core.pav"));
        // Flipping bit 0x20 of byte 40 changes core.pav's content, so Init must fail, and
        // LoadBases then returns -1 because nothing was initialised.
        core[40] ^= 0x20;
        File.WriteAllBytes(Path.Combine(set, "core.pav"), core);
        using var host = StartHost();
        try
        {
            using var client = new PavServiceClient(_pipe);
            Assert.True(client.Connect(15000));
            Assert.False(client.Init(set));
            Assert.Equal(-1, client.LoadBases("pav.set"));
        }
        finally { if (!host.HasExited) host.Kill(true); }
    }

    [Fact]
    public void A_host_started_for_a_window_exits_when_that_window_process_ends()
    {
        // The sleep process provides a live process id for the GUI-style pipe name, and killing it
        // must make the host exit.
        using var window = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        using var host = Process.Start(HostProcess.StartInfo(Cache, null, "--pipe", "CyleTix.EngineHost.GUI." + window.Id))!;
        try
        {
            // One successful connection confirms that the host is serving before the window
            // process is killed.
            using (var client = new PavServiceClient("CyleTix.EngineHost.GUI." + window.Id)) Assert.True(client.Connect(15000));
            Assert.False(host.HasExited);
            window.Kill();
            // The host must notice on its own that the window process ended, and stop with code 0
            // within 15 seconds.
            Assert.True(host.WaitForExit(15000));
            Assert.Equal(0, host.ExitCode);
        }
        finally
        {
            if (!host.HasExited) host.Kill(true);
            if (!window.HasExited) window.Kill();
        }
    }
}
