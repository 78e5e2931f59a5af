/*
 * Builds a four-tab view of a local security audit of the Windows host, covering patches,
 * listening ports, hardening checks and an overall score, with buttons that run remediations. The
 * constructor runs the audit once on the calling thread and then builds each page's metrics, list
 * and actions. Later scans run through Task.Run, and their results are written back into those
 * controls. Patch data loads lazily the first time its page is shown or selected. After a
 * remediation, Fix calls the refresh delegate set at the end of the constructor, which reruns
 * everything, and Export saves the cached results as HTML or JSON.
 */
namespace CyleTix.ModernUI.Screens;

internal sealed class HostAuditTabsScreen : FeatureTabsScreen
{
    /// <summary>
    /// Latest local audit, replaced by runLocal and refresh and read by Export and the summary
    /// metrics.
    /// </summary>
    CyleTix.ModernUI.Engine.LocalSecurityAudit.Report _report;
    internal CyleTix.ModernUI.Engine.LocalSecurityAudit.Report LocalReport => _report;
    CyleTix.ModernUI.Engine.LocalSecurityAudit.WebsiteReport? _website;
    CyleTix.ModernUI.Engine.LocalSecurityAudit.PatchInventory? _patches;
    internal CyleTix.ModernUI.Engine.LocalSecurityAudit.PatchInventory? PatchReport => _patches;
    /// <summary>
    /// Starts empty so Export can concatenate it before the missing-updates action has ever run.
    /// </summary>
    CyleTix.ModernUI.Engine.LocalSecurityAudit.Finding[] _missing = [];
    /// <summary>
    /// Stays null until the end of the constructor, and Fix skips the refresh while it is null.
    /// </summary>
    Func<Task>? refresh;
    internal bool PatchLoading { get; private set; }
    /// <summary>
    /// Set while a remediation runs, so a second Fix call made in the meantime returns at once and
    /// does nothing.
    /// </summary>
    bool remediating;
    /// <summary>
    /// Runs the remediation named by id, or undoes it when restore is true, and then refreshes
    /// every tab. Any exception from either step shows one localized message. The finally block
    /// always clears the guard, and the IsDisposed checks keep it from touching the screen after it
    /// has closed.
    /// </summary>
    async Task Fix(string id, bool restore = false)
    {
        if (remediating) return;
        remediating = true; UseWaitCursor = true;
        try
        {
            await CyleTix.ModernUI.Engine.VaptRemediation.Elevated(id, restore);
            if (!IsDisposed && refresh is not null) await refresh().ConfigureAwait(true);
        }
        catch (Exception)
        {
            if (!IsDisposed) MessageBox.Show(FindForm(), T("vapt.fix.error"));
        }
        finally
        {
            remediating = false;
            if (!IsDisposed) UseWaitCursor = false;
        }
    }
    /// <summary>
    /// Turns a finding into a list row whose status is pass, review or unknown for Passed true,
    /// false or null.
    /// </summary>
    LuxuryFindingList.Item Row(CyleTix.ModernUI.Engine.LocalSecurityAudit.Finding f)
    {
        // This check always offers the risky-ports fix, and a null result shows review here, not
        // unknown.
        if (f.Check == "Sensitive LAN listeners")
            return new(f.Check, f.Evidence + " · " + f.Remedy, T(f.Passed == true ? "vapt.pass" : "vapt.review"), f.Passed, T("vapt.port.harden"), async () => await Fix("risky-ports").ConfigureAwait(true));
        // A null id means no remediation exists for the check, so the button opens Windows Update
        // settings and no restore action is offered. Otherwise the label is the fix key for the
        // id, or the verified text once the check passed.
        var id = CyleTix.ModernUI.Engine.VaptRemediation.Id(f.Check);
        return new(f.Check, f.Evidence + " · " + f.Remedy, T(f.Passed == true ? "vapt.pass" : f.Passed == false ? "vapt.review" : "vapt.unknown"), f.Passed,
            T(id is null ? "lux.vapt.updates" : (f.Passed == true ? "vapt.fix.verified" : "vapt.fix." + id)),
            id is null ? () => OpenSettings("ms-settings:windowsupdate") : async () => await Fix(id).ConfigureAwait(true),
            id is null ? null : T("vapt.fix.restore"), id is null ? null : async () => await Fix(id, true).ConfigureAwait(true), f.Passed == true);
    }
    /// <summary>
    /// The four pages below are created in the same order as these tab keys: patches, ports,
    /// hardening, summary.
    /// </summary>
    public HostAuditTabsScreen(CyleTix.ModernUI.Engine.IScanEngine engine) : base(engine, "vapt.title", "lux.vapt.subtitle", "lux.vapt.patches", "vapt.tab.ports", "vapt.tab.hardening", "lux.vapt.summary")
    {
        // Runs synchronously, so the port, hardening and summary pages can be filled before the
        // screen appears.
        _report = CyleTix.ModernUI.Engine.LocalSecurityAudit.Run();
        var patch = Page();
        Hero(patch, "lux.vapt.patches", "lux.vapt.patch.note");
        // Only the build number is known now. The other three metrics show a dash until
        // loadPatches fills indexes 1 to 3.
        var patchMetrics = Metrics(patch, 138, (Environment.OSVersion.Version.Build.ToString(), "lux.vapt.build"), ("—", "lux.vapt.kbs"), ("—", "lux.vapt.fresh"), ("—", "lux.vapt.mitigations"));
        var patchList = Output(patch, 436, 650);
        async Task loadPatches()
        {
            // A call made while a load is in progress returns at once without loading anything.
            if (PatchLoading) return;
            PatchLoading = true;
            try
            {
                var p = await Task.Run(CyleTix.ModernUI.Engine.LocalSecurityAudit.Patches).ConfigureAwait(true);
                _patches = p;
                if (IsDisposed) return;
                patchMetrics[0].Text = p.Build; patchMetrics[1].Text = p.Hotfixes.Length.ToString();
                // If the newest hotfix was installed 10 days ago this shows "10" plus the
                // localized days word. A future date clamps to 0, and a null date shows unknown.
                patchMetrics[2].Text = p.Latest is DateTime latest ? Math.Max(0, (DateTime.Today - latest).Days) + " " + T("lux.days") : T("vapt.unknown");
                // Shows passed patch findings over all of them, for example 3 passed of 5 gives "3
                // / 5".
                patchMetrics[3].Text = p.Findings.Count(f => f.Passed == true) + " / " + p.Findings.Length;
                static LuxuryFindingList.Item installedRow(string hotfix) => new(hotfix, T("lux.vapt.installed"), T("lux.observed"), true);
                // Patch findings come first, then one passing row for each installed hotfix.
                patchList.SetItems(p.Findings.Select(Row).Concat(p.Hotfixes.Select(installedRow)));
                UpdatePage();
            }
            finally
            {
                PatchLoading = false;
            }
        }
        // Shared by both triggers so patches load once. It is reset when a load throws, so the
        // next tab change or visibility change retries.
        bool patchLoaded = false;
        // Async void because it runs from an event handler. The try/catch keeps load failures from
        // escaping.
        async void ensurePatches()
        {
            if (Tabs.SelectedIndex == 0 && !patchLoaded)
            {
                patchLoaded = true;
                try { await loadPatches(); } catch { patchLoaded = false; }
            }
        }
        Tabs.SelectedIndexChanged += (_, _) => ensurePatches();
        // Covers the patch page becoming visible without a change of selected index, such as when
        // it is shown first.
        patch.VisibleChanged += async (_, _) => { if (patch.Visible && !patchLoaded) { patchLoaded = true; try { await loadPatches(); } catch { patchLoaded = false; } } };
        // Calls loadPatches directly, bypassing patchLoaded, so it reloads on every click.
        Action(patch, 262, "lux.refresh", loadPatches);
        Action(patch, 262, "lux.vapt.updates", () => { OpenSettings("ms-settings:windowsupdate"); return Task.CompletedTask; }, 300);
        Action(patch, 320, "lux.vapt.missing", async () =>
        {
            // Kept in _missing for Export. The list then shows missing updates before patch
            // findings and drops the installed-hotfix rows.
            _missing = await Task.Run(CyleTix.ModernUI.Engine.LocalSecurityAudit.MissingUpdates).ConfigureAwait(true);
            patchList.SetItems(_missing.Select(Row).Concat(_patches?.Findings.Select(Row) ?? []));
        }, 18, 400);
        Action(patch, 378, "vapt.fix.all-patches", () => Fix("all-patches"), 18, 540);
        var tabPorts = Page();
        Hero(tabPorts, "vapt.tab.ports", "vapt.ports.note");
        var portMetrics = Metrics(tabPorts, 138,
            (_report.Listeners.Length.ToString(), "lux.vapt.listeners"), (_report.Listeners.Count(p => !p.Exposed).ToString(), "lux.vapt.loopback"), (_report.Listeners.Count(p => p.Exposed).ToString(), "lux.vapt.lan"));
        var portList = Output(tabPorts, 378, 650);
        // Recomputes all, loopback-only and LAN-exposed counts from the given listeners, where
        // loopback means not Exposed.
        void ShowPorts(CyleTix.ModernUI.Engine.LocalSecurityAudit.Listener[] listeners)
        {
            portMetrics[0].Text = listeners.Length.ToString(); portMetrics[1].Text = listeners.Count(p => !p.Exposed).ToString(); portMetrics[2].Text = listeners.Count(p => p.Exposed).ToString();
            portList.SetItems(listeners.Select(Row));
        }
        ShowPorts(_report.Listeners);
        // The fresh listener list is displayed but not stored in _report.
        Action(tabPorts, 262, "vapt.ports.refresh", async () => ShowPorts(await Task.Run(CyleTix.ModernUI.Engine.LocalSecurityAudit.Listeners)));
        Action(tabPorts, 320, "vapt.port.harden", () => Fix("risky-ports"), 18, 570);
        var tabHardening = Page();
        Hero(tabHardening, "vapt.tab.hardening", "lux.vapt.cis.note");
        var checks = Output(tabHardening, 256, 650);
        checks.SetItems(_report.Findings.Select(Row));
        Action(tabHardening, 140, "vapt.cis.run", async () =>
        {
            // Hardening results replace the list only, so the summary page and _report keep the
            // earlier findings.
            checks.SetItems((await Task.Run(CyleTix.ModernUI.Engine.LocalSecurityAudit.Hardening)).Select(Row));
        });
        Action(tabHardening, 198, "vapt.fix.all-cis", () => Fix("all-cis"), 18, 480);
        var summary = Page();
        Hero(summary, "lux.vapt.summary", "lux.vapt.score.note");
        var summaryMetrics = Metrics(summary, 138, (_report.Score + " / 100", "vapt.score.label"), (_report.Grade, "vapt.grade"), (_report.Findings.Count(f => f.Passed == true).ToString(), "vapt.pass"));
        var overall = Output(summary, 372, 650);
        overall.SetItems(_report.Findings.Select(Row));
        // Reruns the full audit and then patches before repainting the summary, ports and
        // hardening pages. If a patch load is already in progress, loadPatches returns at once and
        // the patch metrics stay as they were.
        async Task runLocal()
        {
            _report = await Task.Run(CyleTix.ModernUI.Engine.LocalSecurityAudit.Run);
            await loadPatches();
            summaryMetrics[0].Text = _report.Score + " / 100";
            summaryMetrics[1].Text = _report.Grade;
            summaryMetrics[2].Text = _report.Findings.Count(f => f.Passed == true).ToString();
            overall.SetItems(_report.Findings.Select(Row));
            ShowPorts(_report.Listeners);
            checks.SetItems(_report.Findings.Select(Row));
        }
        Action(summary, 262, "vapt.run", runLocal);
        Action(summary, 320, "vapt.export", Export);
        CompactUtilityPages();
        UpdatePage();
        // Assigned last, so every control it captures already exists. It checks IsDisposed after
        // each await because Fix calls it after a remediation that may outlive the screen.
        refresh = async () =>
        {
            _report = await Task.Run(CyleTix.ModernUI.Engine.LocalSecurityAudit.Run);
            if (IsDisposed) return;
            await loadPatches();
            if (IsDisposed) return;
            checks.SetItems(_report.Findings.Select(Row));
            overall.SetItems(_report.Findings.Select(Row));
            ShowPorts(_report.Listeners);
            summaryMetrics[0].Text = _report.Score + " / 100";
            summaryMetrics[1].Text = _report.Grade;
            summaryMetrics[2].Text = _report.Findings.Count(f => f.Passed == true).ToString();
            UpdatePage();
        };
    }
    /// <summary>
    /// Works synchronously and returns a completed task. A .json extension, in any case, gives
    /// indented JSON, and any other name gives HTML.
    /// </summary>
    Task Export()
    {
        using SaveFileDialog d = new() { Filter = "HTML (*.html)|*.html|JSON (*.json)|*.json", FileName = "CyleTix-Security-Audit.html" };
        if (d.ShowDialog(FindForm()) != DialogResult.OK) return Task.CompletedTask;
        var report = new { Local = _report, Patches = _patches, MissingUpdates = _missing, Website = _website };
        if (Path.GetExtension(d.FileName).Equals(".json", StringComparison.OrdinalIgnoreCase)) File.WriteAllText(d.FileName, System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        else
        {
            // HTML lists local, patch, missing-update and website findings in that order, and each
            // text passes through Enc.
            var all = _report.Findings.Concat(_patches?.Findings ?? []).Concat(_missing).Concat(_website?.Findings ?? []);
            File.WriteAllText(d.FileName, "<!doctype html><meta charset='utf-8'><title>CyleTix Security Audit</title><style>body{font:16px system-ui;background:#f2f5fa;color:#123;max-width:1100px;margin:40px auto}header{background:#042c53;color:white;padding:32px;border-radius:18px}article{background:white;padding:24px;margin:12px 0;border-radius:14px}span{font-weight:bold}</style><header><h1>CyleTix Security Audit</h1><p>" + Enc(_report.At.ToString("u")) + " · Local posture score " + _report.Score + "/100 · Grade " + Enc(_report.Grade) + "</p><p>" + Enc(_website?.Target ?? "Local Windows host") + "</p></header>" + string.Join("", all.Select(f => "<article><h2>" + Enc(f.Check) + "</h2><span>" + Enc(T(f.Passed == true ? "vapt.pass" : f.Passed == false ? "vapt.review" : "vapt.unknown")) + "</span><p>" + Enc(f.Evidence) + "</p><p>" + Enc(f.Remedy) + "</p></article>")));
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Builds a port row labelled like "TCP 445 · service". It counts as passing when the port is
    /// protected or not LAN-exposed. The button restores a protected port or blocks an exposed one
    /// through a fix id such as "port-TCP-445", and a null PID shows as unknown.
    /// </summary>
    LuxuryFindingList.Item Row(CyleTix.ModernUI.Engine.LocalSecurityAudit.Listener p) => new(p.Protocol + " " + p.Port + " · " + p.Service,
        $"{p.ProcessName} (PID {(p.Pid?.ToString() ?? "unknown")}) · {p.Address} — {p.Scope} · Public/Private guard only; Domain profile/reachability not tested", T(p.Protected ? "vapt.port.protected" : p.Exposed ? "vapt.port.lan" : "vapt.port.local"),
        p.Protected || !p.Exposed, T(p.Protected ? "vapt.port.restore" : "vapt.port.block"), async () => await Fix($"port-{p.Protocol}-{p.Port}", p.Protected).ConfigureAwait(true), SecondaryAction: p.Protected);
    /// <summary>
    /// HTML-encodes text for the export through WebUtility.HtmlEncode.
    /// </summary>
    internal static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s);
}
