/*
 * Runs a pass/fail check of scan-timeout handling against a fake engine host served on a uniquely
 * named pipe inside the same process. Run creates three temp files and starts FakeHost on a
 * background thread. It then drives one PavServiceClient directly and a second one wrapped in
 * PavScanEngineAdapter, counting each check and returning 0 only if none failed. FakeHost accepts
 * connections in a loop and hands each to its own ServeConnection thread, which reads one JSON
 * request per line, picks the command and path with ExtractCmd and ExtractArg, and writes one JSON
 * line per answered request. File names are the contract between the sides: the host withholds the
 * reply for any scan path containing WEDGE and reports a detection for EVIL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using CyleTix.Adapter;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// In-process robustness self-test. Proves a pipe WEDGE cannot
/// be reported as a clean file: spins up a FAKE named-pipe "host" that
/// answers init/loadbases fast but never replies to a particular scan, drives
/// the real PavServiceClient/PavScanEngineAdapter against it, and asserts:
///   - PavServiceClient.Scan raises PavEngineTimeoutException (never blocks).
///   - PavScanEngineAdapter.ScanItem returns verdict TIMEOUT, Detected=false,
///     and a non-empty honest reason (never a silent clean).
/// Exit 0 = all pass. No real host / kernel / elevation needed.
/// </summary>
internal static class ScanRobustnessSelfTest
{
    public static int Run()
    {
        // Captured by the local Check function, so every check, pass or fail, lands in one of
        // these two tallies that decide the exit code.
        int passed = 0, failed = 0;
        void Check(string name, bool ok)
        {
            Console.WriteLine((ok ? "PASS" : "FAIL") + " " + name);
            if (ok) passed++; else failed++;
        }

        // Set before either client is constructed, so anything in the process that reads this
        // variable sees 1500; the later elapsed-time bounds of 5000 and 8000 ms are measured
        // against that value.
        Environment.SetEnvironmentVariable("CYLETIX_SCAN_TIMEOUT_MS", "1500");

        // A fresh GUID in "N" format (32 hex digits, no hyphens) keeps parallel or leftover runs
        // from connecting to each other's pipe.
        string pipe = "CyleTix.ScanRobust.Test." + Guid.NewGuid().ToString("N");
        string root = Path.Combine(Path.GetTempPath(), "pav-robust-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string clean = Path.Combine(root, "harmless.txt");
        string eicarish = Path.Combine(root, "EVIL-sample.txt");
        string wedge = Path.Combine(root, "WEDGE-inuse.exe");
        File.WriteAllText(clean, "harmless content");
        File.WriteAllText(eicarish, "pretend detection");
        File.WriteAllText(wedge, "pretend wedged file"); // fake host never replies to this path

        using var stop = new CancellationTokenSource();
        // Background thread, so a host still blocked on a connection cannot keep the process alive
        // after Run returns.
        var serverThread = new Thread(() => FakeHost(pipe, stop.Token)) { IsBackground = true, Name = "fake-host" };
        serverThread.Start();

        try
        {
            // --- Part 1: raw PavServiceClient proves no infinite block ---
            var client = new PavServiceClient(pipe);
            Check("client connects to fake host", client.Connect(5000));
            Check("init replies ok (fast command not blocked)", client.Init(clean));
            Check("loadbases replies ok", client.LoadBases("pav.set") > 0);
            var sw = Stopwatch.StartNew();
            bool timedOut = false;
            // Any exception other than the timeout leaves timedOut false, so that outcome fails
            // the check instead of passing as a clean result.
            try { client.Scan(wedge); }
            catch (PavEngineTimeoutException) { timedOut = true; }
            catch (Exception) { /* other failure still not a false clean below */ }
            sw.Stop();
            Check("wedged scan raises PavEngineTimeoutException", timedOut);
            Check("wedged scan returns within ~2x budget (no infinite hang)", sw.ElapsedMilliseconds < 5000);
            Check("client is faulted after a timeout", client.Faulted);
            // Dispose errors on a faulted client are swallowed so cleanup cannot abort the adapter
            // checks.
            try { client.Dispose(); } catch { }

            // fresh client for the adapter leg (the timed-out one is faulted on purpose)
            var adapterClient = new PavServiceClient(pipe);
            // A failed connect records one failure and skips every Part 2 check, which still
            // yields a non-zero exit code.
            if (!adapterClient.Connect(5000)) { Check("adapter client connects", false); }
            else
            {
                var adapter = new PavScanEngineAdapter(adapterClient, root, new OfflineScanEngine());
                // --- Part 2: adapter surfaces honest results, never a fake clean ---
                Check("adapter reports engine ready (init+loadbases ok)", adapter.EngineReady);

                var r1 = adapter.ScanItem(clean);
                // All three conditions must hold: verdict text CLEAN, no detection flag and an
                // empty error.
                Check("clean file scans CLEAN", r1.Verdict == "CLEAN" && !r1.Detected && string.IsNullOrEmpty(r1.Error));

                var r2 = adapter.ScanItem(eicarish);
                Check("detected file reports DETECTED with a name", r2.Detected && r2.ThreatName.Length > 0);

                var sw2 = Stopwatch.StartNew();
                var r3 = adapter.ScanItem(wedge);
                sw2.Stop();
                // Looser bound than the raw client's 5000 ms, leaving room for whatever the
                // adapter does around the scan call.
                Check("adapter ScanItem returns on a wedged file (no hang)", sw2.ElapsedMilliseconds < 8000);
                Check("wedged file verdict is TIMEOUT", r3.Verdict == "TIMEOUT");
                Check("wedged file is NOT reported Detected (no fake threat)", !r3.Detected);
                Check("wedged file is NOT silently clean (honest skip reason)", !string.IsNullOrEmpty(r3.Error));
            }
        }
        finally
        {
            // Cancelling ends the FakeHost accept loop; per-connection threads test the token only
            // between lines, so a thread blocked in ReadLine stays until its client disconnects or
            // the process exits.
            stop.Cancel();
            try { Directory.Delete(root, true); } catch { }
        }

        Console.WriteLine($"SCAN-ROBUST: {passed} passed, {failed} failed");
        // 0 only when failed is zero, e.g. 12 passed and 0 failed gives 0; any failure gives 1.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Minimal fake engine host: answers init/loadbases/getdefinitions/cancel fast,
    /// answers scan for harmless/EICAR-ish files, and deliberately NO-REPLIES to a
    /// scan whose path contains "WEDGE" (simulates an in-use / long-running file
    /// without touching any real malware).
    /// </summary>
    private static void FakeHost(string pipe, CancellationToken token)
    {
        // Each pass creates one server instance, waits for one client, hands it off and loops, so
        // the two clients in Run each get their own connection.
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // Up to 8 concurrent instances of the same pipe name are allowed; the Asynchronous
                // option lets the wait below be cancelled through the token.
                server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 8,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Wait(token) throws OperationCanceledException once the token is cancelled, which
                // is the only exit from the loop besides the loop condition.
                server.WaitForConnectionAsync(token).Wait(token);
                var conn = server;
                // Clearing the local stops the finally block from disposing a stream the new
                // thread now owns.
                server = null; // handed to the per-connection thread
                new Thread(() => ServeConnection(conn, token)) { IsBackground = true, Name = "fake-host-conn" }.Start();
            }
            catch (OperationCanceledException) { break; }
            catch { /* transient */ }
            finally { try { server?.Dispose(); } catch { } }
        }
    }

    private static void ServeConnection(NamedPipeServerStream conn, CancellationToken token)
    {
        try
        {
            // No BOM is written, so the first reply line starts directly with the JSON brace;
            // AutoFlush pushes each reply to the client as soon as it is written.
            using (conn)
            using (var writer = new StreamWriter(conn, new UTF8Encoding(false)) { AutoFlush = true })
            using (var reader = new StreamReader(conn, Encoding.UTF8))
            {
                string? line;
                // ReadLine returns null when the client closes its end, which ends this
                // connection's loop.
                while (!token.IsCancellationRequested && (line = reader.ReadLine()) != null)
                {
                    string cmd = ExtractCmd(line);
                    switch (cmd)
                    {
                        case "init":
                            writer.WriteLine("{\"ok\":true,\"cmd\":\"init\",\"engineVersion\":\"1.0.2-test\"}");
                            break;
                        case "loadbases":
                            writer.WriteLine("{\"ok\":true,\"cmd\":\"loadbases\",\"baseCount\":5,\"totalRecords\":100}");
                            break;
                        case "getdefinitions":
                            writer.WriteLine("{\"ok\":true,\"cmd\":\"getdefinitions\",\"baseCount\":5,\"totalRecords\":100}");
                            break;
                        case "cancel":
                            writer.WriteLine("{\"ok\":true,\"cmd\":\"cancel\"}");
                            break;
                        case "scan":
                            string arg = ExtractArg(line);
                            // Breaking without writing leaves the client waiting; the loop then
                            // reads the next request, so later commands on this connection are
                            // still answered.
                            if (arg.Contains("WEDGE", StringComparison.OrdinalIgnoreCase))
                            {
                                // Simulate host unresponsiveness: no reply at all.
                                break;
                            }
                            if (arg.Contains("EVIL", StringComparison.OrdinalIgnoreCase))
                            {
                                writer.WriteLine("{\"ok\":true,\"cmd\":\"scan\",\"scan\":{\"rawCheckResult\":2,\"verdict\":\"DETECTED\",\"virusName\":\"Test.Fake\",\"virusNameDisplay\":\"Test.Fake\",\"virusType\":\"\",\"moduleName\":\"CyleTix.PAV\",\"fileKind\":0}}");
                            }
                            else
                            {
                                writer.WriteLine("{\"ok\":true,\"cmd\":\"scan\",\"scan\":{\"rawCheckResult\":0,\"verdict\":\"CLEAN\",\"virusName\":\"\",\"virusNameDisplay\":\"\",\"virusType\":\"\",\"moduleName\":\"CyleTix.PAV\",\"fileKind\":0}}");
                            }
                            break;
                        default:
                            // An unparseable or cmd-less line reaches here with cmd empty,
                            // producing "cmd":"" in the error reply.
                            writer.WriteLine("{\"ok\":false,\"cmd\":\"" + cmd + "\",\"error\":\"unknown\"}");
                            break;
                    }
                }
            }
        }
        catch { /* connection dropped */ }
    }

    /// <summary>
    /// Returns the lower-cased string value of "cmd", e.g. {"cmd":"Scan"} gives "scan"; malformed
    /// JSON, a missing field or a non-string value all give "".
    /// </summary>
    private static string ExtractCmd(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("cmd", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!.ToLowerInvariant() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the "arg" string unchanged in case, since the scan branch matches with
    /// OrdinalIgnoreCase; on any failure it returns "", which the scan branch then answers as
    /// CLEAN.
    /// </summary>
    private static string ExtractArg(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("arg", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()! : "";
        }
        catch { return ""; }
    }
}
