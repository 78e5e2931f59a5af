/*
 * Runs licensing and GUI layout self-tests, reporting each named result through the caller's check
 * callback, and prepares the data fixtures used for screen captures. Run first checks version
 * comparison and seat-limit policy without touching disk. It then points CYLETIX_DATA_DIR at a
 * fresh folder and sends activation through a stub HTTP handler. Next it seeds an over-seat
 * licence cache and builds real Vault and Scan screens inside shown forms to inspect button
 * visibility and keyboard reachability. The environment variable, pending content width and
 * synchronization context are restored afterwards even when a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Localization;
using CyleTix.ModernUI.Screens;

namespace CyleTix.ModernUI.Engine
{
    internal static class GuiPolishSelfTests
    {
        /// <summary>
        /// Walks the tree depth-first, yielding each child before its own children and leaving out
        /// root itself; the sequence is lazy, so every enumeration re-reads the current control
        /// tree.
        /// </summary>
        internal static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        /// <summary>
        /// A null fixture means no fixture is wanted. Fixtures write into the data folder, so they
        /// refuse to run unless CYLETIX_DATA_DIR is set.
        /// </summary>
        internal static void PrepareCaptureFixture(string fixture)
        {
            if (fixture is null) return;
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR"))) throw new InvalidOperationException("Capture fixtures require CYLETIX_DATA_DIR.");
            // The sample file is quarantined only while the vault is empty, so preparing this
            // fixture twice leaves one vault entry rather than two.
            if (fixture == "vault-populated")
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                var file = Path.Combine(AppPaths.DataDir, "sample-document.txt");
                File.WriteAllText(file, "Harmless GUI layout fixture.");
                var vault = new QuarantineVaultProvider();
                if (vault.Count == 0) vault.Quarantine(file, "Sample quarantined document", "MANUAL", "layout-fixture");
                return;
            }
            if (fixture is "licence-over-seat" or "licence-valid")
            {
                // Parses a licence at exactly 1 of 1 seats; the over-seat variant then raises
                // SeatsUsed to 2 on the parsed record, keeping its parsed status instead of going
                // through parsing again.
                var response = LicenseActivationClient.ParseResponse("{\"status\":\"active\",\"seats_total\":1,\"seats_used\":1,\"expiry_date\":\"2030-01-01\"}", "QA fixture");
                if (fixture == "licence-over-seat") response = response with { SeatsUsed = 2 };
                SecureLicenseStore.SaveSecure(response, "", DateTime.UtcNow);
                return;
            }
            // Any other non-null fixture name is rejected rather than ignored.
            throw new ArgumentException("Unknown capture fixture.");
        }

        /// <summary>
        /// Only visible FlatButtons are considered, and they are matched by localized caption. For
        /// Scan, each of the six keys needs exactly one matching button that is enabled, a tab stop
        /// and selectable, or a finding is yielded with that key. SingleOrDefault throws if two
        /// visible buttons share a caption. For Vault, every visible disabled button is a
        /// dead-control finding. Other views yield nothing.
        /// </summary>
        internal static IEnumerable<LayoutAudit.Finding> AuditActions(Control root, string view)
        {
            var buttons = Descendants(root).OfType<FlatButton>().Where(c => c.Visible).ToArray();
            if (view == "Scan")
            {
                foreach (var key in new[] { "file", "folder", "quick", "drives", "usb", "memory" })
                {
                    var button = buttons.SingleOrDefault(c => c.Text == L.T($"scan.btn.{key}"));
                    if (button is null || !button.Enabled || !button.TabStop || !button.CanSelect) yield return new LayoutAudit.Finding("scan-action-unreachable", key);
                }
            }
            if (view == "Vault")
                foreach (var disabled in buttons.Where(c => !c.Enabled)) yield return new LayoutAudit.Finding("dead-control", disabled.Text);
        }

        internal static void Run(Action<string, bool> check)
        {
            var client = new AppVersionClient("1.0.3", "1.0.3.0");
            var equal = new AppVersionInfo(true, "1.0.3", 0, "app", "https://downloads.example/download/setup.exe", "", 0, "", "", "", false, false, true, "", "", "1.0.3", "1.0.3");
            check("T448U equal three/four-part app versions are current", !client.IsStaleOrOlderThanCurrent(equal) && !client.ShouldOfferUpdate(equal));
            check("T448U older app channel still warns", client.IsStaleOrOlderThanCurrent(equal with { UpdateVersion = "1.0.2" }));
            check("T448U newer app still offers update", client.ShouldOfferUpdate(equal with { UpdateVersion = "1.0.4", UpdateAvailable = true }));

            var now = DateTime.UtcNow;
            // Both statuses are parsed at 2 of 1 seats and must come back as DeviceLimit with scan
            // and update denied.
            foreach (var status in new[] { "active", "trial" })
            {
                var overSeat = LicenseActivationClient.ParseResponse($"{{\"status\":\"{status}\",\"seats_total\":1,\"seats_used\":2}}", "QA");
                check($"Over-seat {status} response is blocked", overSeat.Status == LicenseStatus.DeviceLimit && !overSeat.ScanAllowed && !overSeat.UpdateAllowed);
                // The copies force an allowed-looking status and flags onto the over-seat record,
                // so these checks pass only if the policy still denies them.
                check($"Over-seat cached {status} cannot scan/update", !SubscriptionPolicy.ScanAllowed(overSeat with { Status = LicenseStatus.Active, ScanAllowed = true }, now) && !SubscriptionPolicy.UpdateAllowed(overSeat with { Status = LicenseStatus.ServerError, UpdateAllowed = true }, now));
            }
            // 1 of 1 seats is the boundary case: a full seat count is not over the limit.
            var boundary = LicenseActivationClient.ParseResponse("{\"status\":\"active\",\"seats_total\":1,\"seats_used\":1}", "QA");
            check("Exactly full entitlement remains usable", SubscriptionPolicy.ScanAllowed(boundary, now) && SubscriptionPolicy.UpdateAllowed(boundary, now));
            var cached = new LicenseStatusResolver.Effective(LicenseState.Licensed, "Total Security", 30, now.AddDays(30), 2, 1, "QA", true, LicenseVerification.ServerVerified, now);
            check("Over-seat verified UI never projects licensed green", LicenseUiStateMapper.From(cached) == LicenseUiState.SeatLimit);
            var projection = LicenseAccountUiStateMapper.From(cached, true, true, false, true);
            check("Over-seat account offers management and no activation", projection.State == LicenseAccountUiState.SeatLimit && projection.ShowManage && !projection.ShowActivate && !projection.ShowBuy);
            check("Device management opens existing devices route", LicenseLinks.ManageDevicesUrl.EndsWith("/account?view=devices", StringComparison.Ordinal));

            // Showing a form can install a WinForms synchronization context on this thread, so the
            // current one is saved here and put back in the finally block.
            var previousContext = SynchronizationContext.Current;
            var previousContentWidth = ScreenBase.PendingContentWidth;
            var previousDataDir = Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR");
            // The folder name is built from the data directory before the variable is redirected,
            // and a new GUID keeps each run's files apart.
            var root = Path.Combine(AppPaths.DataDir, "gui-polish-fixtures-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Setting the variable here also lets PrepareCaptureFixture pass its
                // CYLETIX_DATA_DIR guard further down.
                Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", root);
                Directory.CreateDirectory(root);
                // The stub handler answers every request with an active 2-of-1 body, so activation
                // runs without any network access.
                using (var http = new HttpClient(new OverSeatResponse()))
                {
                    var overSeatClient = new LicenseActivationClient("https://example.invalid/activate", true);
                    var activated = overSeatClient.ActivateAsync(new ActivationRequest("QA-only", "total-security", "1", "fixture", "fixture", "Windows", "en", "", "", ""), http).GetAwaiter().GetResult();
                    // Activation must report DeviceLimit and also leave the secure store empty.
                    check("Activation transport rejects active 2/1 response without writing entitlement", activated.Status == LicenseStatus.DeviceLimit && SecureLicenseStore.LoadSecure().State == CacheLoadState.Absent);
                }
                // Writes the over-seat cache directly, as the licence-over-seat fixture does, so
                // the resolver is tested on stored data instead of a server reply.
                SecureLicenseStore.SaveSecure(boundary with { SeatsUsed = 2 }, "", now);
                var resolved = LicenseStatusResolver.Resolve(new DemoScanEngine().GetLicense());
                check("Existing over-seat cache resolves to attention and denies entitlement", resolved.Verification == LicenseVerification.SeatLimit && !LicenseStatusResolver.HasActiveEntitlement());
                PrepareCaptureFixture("vault-populated");
                ScreenBase.PendingContentWidth = 744;
                using (var tabletHost = new Form { Size = new Size(800, 768) })
                {
                    using var vault = new VaultScreen(new DemoScanEngine()) { Dock = DockStyle.Fill };
                    // Declared as a function so that each check queries the controls again after
                    // the selection changes.
                    FlatButton[] SelectionButtons() => Descendants(vault).OfType<FlatButton>().Where(c => c.Text == L.T("vault.restore_selected") || c.Text == L.T("vault.delete_selected")).ToArray();
                    tabletHost.Controls.Add(vault);
                    tabletHost.Show();
                    // DoEvents lets layout and handlers for the show and checkbox changes run
                    // before the buttons are inspected.
                    Application.DoEvents();
                    check("Vault hides batch actions until a selection exists", SelectionButtons().Length == 2 && SelectionButtons().All(c => !c.Visible));
                    // Single expects exactly one checkbox in the vault; any other count throws out
                    // of Run after the finally block restores state.
                    var headerCheck = Descendants(vault).OfType<CheckBox>().Single();
                    headerCheck.Checked = true;
                    Application.DoEvents();
                    check("Vault selection exposes enabled keyboard batch actions", SelectionButtons().All(c => c.Visible && c.Enabled && c.TabStop));
                    headerCheck.Checked = false;
                    Application.DoEvents();
                    check("Vault deselection hides batch actions again", SelectionButtons().All(c => !c.Visible));
                }
                // Content widths run from narrow to wide, and each host form is 50 pixels wider
                // than its content width.
                foreach (var width in new[] { 288, 400, 744, 1086 })
                {
                    ScreenBase.PendingContentWidth = width;
                    // using var disposes the host form and its screen at the end of each pass,
                    // before the next width is set.
                    using var widthHost = new Form { Size = new Size(width + 50, 768) };
                    using var scan = new ScanScreen(new DemoScanEngine()) { Dock = DockStyle.Fill };
                    widthHost.Controls.Add(scan);
                    widthHost.Show();
                    scan.Refresh();
                    Application.DoEvents();
                    check($"All six scan actions keyboard reachable at width {width}", !AuditActions(scan, "Scan").Any());
                }
            }
            finally
            {
                // If the variable was unset before, restoring null removes it again.
                Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", previousDataDir);
                ScreenBase.PendingContentWidth = previousContentWidth;
                SynchronizationContext.SetSynchronizationContext(previousContext);
            }
        }

        private sealed class OverSeatResponse : HttpMessageHandler
        {
            /// <summary>
            /// The request is ignored; every call returns 200 OK with the same over-seat JSON.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken ct) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"status\":\"active\",\"seats_total\":1,\"seats_used\":2}") });
        }
    }
}
