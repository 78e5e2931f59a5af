using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using CyleTix.Adapter;
using CyleTix.Ipc;

namespace CyleTix.Tests.Detection;

/// <summary>
/// The client against a small pipe peer that reads frames with the host's own
/// IpcSecurityPolicy.ReadFrame and answers in the host's camelCase reply form.
/// </summary>
public class PavServiceClientTests
{
    sealed class Peer : IDisposable
    {
        public readonly string Name = "CyleTix.Test." + Guid.NewGuid().ToString("N");
        public readonly List<(string Cmd, string? Arg)> Requests = new();
        public bool? FirstParty;
        readonly Thread _thread;

        public Peer()
        {
            var server = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            _thread = new Thread(() => Serve(server)) { IsBackground = true };
            _thread.Start();
        }

        void Serve(NamedPipeServerStream server)
        {
            using (server)
            {
                server.WaitForConnection();
                FirstParty = WindowsCallerTrust.IsFirstPartyClient(server);
                var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                try
                {
                    string? frame;
                    while ((frame = IpcSecurityPolicy.ReadFrame(server)) is not null)
                    {
                        using var request = JsonDocument.Parse(frame);
                        string cmd = request.RootElement.GetProperty("cmd").GetString()!;
                        string? arg = request.RootElement.GetProperty("arg").GetString();
                        lock (Requests) Requests.Add((cmd, arg));
                        string? reply = cmd switch
                        {
                            "init" => "{\"ok\":true,\"cmd\":\"init\",\"engineVersion\":\"1.0.2\"}",
                            "loadbases" => "{\"ok\":true,\"cmd\":\"loadbases\",\"baseCount\":5,\"totalRecords\":42,\"hybrid\":null}",
                            "getdefinitions" => "{\"ok\":true,\"cmd\":\"getdefinitions\",\"engineVersion\":\"1.0.2\",\"baseCount\":5,\"totalRecords\":42}",
                            "scan" when arg!.Contains("WEDGE") => null,
                            "scan" when arg!.Contains("REFUSED") => "{\"ok\":false,\"cmd\":\"scan\",\"error\":\"InvalidDataException: refused\"}",
                            "scan" when arg!.Contains("EVIL") => "{\"ok\":true,\"cmd\":\"scan\",\"scan\":{\"path\":\"x\",\"rawCheckResult\":2,\"verdict\":\"DETECTED\",\"virusName\":\"CyleTix.PAV.SHA256\",\"virusNameDisplay\":\"CyleTix.PAV.SHA256\",\"virusType\":\"\",\"moduleName\":\"CyleTix.PAV\",\"fileKind\":0}}",
                            "scan" => "{\"ok\":true,\"cmd\":\"scan\",\"scan\":{\"path\":\"x\",\"rawCheckResult\":0,\"verdict\":\"CLEAN\",\"virusName\":\"\",\"virusNameDisplay\":\"\",\"virusType\":\"\",\"moduleName\":\"CyleTix.PAV\",\"fileKind\":0}}",
                            _ => "{\"ok\":true,\"cmd\":\"" + cmd + "\"}",
                        };
                        if (reply is not null) writer.WriteLine(reply);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        public void Dispose() => _thread.Join(5000);
    }

    [Fact]
    public void Exchange_with_the_host_reply_form()
    {
        using var peer = new Peer();
        using (var client = new PavServiceClient(peer.Name))
        {
            Assert.True(client.Connect(5000));
            Assert.True(client.Init("/defs/set"));
            Assert.Equal("1.0.2", client.EngineVersion);
            Assert.Equal(5, client.LoadBases("pav.set"));
            Assert.Equal(42, client.TotalRecords);
            Assert.Equal((5, 42L), client.QueryLoaded());
            Assert.Equal(new PavScanResult("DETECTED", "CyleTix.PAV.SHA256", "CyleTix.PAV.SHA256"), client.Scan("/files/EVIL.exe"));
            Assert.Equal("CLEAN", client.Scan("/files/plain.txt").Verdict);
            // A refused scan is an error, never a clean verdict, and the connection stays usable.
            Assert.Throws<InvalidDataException>(() => client.Scan("/files/REFUSED.txt"));
            Assert.False(client.Faulted);
            client.Cancel();
            client.Shutdown();
        }
        peer.Dispose();
        Assert.Equal(new[] { "init", "loadbases", "getdefinitions", "scan", "scan", "scan", "cancel", "shutdown" }, peer.Requests.Select(r => r.Cmd));
        Assert.Equal(("init", "/defs/set"), peer.Requests[0]);
        // Off Windows, a peer running as this same user is first party.
        Assert.True(peer.FirstParty);
    }

    [Fact]
    public void Unanswered_scan_times_out_and_faults_the_client()
    {
        string? before = Environment.GetEnvironmentVariable("CYLETIX_SCAN_TIMEOUT_MS");
        Environment.SetEnvironmentVariable("CYLETIX_SCAN_TIMEOUT_MS", "300");
        try
        {
            using var peer = new Peer();
            using var client = new PavServiceClient(peer.Name);
            Assert.True(client.Connect(5000));
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Throws<PavEngineTimeoutException>(() => client.Scan("/files/WEDGE.exe"));
            Assert.True(watch.ElapsedMilliseconds < 5000);
            Assert.True(client.Faulted);
            // The late reply would pair with the next request, so the faulted client refuses it.
            Assert.Throws<IOException>(() => client.Scan("/files/plain.txt"));
            client.AbortInFlight();
        }
        finally { Environment.SetEnvironmentVariable("CYLETIX_SCAN_TIMEOUT_MS", before); }
    }

    [Fact]
    public void Connect_without_a_host_returns_false()
    {
        using var client = new PavServiceClient("CyleTix.Test.Absent." + Guid.NewGuid().ToString("N"));
        Assert.False(client.Connect(200));
    }
}
