/*
 * Turns security assessments into finding rows, keeps the latest result per module and exports
 * them together with a report built from the host's local and patch findings. Run guards async
 * work with a running flag and turns failures into message boxes; Show stores a result and fills a
 * list and two score labels; Export writes what Reports merges; Dispose cancels the shared token
 * source.
 */
using System.IO;
using System.Text.Json;
using CyleTix.ModernUI.Engine;
using CyleTix.Vapt;
using QRCoder;
using LocalAudit = CyleTix.ModernUI.Engine.LocalSecurityAudit;

namespace CyleTix.ModernUI.Screens;

internal sealed partial class VaptScreen : FeatureTabsScreen
{
    /// <summary>
    /// Keyed by module, so a newer result for the same module replaces the older one.
    /// </summary>
    private readonly Dictionary<string, Assessment> reports = [];
    private readonly CancellationTokenSource lifetime = new();
    private readonly HostAuditTabsScreen host;
    private bool running;
    private static LuxuryFindingList.Item Row(Finding f, string module, string target)
    {
        var title = f.Check;
        var evidence = $"{f.Evidence} · {f.Remedy} · {f.Cwe} · {f.Owasp}";
        // Passed is nullable: true maps to pass, false to review, null to unknown.
        var status = f.Passed is true ? T("vapt.pass") : f.Passed is false ? T("vapt.review") : T("vapt.unknown");
        // The fix label is chosen by module substring: "Source" gives the code fix, "Installer"
        // gives the sandbox fix, anything else gives the server fix. The action exports a sandbox
        // setup only for installer modules whose target file exists; otherwise it copies check,
        // remedy and fix to the clipboard.
        return new(title, evidence, status, f.Passed, T(module.Contains("Source", StringComparison.OrdinalIgnoreCase) ? "vapt.fix.code" : module.Contains("Installer", StringComparison.OrdinalIgnoreCase) ? "vapt.fix.sandbox" : "vapt.fix.server"), () =>
        {
            if (module.Contains("Installer", StringComparison.OrdinalIgnoreCase) && File.Exists(target))
            {
                using SaveFileDialog d = new() { Filter = "Windows Sandbox (*.wsb)|*.wsb", FileName = "CyleTix-Isolated-Sandbox.wsb" };
                if (d.ShowDialog() == DialogResult.OK)
                    InstallerScanner.Sandbox(target, Path.ChangeExtension(d.FileName, null) + "-files");
            }
            else
                Clipboard.SetText($"{f.Check}{Environment.NewLine}{f.Remedy}{Environment.NewLine}{f.Fix}");
        });
    }

    internal bool PatchLoading => host.PatchLoading;

    private async Task Run(Func<Task> operation)
    {
        // A call made while another runs returns at once and is not queued.
        if (running) return;
        running = true;
        UseWaitCursor = true;
        // Cancellation is silent, access denial shows the scope message, and any other error is
        // logged by type name only before a generic message.
        try { await operation(); }
        catch (OperationCanceledException){}
        catch (UnauthorizedAccessException) { if(!IsDisposed) MessageBox.Show(FindForm(), T("vapt.scope.denied")); }
        catch (Exception ex) { if(!IsDisposed){ ActivityLogProvider.Log("Info", "VAPT","Audit unavailable", ex.GetType().Name,0); MessageBox.Show(FindForm(), T("tools.operation.failed")); } }
        finally { running = false; if(!IsDisposed) UseWaitCursor = false; }
    }

    private void Show(Assessment result, LuxuryFindingList list, Label[] score)
    {
        if (IsDisposed) return;
        reports[result.Module] = result;
        list.SetItems([.. result.Findings.Select(f => Row(f, result.Module, result.Target))]);
        // Label 0 holds the score and label 1 the grade; a null score shows "? / 100".
        score[0].Text = $"{result.Score?.ToString() ?? "?"} / 100";
        score[1].Text = result.Grade;
    }

    internal Assessment[] Reports()
    {
        var local = host.LocalReport;
        var findings = local.Findings
            .Concat(this.host.PatchReport?.Findings ?? [])
            .Select(f => new Finding("host", f.Check, f.Passed, f.Evidence, f.Remedy, "CWE-693", "A05:2021", ""))
            .ToArray();
        // The host assessment is appended last, so exports include it even when no module results
        // are stored.
        return [.. reports.Values, new Assessment("Host & LAN", "Local Windows host", local.At, findings,
            ["Read-only local posture and listener inventory. Network reachability not probed."])];
    }

    private Task Export()
    {
        using SaveFileDialog d = new()
        {
            Filter = "HTML (*.html)|*.html|JSON (*.json)|*.json|PDF (*.pdf)|*.pdf",
            FileName = "CyleTix-Security-Audit.html"
        };
        if (d.ShowDialog(FindForm()) != DialogResult.OK) return Task.CompletedTask;
        var assessments = Reports();
        // Any extension other than .json or .pdf is written as HTML.
        switch (Path.GetExtension(d.FileName).ToLowerInvariant())
        {
            case ".json":
                File.WriteAllText(d.FileName, Vapt.Reports.Json(assessments));
                break;
            case ".pdf":
                File.WriteAllBytes(d.FileName, Vapt.Reports.Pdf(assessments));
                break;
            default:
                File.WriteAllText(d.FileName, Vapt.Reports.Html(assessments));
                break;
        }
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancel comes before Dispose so pending work sees cancellation.
            lifetime.Cancel();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
