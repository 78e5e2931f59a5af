/*
 * Maps the update stage folder's JSON files to one notification key, or null when there is nothing
 * to show. A recent manual stage result takes priority, and it is checked against the newer last
 * result when one exists. Otherwise the "Status" field of status.json decides. Any read, parse or
 * missing-property error makes the method return null.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

internal static class BackgroundApplicationUpdateStatus
{
    /// <summary>
    /// Uses the ProgramFiles CyleTix update stage folder and the current UTC time; tests can call
    /// the At variant with their own values.
    /// </summary>
    internal static string? ReadNotificationKey()
        => ReadNotificationKeyAt(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "CyleTix", ".update-stage"),
            DateTimeOffset.UtcNow);

    internal static string? ReadNotificationKeyAt(string root, DateTimeOffset now)
    {
        try
        {
            var manualPath = Path.Combine(root, "manual-stage-result.json");
            if (File.Exists(manualPath))
            {
                using var manual = JsonDocument.Parse(File.ReadAllText(manualPath));
                var element = manual.RootElement;
                // A manual result counts only when its "at" parses and is less than one day old;
                // otherwise the code goes straight to status.json.
                if (element.TryGetProperty("at", out var atElement)
                    && DateTimeOffset.TryParse(atElement.GetString(), out var resultAt)
                    && now - resultAt < TimeSpan.FromDays(1))
                {
                    if (!element.GetProperty("ok").GetBoolean()) return "appupd.manual_failed";
                    var path = Path.Combine(root, "last-result.json");
                    var manualResultCurrent = false;
                    if (File.Exists(path))
                    {
                        using var result = JsonDocument.Parse(File.ReadAllText(path));
                        var resultRoot = result.RootElement;
                        // The last result has to be at least as new as the manual request's
                        // "startedAt", or as its "at" when "startedAt" is missing or unparsable.
                        var requestedAt = element.TryGetProperty("startedAt", out var startedElement)
                            && DateTimeOffset.TryParse(startedElement.GetString(), out var startedParsed)
                            ? startedParsed
                            : resultAt;
                        if (resultRoot.TryGetProperty("at", out var lastAtElement)
                            && DateTimeOffset.TryParse(lastAtElement.GetString(), out var lastResultAt)
                            && lastResultAt >= requestedAt)
                        {
                            manualResultCurrent = true;
                            if (!resultRoot.GetProperty("ok").GetBoolean()) return "appupd.manual_failed";
                        }
                    }
                    // With no current last result, the manual stage counts as failed once more
                    // than an hour has passed: at 10:00 and now 11:30 gives failed, while now
                    // 10:30 goes on to status.json.
                    if (!manualResultCurrent && now - resultAt > TimeSpan.FromHours(1)) return "appupd.manual_failed";
                }
            }
            var statusPath = Path.Combine(root, "status.json");
            if (!File.Exists(statusPath)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(statusPath));
            var status = document.RootElement.GetProperty("Status").GetString();
            // Unknown or null status values give no notification, and "interrupted" and
            // "recovery_required" share the failure key.
            return status switch
            {
                "staged" => "appupd.background_staged",
                "failed" => "appupd.background_failed",
                "interrupted" or "recovery_required" => "appupd.background_failed",
                "install_scheduled" => "appupd.installing",
                _ => null
            };
        }
        catch { return null; }
    }
}
