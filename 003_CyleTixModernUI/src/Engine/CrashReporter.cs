/*
 * Writes unhandled GUI exceptions as JSON files under the common application data folder and, when
 * a local setting allows it, uploads the queued files. Install hooks TryWrite to the AppDomain and
 * WinForms thread-exception events. TryWrite scrubs the OS string, message and stack trace through
 * the shared scrubber and swallows every error. SendPendingAsync later posts each pending file and
 * deletes it only after a success status. CurrentScreen is shared static state copied into each
 * report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyleTix.ModernUI.Engine;

public static class CrashReporter
{
    private const string SendSettingKey = "priv.sendCrashReports";
    public const string DefaultEndpoint = "https://crash-reports.example/api/crash-report.php";
    /// <summary>
    /// Makes the second and later Install calls return early, so handlers are not attached twice.
    /// </summary>
    private static volatile bool _installed;

    public static string ReportsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CyleTix", "CrashReports");

    /// <summary>
    /// Uploads stay off until the setting is stored as true.
    /// </summary>
    public static bool SendEnabled => GuiLocalSettings.GetBool(SendSettingKey, false);

    /// <summary>Capture exceptions that would otherwise crash the GUI: the
    /// AppDomain last-chance handler plus the WinForms message pump.</summary>
    public static void Install(string appVersion)
    {
        if (_installed) return;
        _installed = true;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) TryWrite(ex, "AppDomain", appVersion);
        };
        Application.ThreadException += (_, e) => TryWrite(e.Exception, "UIThread", appVersion);
    }

    /// <summary>Always-on, local-only; never throws (telemetry must not crash
    /// the app).</summary>
    public static string? TryWrite(Exception ex, string source, string appVersion)
    {
        try
        {
            Directory.CreateDirectory(ReportsDir);
            // "crash-" plus the 15-character timestamp and a dash is 22 characters, so [..28]
            // keeps the first six GUID hex digits, e.g. crash-YYYYMMDD-HHMMSS-a1b2c3.json.
            string path = Path.Combine(ReportsDir, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..28] + ".json");
            // The upload step sends this JSON text unchanged, so uploaded stays false in the
            // stored file.
            var report = new
            {
                schema = 1,
                appVersion,
                os = Redact(Environment.OSVersion.VersionString),
                hardwareId = HardwareId.Get(),
                source,
                screen = CurrentScreen,
                exceptionType = ex.GetType().FullName,
                message = Redact(ex.Message),
                stackTrace = Redact(ex.StackTrace ?? ""),
                at = DateTime.UtcNow.ToString("o"),
                culture = CyleTix.ModernUI.Localization.L.Lang,
                uploaded = false
            };
            File.WriteAllText(path, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            return path;
        }
        catch
        {
            // Returning null on any failure keeps the crash handlers from throwing themselves.
            return null;
        }
    }


    public static string ScrubUserPii(string text) => CyleTix.Telemetry.SentryPrivacyScrubber.ScrubUserPii(text);

    public static string Redact(string s) => ScrubUserPii(s);

    public static IReadOnlyList<string> PendingReports()
    {
        try
        {
            return Directory.Exists(ReportsDir)
                ? Directory.GetFiles(ReportsDir, "crash-*.json")
                : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Uploads queued reports while telemetry is on; deletes each on
    /// success.  Returns the number delivered.  Network errors leave the file
    /// queued for the next launch.</summary>
    public static async Task<int> SendPendingAsync(string? endpoint = null, HttpClient? http = null)
    {
        if (!SendEnabled) return 0;
        // Precedence runs from the argument, to the environment variable, to DefaultEndpoint.
        string url = endpoint
            ?? Environment.GetEnvironmentVariable("CYLETIX_CRASH_URL")
            ?? DefaultEndpoint;
        // Only a client created here is disposed; a caller-supplied client stays open.
        bool ownHttp = http == null;
        http ??= new HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };
        int sent = 0;
        try
        {
            foreach (string file in PendingReports())
            {
                try
                {
                    string body = File.ReadAllText(file);
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var resp = await http.PostAsync(url, content).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        // A file that cannot be deleted is still counted as sent but stays in the
                        // folder, so it is posted again on the next call.
                        try { File.Delete(file); } catch { }
                        sent++;
                    }
                }
                catch { /* leave queued */ }
            }
        }
        finally
        {
            if (ownHttp)
                http.Dispose();
        }
        return sent;
    }

    /// <summary>
    /// The UI sets this value, and TryWrite reads it when each report is written.
    /// </summary>
    public static string CurrentScreen { get; set; } = "";
}
