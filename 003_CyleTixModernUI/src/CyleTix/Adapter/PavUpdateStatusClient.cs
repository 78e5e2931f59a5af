using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyleTix.Detection;

namespace CyleTix.Adapter;

/// <summary>
/// One engine update-status snapshot, parsed from the delimited evtUpdateInfo payload
/// (fields 0..9 in wire order).
/// </summary>
public sealed record UpdateStatusSnapshot(
    string StatusKey,          // field 0 — never blank in a parsed message
    string BaseVersion,        // field 1; "" when absent
    DateTime? LastUpdate,      // field 2 — definition date; null when absent/unparseable
    bool? LastSucceeded,       // field 3 — "1"/"0"; null otherwise
    bool? ScheduledEnabled = null,        // field 4 — "1"/"0"; null otherwise
    DateTime? NextCheck = null,           // field 5 — next scheduled check; null when absent/unparseable
    string ScheduleKey = "",              // field 6; "" when absent
    int? IntervalMinutes = null,          // field 7; null when absent/unparseable
    string DefinitionSource = "",         // field 8; "" when absent
    FreshnessSnapshot FirstPartyFreshness = null); // field 9 — definition freshness group

/// <summary>
/// Client-side definition-status client for the engine's named pipe
/// "BrinoZoPipe" (\\.\pipe\BrinoZoPipe). Windows-only (named pipes).
/// </summary>
public static class PavUpdateStatusClient
{
    public const string DefaultPipeName = "BrinoZoPipe";
    private const string Command = "GUST\n";                  // request-status command
    private const string EventPrefix = "evtUpdateInfo|";      // status response-event ID
    private const char Delim = '¤';                           // U+00A4 field delimiter

    /// <summary>
    /// One-shot status query: connects, sends GUST and scans incoming messages for the
    /// evtUpdateInfo event until the read budget expires. Null on any failure.
    /// </summary>
    public static UpdateStatusSnapshot? TryQuery(string pipeName = DefaultPipeName, int connectTimeoutMs = 300, int readBudgetMs = 1500)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { pipe.Connect(connectTimeoutMs); }
            catch { return null; } // engine not running / no listener

            try
            {
                // Message mode lets one read return one whole event; it is set only on Windows,
                // and a failure is ignored so byte mode still works with the prefix scan below.
                if (OperatingSystem.IsWindows()) pipe.ReadMode = PipeTransmissionMode.Message;
            }
            catch { }

            // Async reads so the budget token can cancel a pending read.
            pipe.Write(Encoding.UTF8.GetBytes(Command));
            pipe.Flush();
            using var cts = new CancellationTokenSource(readBudgetMs);
            var buf = new byte[4096];
            for (;;)
            {
                int n;
                // The blocking wait runs on the caller's thread for up to readBudgetMs, for
                // example 1500 ms, before the token cancels the read.
                try { n = pipe.ReadAsync(buf.AsMemory(0, buf.Length), cts.Token).AsTask().GetAwaiter().GetResult(); }
                catch { return null; } // budget expired / pipe gone — no event arrived
                if (n <= 0) return null; // peer closed before any event — no event to parse
                var msg = Encoding.UTF8.GetString(buf, 0, n);
                var at = msg.IndexOf(EventPrefix, StringComparison.Ordinal);
                // The payload runs to the end of this read, so any text after the event in the
                // same chunk becomes part of the last field.
                if (at >= 0) return ParsePayload(msg[(at + EventPrefix.Length)..]);
                // no status event in this chunk — keep scanning until the budget expires
            }
        }
        catch { return null; } // any failure → null, never a throw into the UI path
    }

    /// <summary>
    /// Fire-and-forget one engine command on the pipe (e.g. "UPDT\n", "SUAE1\n").
    /// A trailing newline is appended when missing.
    /// </summary>
    public static bool TrySendCommand(string command, string pipeName = DefaultPipeName, int connectTimeoutMs = 600)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { pipe.Connect(connectTimeoutMs); }
            catch { return false; } // engine not running / pipe busy
            // The engine splits commands on newline, so "UPDT" and "UPDT\n" send the same bytes.
            var bytes = Encoding.UTF8.GetBytes(command.EndsWith("\n") ? command : command + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            // True only means the bytes were written and flushed; no reply is read, so it does not
            // confirm the engine acted on the command.
            return true;
        }
        catch { return false; }
    }

    /// <summary>Pure payload → snapshot mapping (fixed zero-based delimiter slots; shared
    /// by the one-shot query and the listener). Returns null when field 0 is blank.</summary>
    public static UpdateStatusSnapshot? ParsePayload(string payload)
    {
        // Missing trailing fields keep their defaults, so a payload such as "Idle¤3.1" yields only
        // the key and base version.
        var fields = payload.Split(Delim); // field N = zero-based delimiter slot N
        // Split always returns at least one element, so the blank-key check is what rejects empty
        // payloads.
        if (fields.Length < 1 || string.IsNullOrWhiteSpace(fields[0])) return null;
        var key = fields[0].Trim();
        var baseVer = fields.Length > 1 ? fields[1].Trim() : "";
        DateTime? last = null;
        // field 2: last definition update
        if (fields.Length > 2 && !string.IsNullOrWhiteSpace(fields[2]) && DateTime.TryParse(fields[2].Trim(), out var dt)) last = dt;
        bool? lastSucceeded = null;
        if (fields.Length > 3) { var s = fields[3].Trim(); if (s == "1") lastSucceeded = true; else if (s == "0") lastSucceeded = false; } // unparseable ⇒ null
        bool? enabled = null;
        if (fields.Length > 4) { var s = fields[4].Trim(); if (s == "1") enabled = true; else if (s == "0") enabled = false; } // unparseable ⇒ null
        // field 5: next scheduled check; unparseable or absent ⇒ null
        DateTime? next = null;
        if (fields.Length > 5 && !string.IsNullOrWhiteSpace(fields[5]) && DateTime.TryParse(fields[5].Trim(), out var ndt)) next = ndt;
        var skey = fields.Length > 6 ? fields[6].Trim() : "";
        int? intervalMinutes = null;
        // No range check: zero or negative minutes pass through as sent.
        if (fields.Length > 7 && int.TryParse(fields[7].Trim(), out var minutes)) intervalMinutes = minutes;
        // field 8: definition source ("" when absent)
        var src = fields.Length > 8 ? fields[8].Trim() : "";
        // field 9: freshness group ("" when absent)
        return new UpdateStatusSnapshot(key, baseVer, last, lastSucceeded, enabled, next, skey, intervalMinutes, src,
            CyleTix.Detection.DefinitionFreshness.FromWire(fields.Length > 9 ? fields[9].Trim() : ""));
    }
}

