using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CyleTix.Adapter;

public sealed record PavScanResult(string Verdict, string VirusName, string VirusNameDisplay);

/// <summary>
/// The engine host did not answer within the request's budget. The client that raised it is
/// faulted and has to be replaced.
/// </summary>
public sealed class PavEngineTimeoutException : TimeoutException
{
    public PavEngineTimeoutException(string message) : base(message) { }
}

/// <summary>
/// Client of the engine host pipe. Each request is one JSON line {"cmd","arg"} and each reply one
/// JSON line with camelCase fields (ok, error, engineVersion, baseCount, totalRecords, scan). One
/// request is in flight at a time; a timeout, a broken pipe or an unreadable reply faults the
/// client, and every later request fails until it is reconnected.
/// </summary>
public sealed class PavServiceClient : IDisposable
{
    /// <summary>
    /// Budgets per request: init and loadbases read the whole definition set, a scan gets
    /// CYLETIX_SCAN_TIMEOUT_MS when that is a positive number, everything else 15 s.
    /// </summary>
    const int CommandTimeoutMs = 15000, LoadTimeoutMs = 120000, DefaultScanTimeoutMs = 60000;
    readonly object _sync = new();
    volatile NamedPipeClientStream? _pipe;
    StreamReader? _reader;
    StreamWriter? _writer;
    volatile bool _faulted;

    public PavServiceClient(string pipe) => PipeName = pipe;

    public string PipeName { get; }
    public string EngineVersion { get; private set; } = "";
    public long TotalRecords { get; private set; }
    public bool Faulted => _faulted;

    public bool Connect(int ms)
    {
        lock (_sync)
        {
            Close();
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { pipe.Connect(ms); }
            catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
            {
                pipe.Dispose();
                return false;
            }
            _pipe = pipe;
            _reader = new StreamReader(pipe, new UTF8Encoding(false));
            _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            _faulted = false;
            return true;
        }
    }

    public bool Init(string engineDir)
    {
        var reply = Send("init", engineDir, LoadTimeoutMs);
        EngineVersion = Str(reply, "engineVersion");
        return Bool(reply, "ok");
    }

    /// <summary>
    /// Returns the number of bases loaded, or -1 when the host refused the load.
    /// </summary>
    public int LoadBases(string set)
    {
        var reply = Send("loadbases", set, LoadTimeoutMs);
        TotalRecords = Long(reply, "totalRecords");
        return Bool(reply, "ok") ? Int(reply, "baseCount") : -1;
    }

    /// <summary>
    /// Asks a running host what it already holds, without loading anything; (0, 0) when the
    /// host has no engine initialized.
    /// </summary>
    public (int baseCount, long signatureCount) QueryLoaded()
    {
        var reply = Send("getdefinitions", null, CommandTimeoutMs);
        return Bool(reply, "ok") ? (Int(reply, "baseCount"), Long(reply, "totalRecords")) : (0, 0);
    }

    public PavScanResult Scan(string path)
    {
        int budget = int.TryParse(Environment.GetEnvironmentVariable("CYLETIX_SCAN_TIMEOUT_MS"), out int ms) && ms > 0 ? ms : DefaultScanTimeoutMs;
        var reply = Send("scan", path, budget);
        // A refused request or a reply without a scan object is an error, never a clean verdict.
        if (!Bool(reply, "ok")) throw new InvalidDataException("Engine host refused scan: " + Str(reply, "error"));
        if (!reply.TryGetProperty("scan", out var scan) || scan.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Engine host reply has no scan result");
        return new PavScanResult(Str(scan, "verdict"), Str(scan, "virusName"), Str(scan, "virusNameDisplay"));
    }

    public void Cancel() => Send("cancel", null, CommandTimeoutMs);

    public void Shutdown() => Send("shutdown", null, CommandTimeoutMs);

    /// <summary>
    /// Releases a thread blocked on the current request by closing the pipe under it. It takes
    /// no lock, since the blocked request holds it.
    /// </summary>
    public void AbortInFlight()
    {
        _faulted = true;
        try { _pipe?.Dispose(); } catch (IOException) { }
    }

    public void Dispose()
    {
        AbortInFlight();
        lock (_sync) Close();
    }

    void Close()
    {
        try { _writer?.Dispose(); } catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        try { _reader?.Dispose(); } catch (IOException) { }
        try { _pipe?.Dispose(); } catch (IOException) { }
        _writer = null;
        _reader = null;
        _pipe = null;
    }

    JsonElement Send(string cmd, string? arg, int timeoutMs)
    {
        lock (_sync)
        {
            if (_faulted || _writer is null || _reader is null) throw new IOException("Engine host connection not open");
            string request = JsonSerializer.Serialize(new Dictionary<string, string?> { ["cmd"] = cmd, ["arg"] = arg });
            Task<string?> reply;
            try
            {
                _writer.WriteLine(request);
                reply = _reader.ReadLineAsync();
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                _faulted = true;
                throw new IOException("Engine host pipe broken", e);
            }
            bool answered;
            try { answered = reply.Wait(timeoutMs); }
            catch (AggregateException e)
            {
                _faulted = true;
                throw new IOException("Engine host pipe broken", e.InnerException);
            }
            // The late reply, if one ever comes, would pair with the next request, so the client
            // stays faulted from here on.
            if (!answered)
            {
                _faulted = true;
                throw new PavEngineTimeoutException($"Engine host did not answer '{cmd}' within {timeoutMs} ms");
            }
            string? line = reply.Result;
            if (line is null)
            {
                _faulted = true;
                throw new IOException("Engine host closed the pipe");
            }
            try
            {
                using var document = JsonDocument.Parse(line);
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Engine host reply is not an object");
                return document.RootElement.Clone();
            }
            catch (JsonException e)
            {
                _faulted = true;
                throw new InvalidDataException("Malformed engine host reply", e);
            }
        }
    }

    static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    static int Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;
    static long Long(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : 0;
}
