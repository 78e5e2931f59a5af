/*
 * Builds the VAPT screen's five tabs: host audit, website, source folder, installer and report
 * export. The website, source and installer actions each run a scanner inside Run, then pass the
 * assessment to Show, which fills that page's list and score and grade cards. The host tab starts
 * empty and receives an embedded HostAuditTabsScreen only after the other pages are compacted,
 * under a width override that is restored right after.
 */
using System.IO;
using CyleTix.ModernUI.Engine;
using CyleTix.Vapt;

namespace CyleTix.ModernUI.Screens;

/// <summary>
/// VAPT audit: the host audit (HostAuditTabsScreen) on the first tab, then website, source and
/// installer assessments, and the combined report export.
/// </summary>
internal sealed partial class VaptScreen
{
    public VaptScreen(IScanEngine engine) : base(engine, "vapt.title", "vapt.subtitle", "vapt.tab.host", "vapt.tab.website", "vapt.tab.source", "vapt.tab.installer", "vapt.tab.reports")
    {
        // Left empty here, so CompactUtilityPages skips it. The host audit is added at the end of
        // the constructor.
        var hostPage = Page();

        var website = Page();
        Hero(website, "vapt.tab.website", "vapt.website.note");
        var webScore = Metrics(website, 138, ("—", "vapt.score.label"), ("—", "vapt.grade"));
        var url = Input(website, 262, "vapt.website.url");
        var ownership = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(18, 304), Size = new Size(Math.Min(ContentWidth - 36, 540), 32), Font = Theme.Body(10) };
        // The item order must match the OwnershipMode array in the scan action: LAN, HTTP token,
        // DNS TXT.
        ownership.Items.AddRange([T("vapt.website.owner.lan"), T("vapt.website.owner.http"), T("vapt.website.owner.dns")]);
        ownership.SelectedIndex = 0;
        website.Controls.Add(ownership);
        var token = Input(website, 346, "vapt.website.token");
        var consent = new CheckBox { Text = T("vapt.website.consent"), Location = new Point(18, 388), Size = new Size(ContentWidth - 36, 32), Font = Theme.Body(10) };
        website.Controls.Add(consent);
        var webList = Output(website, 500, 520);
        Action(website, 440, "vapt.website.scan", () => Run(async () =>
        {
            // Math.Max turns a SelectedIndex of -1 into 0, so the LAN first-party mode applies
            // when nothing is selected.
            var mode = new[] { OwnershipMode.LocalLanFirstParty, OwnershipMode.HttpToken, OwnershipMode.DnsTxt }[Math.Max(0, ownership.SelectedIndex)];
            // The URL and token are trimmed, and the consent tick is passed through to
            // WebsiteOptions. The lifetime token lets the scan be cancelled together with the
            // screen.
            Show(await WebsiteScanner.Scan(url.Text.Trim(), new WebsiteOptions(consent.Checked, mode, token.Text.Trim()), lifetime.Token), webList, webScore);
        }));

        var source = Page();
        Hero(source, "vapt.tab.source", "vapt.source.note");
        var sourceScore = Metrics(source, 138, ("—", "vapt.score.label"), ("—", "vapt.grade"));
        var sourceList = Output(source, 320, 520);
        Action(source, 262, "vapt.source.choose", () => Run(async () =>
        {
            using var dialog = new FolderBrowserDialog { Description = T("vapt.source.choose") };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            var folder = dialog.SelectedPath;
            // The folder path is copied out of the dialog before it is disposed, and the scan runs
            // on Task.Run so the UI thread stays responsive.
            Show(await Task.Run(() => SourceScanner.Folder(folder, lifetime.Token)), sourceList, sourceScore);
        }));

        var installer = Page();
        Hero(installer, "vapt.tab.installer", "vapt.installer.note");
        var installerScore = Metrics(installer, 138, ("—", "vapt.score.label"), ("—", "vapt.grade"));
        var installerList = Output(installer, 320, 520);
        Action(installer, 262, "vapt.installer.choose", () => Run(async () =>
        {
            using var dialog = new OpenFileDialog { Title = T("vapt.installer.choose"), Filter = "Installers (*.exe;*.msi;*.dll)|*.exe;*.msi;*.dll|All files (*.*)|*.*" };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            var file = dialog.FileName;
            // The installer scan gets a callback that runs the engine's detection through
            // VaptMasterAudit on each path it reports.
            Show(await Task.Run(() => InstallerScanner.Scan(file, p => VaptMasterAudit.Detect(Engine, p))), installerList, installerScore);
        }));

        var export = Page();
        Hero(export, "vapt.tab.reports", "vapt.reports.note");
        var summary = Output(export, 320, 520);
        // The list is rebuilt each time the page shows, so it names every module run so far plus
        // the host assessment that Reports() always appends.
        export.VisibleChanged += (_, _) =>
        {
            // The list is rebuilt only when the page becomes visible. A missing score shows as
            // "?", and the time is local in the short "g" format.
            if (export.Visible)
                summary.SetItems(Reports().Select(a => new LuxuryFindingList.Item(a.Module, a.Target + " · " + a.At.ToLocalTime().ToString("g"), $"{a.Score?.ToString() ?? "?"} / 100 · {a.Grade}")));
        };
        Action(export, 262, "vapt.export", Export);

        // The host audit goes in after the pages are compacted, which skips the then empty first
        // page; it is built at this screen's width, as WebFirewallScreen does for its inspector.
        CompactUtilityPages();
        // PendingContentWidth is set to this screen's ContentWidth while the host audit is
        // constructed, then set back, so the embedded screen lays out at this width.
        var savedPendingWidth = PendingContentWidth;
        PendingContentWidth = ContentWidth;
        host = new HostAuditTabsScreen(engine) { AutoScroll = false, Dock = DockStyle.None, Size = new Size(ContentWidth, 1080) };
        host.ShowEmbeddedPages();
        PendingContentWidth = savedPendingWidth;
        hostPage.Controls.Add(host);
        // When the host audit relayouts, the host page takes its height and the screen re-runs
        // UpdatePage, so the page grows or shrinks with the audit.
        host.PageLayoutChanged += () => { hostPage.Height = host.Height; UpdatePage(); };
        UpdatePage();
    }
}