/// <summary>
/// Long-lived status consumer with a command channel: connects to the engine pipe, sends GUST
/// on connect, parses every incoming status message and keeps the connection alive with a
/// periodic GUST. UPDT requests an immediate definition check; SUAE/SUCI change the
/// automatic-update switch and the check interval.
/// </summary>
public sealed class PavUpdateStatusListener : IDisposable
{
    private const string GustCommand = "GUST\n";
    private const string UpdateCommand = "UPDT\n";
    private const string AutoOnCommand = "SUAE1\n";
    private const string AutoOffCommand = "SUAE0\n";
    private const string IntervalCommand = "SUCI"; // + decimal minutes + "\n"
    private readonly string _pipeName;
    private readonly Action<UpdateStatusSnapshot> _onStatus;
    private readonly object _gate = new();
    /// <summary>
    /// Writes come from the read loop, the keepalive timer and caller threads at once; one lock
    /// serialises them so commands never interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1); // one writer at a time on the pipe
    private CancellationTokenSource? _cts;
    private Task? _task;
    /// <summary>
    /// Volatile because command senders on other threads read it while the read loop swaps it on
    /// every connect and clears it on disconnect.
    /// </summary>
    private volatile NamedPipeClientStream? _pipe;
    private UpdateStatusSnapshot? _last;

