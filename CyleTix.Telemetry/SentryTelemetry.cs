using System.Net.Http;
using System.Reflection;
using Sentry;

namespace CyleTix.Telemetry;

/// <summary>
/// Error and health reporting through the Sentry SDK. The DSN comes from SENTRY_DSN; with none
/// set the SDK stays disabled, nothing leaves the machine and every send reports false.
/// Unhandled exceptions are sent only with the user's crash-report consent (the flag passed to
/// Initialize, off by default); health and install events carry no user content, and every
/// message and tag passes through SentryPrivacyScrubber before it is sent.
/// </summary>
public static class SentryTelemetry
{
    private static readonly object Gate = new();
    private static IDisposable? _sdk;
    private static bool _crashReports;
    private static DeliveryHandler? _delivery;

    public static bool Enabled => SentrySdk.IsEnabled;

    public static void Initialize(Assembly assembly, bool sendCrashReports = false)
    {
        lock (Gate)
        {
            _crashReports = sendCrashReports;
            if (_sdk is not null) return;
            string? dsn = Environment.GetEnvironmentVariable("SENTRY_DSN");
            if (string.IsNullOrWhiteSpace(dsn)) return;
            var name = assembly.GetName();
            _sdk = SentrySdk.Init(options =>
            {
                options.Dsn = dsn;
                options.Release = name.Name + "@" + name.Version;
                options.SendDefaultPii = false;
                options.IsEnvironmentUser = false;
                options.AutoSessionTracking = false;
                options.AttachStacktrace = false;
                options.IsGlobalModeEnabled = true;
                // The SDK's own last-chance handlers would send crashes without consent; crashes
                // go through CaptureUnhandled, which checks it.
                options.DisableAppDomainUnhandledExceptionCapture();
                options.DisableUnobservedTaskExceptionCapture();
                options.CreateHttpMessageHandler = () => _delivery = new DeliveryHandler(new HttpClientHandler());
                options.SetBeforeSend(Scrub);
            });
            if (sendCrashReports)
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                {
                    if (e.ExceptionObject is Exception ex) CaptureUnhandled(ex, "AppDomain");
                    FlushOnExit(TimeSpan.FromSeconds(5));
                };
        }
    }

    public static void CaptureUnhandled(Exception exception, string source)
    {
        if (!_crashReports || !SentrySdk.IsEnabled) return;
        try { SentrySdk.CaptureException(exception, scope => scope.SetTag("source", source)); }
        catch { }
    }

    /// <summary>Sends one diagnostic event and waits for it; true only when the server took it.</summary>
    public static bool SendTestEvent() =>
        Send("telemetry_test", SentryLevel.Info, new Dictionary<string, string> { ["kind"] = "test" });

    public static bool SendInstallErrorEvent(string step, string exitCode, string reason) =>
        Send("install_error", SentryLevel.Error, new Dictionary<string, string>
        {
            ["step"] = step ?? "",
            ["exit_code"] = exitCode ?? "",
            ["reason"] = reason ?? ""
        });

    /// <summary>A definition set was rolled back or recovered; reason as the store recorded it.</summary>
    public static void DefinitionRecovery(string state, string reason) =>
        SentryHealth.Report("definitions_recovery", state, null, new Dictionary<string, string> { ["rollback_reason"] = reason ?? "" });

    public static void FlushOnExit(TimeSpan timeout)
    {
        if (!SentrySdk.IsEnabled) return;
        try { SentrySdk.Flush(timeout); } catch { }
    }

    // Captures an event, flushes, and reports whether the last upload was accepted.
    internal static bool Send(string message, SentryLevel level, Dictionary<string, string>? tags)
    {
        if (!SentrySdk.IsEnabled) return false;
        try
        {
            var delivery = _delivery;
            long before = delivery?.Accepted ?? 0;
            SentryId id = SentrySdk.CaptureMessage(message, scope =>
            {
                if (tags is not null)
                    foreach (var tag in tags) scope.SetTag(tag.Key, tag.Value);
            }, level);
            if (id == SentryId.Empty) return false;
            SentrySdk.Flush(TimeSpan.FromSeconds(10));
            delivery = _delivery;
            return delivery is not null && delivery.Accepted > before;
        }
        catch
        {
            return false;
        }
    }

    private static SentryEvent? Scrub(SentryEvent e, SentryHint hint)
    {
        if (e.Message?.Formatted is { } formatted) e.Message = new SentryMessage { Formatted = SentryPrivacyScrubber.ScrubUserPii(formatted) };
        foreach (var tag in e.Tags.ToList()) e.SetTag(tag.Key, SentryPrivacyScrubber.ScrubUserPii(tag.Value));
        e.ServerName = null;
        e.User = new SentryUser();
        if (e.SentryExceptions is not null)
            foreach (var ex in e.SentryExceptions)
                if (ex.Value is not null) ex.Value = SentryPrivacyScrubber.ScrubUserPii(ex.Value);
        return e;
    }

    // Counts uploads the server accepted, so a send can tell delivery from a dropped event.
    private sealed class DeliveryHandler : DelegatingHandler
    {
        private long _accepted;
        public DeliveryHandler(HttpMessageHandler inner) : base(inner) { }
        public long Accepted => Interlocked.Read(ref _accepted);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) Interlocked.Increment(ref _accepted);
            return response;
        }
    }
}