    public PavUpdateStatusListener(Action<UpdateStatusSnapshot> onStatus, string pipeName = PavUpdateStatusClient.DefaultPipeName)
    {
        _onStatus = onStatus;
        _pipeName = pipeName;
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_task != null) return; // idempotent
            _cts = new CancellationTokenSource();
            // The token is captured before Task.Run, so a later Stop that nulls _cts still cancels
            // this loop.
            _task = Task.Run(() => RunAsync(_cts.Token));
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            cts = _cts;
            _cts = null;
            _task = null;
        }
        try { cts?.Cancel(); } catch { }
        // the pipe stream is closed by the read loop itself on cancel; do NOT dispose _pipe here.
    }

    public void Dispose() => Stop();

    /// <summary>Send UPDT on the connected pipe. False when not connected; the refreshed
    /// snapshot arrives through the status callback.</summary>
    public bool RequestUpdate()
    {
        var pipe = _pipe;
        // Both fields are read once into locals so a concurrent Stop or disconnect cannot null
        // them between the check and the send.
        var ct = _cts;
        if (pipe == null || !pipe.IsConnected || ct == null) return false;
        _ = SendCommandAsync(pipe, UpdateCommand, ct.Token);
        return true;
    }

    /// <summary>Set the engine automatic-update switch (SUAE1/SUAE0).</summary>
    public bool SetAutoUpdate(bool enabled) =>
        SendSettingsCommand(enabled ? AutoOnCommand : AutoOffCommand);

    /// <summary>Set the engine scheduled-check interval (SUCI + minutes).</summary>
    public bool SetCheckInterval(int minutes) =>
        SendSettingsCommand(IntervalCommand + minutes.ToString() + "\n");

    private bool SendSettingsCommand(string command)
    {
        var pipe = _pipe;
        var ct = _cts;
        if (pipe != null && pipe.IsConnected && ct != null)
        {
            _ = SendCommandAsync(pipe, command, ct.Token);
            return true;
        }
        // Not connected: deliver the command on a separate one-shot connection.
        var delivered = PavUpdateStatusClient.TrySendCommand(command, _pipeName);
        // Stop then Start abandons any cycle still waiting to connect and starts a new loop whose
        // first step is GUST, so the change is reported back through the callback.
        if (delivered) { Stop(); Start(); } // reconnect triggers a fresh GUST status refresh
        return delivered;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeClientStream? pipe = null;
            System.Threading.Timer? keepAlive = null;
            try
            {
                pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try { await pipe.ConnectAsync(400, ct).ConfigureAwait(false); }
                catch { continue; } // engine not up — retry next cycle
                try { pipe.ReadMode = PipeTransmissionMode.Message; } catch { }
                _pipe = pipe;
                // GUST right on connect
                await SendCommandAsync(pipe, GustCommand, ct).ConfigureAwait(false);
                // 60-s GUST keepalive on the open connection
                keepAlive = new System.Threading.Timer(_ => _ = SendCommandAsync(pipe, GustCommand, ct),
                                      null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
                var buf = new byte[4096];
                while (!ct.IsCancellationRequested)
                {
                    int n;
                    try { n = await pipe.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false); }
                    catch { break; } // pipe dropped
                    if (n <= 0) break; // engine closed peer end
                    // one message per read
                    await HandleAsync(Encoding.UTF8.GetString(buf, 0, n), pipe, ct).ConfigureAwait(false);
                }
            }
            catch { }
            finally
            {
                _pipe = null;
                // Connection lost: re-raise the last snapshot with an empty freshness group.
                if (_last != null) Raise(_last with { FirstPartyFreshness = new() });
                try
                {
                    keepAlive?.Dispose();
                    pipe?.Dispose();
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Per-message dispatch on "id|payload": evtUpdateInfo carries the full status payload,
    /// evtUpdateStatus a status text, evtUpdateComplete triggers a fresh GUST. Other IDs are ignored.
    /// </summary>
    private async Task HandleAsync(string msg, PipeStream pipe, CancellationToken ct)
    {
        // The split is on the first '|', so a payload may itself contain '|'.
        var sep = msg.IndexOf('|');
        if (sep < 0) return;
        var id = msg.Substring(0, sep);
        var payload = msg.Substring(sep + 1);
        switch (id)
        {
            case "evtUpdateInfo":
                {
                    var snap = PavUpdateStatusClient.ParsePayload(payload);
                    if (snap != null) { _last = snap; Raise(snap); }
                    break;
                }
            case "evtUpdateStatus": // status text only
                {
                    var text = payload.Trim();
                    if (text.Length == 0) break; // empty text carries no signal
                    // keep the other fields from the last snapshot
                    // The freshness group is dropped here, so a status-text event resets it to the
                    // record's default.
                    var snap = new UpdateStatusSnapshot(text, _last?.BaseVersion ?? "", _last?.LastUpdate,
                        _last?.LastSucceeded, _last?.ScheduledEnabled, _last?.NextCheck,
                        _last?.ScheduleKey ?? "", _last?.IntervalMinutes, _last?.DefinitionSource ?? "");
                    _last = snap;
                    Raise(snap);
                    break;
                }
            case "evtUpdateComplete": // ask for the refreshed status
                await SendCommandAsync(pipe, GustCommand, ct).ConfigureAwait(false);
                break;
        }
    }

    private async Task SendCommandAsync(PipeStream pipe, string command, CancellationToken ct)
    {
        try
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var bytes = Encoding.UTF8.GetBytes(command);
                await pipe.WriteAsync(bytes.AsMemory(0, bytes.Length), ct).ConfigureAwait(false);
                await pipe.FlushAsync(ct).ConfigureAwait(false);
            }
            finally { _writeLock.Release(); }
        }
        catch { } // pipe dropped mid-write
    }

    /// <summary>
    /// A throwing callback must not kill the read loop or the disconnect cleanup, so its exceptions
    /// are swallowed.
    /// </summary>
    private void Raise(UpdateStatusSnapshot snap) { try { _onStatus(snap); } catch { } }
}
