/*
 * Captures a labeled PNG of every main-form screen and of a fixed list of secondary views, plus a
 * full-page copy of each, for demo and review use. A single MainForm is built off-screen and, when
 * --size is given, placed in a borderless host panel at a logical size derived from --scale. Each
 * capture goes through the local Shot routine, which navigates, waits for data, saves the images
 * and collects layout findings. Those findings go to layout-audit.json after all views, and any
 * finding sets exit code 1. The rest of the file holds small helpers for test output, hashing,
 * module construction and control-tree walking.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Screens;

namespace CyleTix.ModernUI;

static partial class Program
{
    /// <summary>
    /// Returns the SHA-256 digest of the bytes as 64 lowercase hex characters.
    /// </summary>
    internal static string Sha256Hex(byte[] bytes)
    {
        // Convert.ToHexString emits uppercase, so the result is lowered to give one stable casing
        // for comparisons.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
    /// <summary>Repositions the portable runner for physically coordinated Windows screenshots.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width,
        int height, uint flags);

    /// <summary>Refresh visible views in a throwaway runtime and save labeled PNGs for store/demo assets.</summary>
    private static void CaptureScreenshots(IScanEngine engine, string dir)
    {
        // Output goes to dir, and full-page copies go to a full-pages folder under it; both are
        // created if missing.
        Directory.CreateDirectory(dir);
        GuiPolishSelfTests.PrepareCaptureFixture(ArgValue(Environment.GetCommandLineArgs(), "--fixture"));
        var host = new System.Windows.Forms.Panel();
        var form = new MainForm(engine);
        try
        {
            form.AutoFitToWorkingArea = false;
            // A manual start position lets the off-screen Location below take effect, so the
            // window never appears on the visible desktop.
            form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            form.Location = new System.Drawing.Point(-4000, -4000);
            System.Drawing.Size? logicalCaptureSize = null;
            double captureScale = 1.0;
            // --scale is optional and must parse with invariant culture to a value from 1 to 2
            // inclusive; anything else aborts the capture before any image is written.
            if (ArgValue(Environment.GetCommandLineArgs(), "--scale") is { } scaleText)
            {
                if (!double.TryParse(scaleText, NumberStyles.Float, CultureInfo.InvariantCulture,
                        out captureScale) || captureScale < 1.0 || captureScale > 2.0)
                    throw new ArgumentException("--scale must be between 1 and 2.");
            }
            System.Drawing.Size physicalCaptureSize = System.Drawing.Size.Empty;
            // --size is read as the token right after the literal "--size" and must contain an x;
            // a malformed value such as 1920x or abcxdef leaves the normal top-level window in
            // place.
            if (Environment.GetCommandLineArgs().SkipWhile(a => a != "--size").Skip(1)
                .FirstOrDefault() is { } sizeText && sizeText.Contains('x', StringComparison.OrdinalIgnoreCase))
            {
                var parts = sizeText.Split('x', 'X');
                if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
                {
                    physicalCaptureSize = new System.Drawing.Size(w, h);
                    // Logical size is physical divided by scale, rounded up. For example,
                    // 1920x1080 at 1.5 gives 1280x720, and 1366x768 at 1.25 gives 1093x615.
                    var logicalSize = new System.Drawing.Size(
                        (int)Math.Ceiling(w / captureScale), (int)Math.Ceiling(h / captureScale));
                    logicalCaptureSize = logicalSize;
                    // A non-top-level form can be parented to the host panel; clearing the border
                    // and the min and max sizes lets it take exactly the logical size.
                    form.TopLevel = false; host.Size = logicalSize;
                    host.Controls.Add(form);
                    form.Location = System.Drawing.Point.Empty;
                    form.MinimumSize = System.Drawing.Size.Empty;
                    form.MaximumSize = System.Drawing.Size.Empty;
                    form.FormBorderStyle = FormBorderStyle.None;
                    form.Size = logicalSize;
                }
            }
            form.Show();
            if (logicalCaptureSize is { } captureSize)
            {
                // After Show, SetWindowPos forces the requested size without changing z-order or
                // activation; if the call fails or the form reports another size, the capture
                // stops and names both sizes.
                if (!SetWindowPos(form.Handle, nint.Zero, 0, 0,
                        captureSize.Width, captureSize.Height, 0x0010 | 0x0004)
                    || form.Size != captureSize)
                    throw new InvalidOperationException(
                        $"QA capture requested {captureSize.Width}x{captureSize.Height}, actual {form.Width}x{form.Height}.");
            }
            // Messages are pumped before and after the rebuild so the first screen finishes layout
            // before any Shot runs.
            Application.DoEvents();
            form.RebuildActiveScreen();
            Application.DoEvents();
            int n = 0;
            var layoutChecks = new List<object>();
            // Shot captures one view: it filters by --view, runs setup, waits for data, saves the
            // viewport and full-page images, and appends layout findings tagged with the label. n
            // is incremented only for views that pass the filter, so file prefixes number the
            // captured views in order.
            void Shot(string label, Action setup)
            {
                string? requested = ArgValue(Environment.GetCommandLineArgs(), "--view");
                // The --view filter is a case-insensitive substring test, so --view tuner keeps
                // PC-Tuner-RAM and PC-Tuner-Privacy and skips the rest.
                if (requested != null && !label.Contains(requested, StringComparison.OrdinalIgnoreCase)) return;
                setup();
                if (label == "Vault" && Environment.GetCommandLineArgs().Contains("--vault-recovery"))
                    form.ShowVaultTab(1);
                form.Refresh();
                Application.DoEvents();
                // After a short settle delay, readiness is polled every 50 ms for up to 24
                // seconds; on timeout the capture goes ahead with whatever is drawn.
                Thread.Sleep(120);
                var waitUntil = DateTime.UtcNow.AddSeconds(24);
                while (!form.CaptureDataReady && DateTime.UtcNow < waitUntil)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Application.DoEvents();
                form.RefreshResponsiveLayout();
                Application.DoEvents();
                // The bitmap is taken at the form's logical size; with a scale other than 1 it is
                // stretched into a bitmap of the physical --size dimensions before saving.
                using var bmp = new System.Drawing.Bitmap(form.Width, form.Height);
                ControlCapture.DrawToBitmap(form, bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
                string path = Path.Combine(dir, $"{++n:00}-{label}.png");
                if (captureScale == 1.0) bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                else
                {
                    using var physical = new System.Drawing.Bitmap(
                        physicalCaptureSize.Width, physicalCaptureSize.Height);
                    using var graphics = System.Drawing.Graphics.FromImage(physical);
                    graphics.DrawImage(bmp, new System.Drawing.Rectangle(
                        System.Drawing.Point.Empty, physical.Size));
                    physical.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
                // Scrolling disclosures enlarge the page below the clipped live
                // viewport. Store that complete layout for operator review too.
                string fullDir = Path.Combine(dir, "full-pages"); Directory.CreateDirectory(fullDir);
                // The full-page image shares the viewport's number and label but is always saved
                // at its own size, unscaled.
                using var fullPageArch = form.CaptureFullScreenContent();
                fullPageArch.Save(Path.Combine(fullDir, $"{n:00}-{label}.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("saved " + path);
                // On Windows the process's USER object count is printed after each view, so growth
                // across views shows up in the console log.
                if (OperatingSystem.IsWindows()) Console.WriteLine($"USER objects: {GetGuiResources(Process.GetCurrentProcess().Handle, 1u)}");
                // The images are saved before this check, so the screen that failed to load is
                // still on disk when the run aborts.
                if (form.HasScreenLoadFailure)
                    throw new InvalidOperationException("Screenshot captured a screen load failure");
                if (label == "Protection") AuditProtectionLayout(form, dir);
                // Layout audit mode: walk the visible widget tree of each captured
                // screen, then record every layout finding for this screen.
                void WalkLayout(Control c, int depth)
                {
                    if (!c.Visible) return;
                    if (depth <= 64)
                        foreach (Control ch in c.Controls) WalkLayout(ch, depth + 1);
                }
                WalkLayout(form, 0);
                // Generic layout findings, action audit findings, and hidden navigation or
                // dashboard states are collected into one list with the screen label.
                foreach (var f in LayoutAudit.Inspect(form))
                    layoutChecks.Add(new { screen = label, issue = f.Issue, control = f.Control });
                foreach (var f in GuiPolishSelfTests.AuditActions(form, label))
                    layoutChecks.Add(new { screen = label, issue = f.Issue, control = f.Control });
                if (!form.ActiveNavigationVisible)
                    layoutChecks.Add(new { screen = label, issue = "hidden-active-navigation" });
                if (!form.DashboardVisible)
                    layoutChecks.Add(new { screen = label, issue = "hidden-dashboard" });
            }
            // Each navigation entry is shot by its own index; the file label replaces " & " with
            // "-" and drops spaces, so "A & B Name" becomes "A-BName".
            foreach (string label in form.ScreenNames)
                Shot(label.Replace(" & ", "-").Replace(" ", ""), () => form.NavigateTo(form.ScreenNames.ToList().IndexOf(label)));
            // Direct navigation labels are intentionally ambiguous with dashboard
            // status cards. Name these archives by the exact secondary screen so
            // state-specific proof, such as quarantine actions, cannot be mistaken
            // for the initial dashboard render.
            Shot("Web-Settings", () => form.ShowModule("Web"));
            Shot("Web-Exclusions", () => form.ShowDisclosureSection("web-exclusions"));
            Shot("Performance-Cleanup", () => form.ShowModule("Cleanup"));
            Shot("PC-Tuner-RAM", () => form.ShowPcTunerTab(0));
            Shot("PC-Tuner-Privacy", () => form.ShowPcTunerTab(1));
            Shot("Web-LAN-Inspector", () => form.ShowLanInspector());
            Shot("Web-LAN-Adapters", () => form.ShowDisclosureSection("applied-guard-adapters"));
            Shot("Web-Guest-WiFi-QR", () => form.ShowDisclosureSection("guest-wifi-qr"));
            Shot("Protection-Safe-Banking", () => form.ShowProtectionCard("safe_banking"));
            Shot("Protection-Webcam-Mic", () => form.ShowProtectionCard("webcam_mic"));
            Shot("Protection-Folder-Lock", () => form.ShowProtectionCard("folder_locker"));
            // Tabs 1 to 3 are taken for both the parental and sheet views; sheet tab 4 follows
            // alone, and sheet tabs 5 to 7 appear later under settings labels.
            for (int tab = 1; tab < 4; tab++)
            {
                int selected = tab;
                Shot($"Parental-Control-Tab-{tab}", () => form.ShowParentalTab(selected));
                Shot($"VAPT-Audit-Tab-{tab}", () => form.ShowSheetTab(selected));
            }
            Shot("VAPT-Audit-Tab-4", () => form.ShowSheetTab(4));
            Shot("OS-Doctor-USB", () => form.ShowUsbDoctor());
            Shot("OS-Doctor-Shredder", () => form.ShowFileShredder());
            Shot("Vault-Recovery-Snapshots", () => form.ShowRecoverySnapshots());
            Shot("Vault-Tally-Backup", () => form.ShowTallyBackup());
            Shot("IPS-Settings", () => form.ShowIpsSettings());
            Shot("IPS-Blocked", () => form.ShowIpsBlocked());
            Shot("IPS-Exclusions", () => form.ShowIpsExclusions());
            // Each label's position is the tab index passed to ShowSettingsTab. AIAssistant is
            // appended last only when that feature is enabled, giving 5 or 6 settings shots.
            var settingsLabels = new List<string> { "Features", "General", "Notifications", "Troubleshooting", "Privacy" };
            if (AppFeatures.AiAssistantEnabled) settingsLabels.Add("AIAssistant");
            var settingsTabs = settingsLabels.ToArray();
            for (int t = 0; t < settingsTabs.Length; t++)
            {
                int selected = t;
                Shot($"Settings-{settingsTabs[t]}", () => form.ShowSettingsTab(selected));
            }
            Shot("Settings-Feature-Schedule",
                () => form.ShowSheetTab(5));
            Shot("Settings-Feature-Exclusions",
                () => form.ShowSheetTab(6));
            Shot("Settings-Feature-Engine",
                () => form.ShowSheetTab(7));
            // Persist the layout audit after every Shot() has run.
            File.WriteAllText(Path.Combine(dir, "layout-audit.json"), System.Text.Json.JsonSerializer.Serialize(new {
                screens = n, captureScale, physicalSize = physicalCaptureSize.ToString(),
                logicalSize = form.Size.ToString(),
                normalization = "DpiUnawareGdiScaled logical viewport = physical / scale; bitmap enlarged like Windows GDI virtualization",
                findings = layoutChecks
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            if (n == 0) throw new InvalidOperationException("No screens matched the requested capture view.");
            // Findings only set the exit code; the run still closes the form and goes on to the
            // toast capture.
            if (layoutChecks.Count > 0) Environment.ExitCode = 1;
            form.Close();

            // Off-window GDI capture of the live branded ThreatAlertToast (never Show()n).
            var live = engine.GetLiveThreats().FirstOrDefault();
            if (live != null)
            {
                using var toast = new ThreatAlertToast(live);
                toast.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                toast.Location = new System.Drawing.Point(-4000, -4000);
                toast.Show(); Application.DoEvents(); Thread.Sleep(120);
                var wait = DateTime.UtcNow.AddSeconds(24);
                while (!form.CaptureDataReady && DateTime.UtcNow < wait) { Application.DoEvents(); Thread.Sleep(50); }
                Application.DoEvents();
                using var tb = new System.Drawing.Bitmap(toast.Width, toast.Height);
                ControlCapture.DrawToBitmap(toast, tb, new System.Drawing.Rectangle(0, 0, tb.Width, tb.Height));
                tb.Save(Path.Combine(dir, "90-ThreatAlertToast.png"), System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("saved ThreatAlertToast"); toast.Close();
            }
        }
        finally { form?.Dispose(); host.Dispose(); }
    }
    /// <summary>Screenshots are evidence, not a design surface.  Check the exact styled
    /// card rows whose brand separator or right-aligned state pill regressed, instead
    /// of letting a generic screen dump silently hide it between reviewers.</summary>
    private static void AuditProtectionLayout(MainForm form, string dir)
    {
        // Single throws unless exactly one visible ProtectionScreen exists anywhere in the form's
        // control tree.
        var protection = Descendants(form).OfType<ProtectionScreen>().Single(s => s.Visible);
        // Rows are cards that directly contain a ToggleSwitch, sorted top to bottom; the audit
        // passes only when there are exactly seven.
        var rows = Descendants(protection).OfType<Card>().Where(c => c.Controls.OfType<ToggleSwitch>().Any())
            .OrderBy(c => c.Top).ToArray();
        var facts = new List<object>();
        bool pass = rows.Length == 7;
        var body = protection.Controls.OfType<Panel>().FirstOrDefault();
        // The body is the screen's first direct Panel child. Each Label and Pill directly inside
        // it must lie within its client area; with no such children the check is true, and with no
        // body it fails.
        bool bodyRetained = body is not null && body.Controls.Cast<Control>()
            .Where(c => c is Label or Pill).All(c => body.ClientRectangle.Contains(c.Bounds));
        pass &= bodyRetained;
        foreach (var row in rows)
        {
            var labels = row.Controls.OfType<Label>().OrderBy(c => c.Top).ToArray();
            // The recorded bounds are the row's client area mapped into the protection screen's
            // coordinates, so rows can be compared on one origin.
            var rowOrigin = protection.RectangleToClient(row.RectangleToScreen(row.ClientRectangle));
            bool inside = body is not null && body.ClientRectangle.Contains(
                body.RectangleToClient(row.Parent!.RectangleToScreen(row.Bounds)));
            // A row must have exactly two direct labels, the first ending strictly above the
            // second's top; touching edges fail.
            bool stacked = labels.Length == 2 && labels[0].Bottom < labels[1].Top;
            bool contained = row.Controls.Cast<Control>().All(c => row.ClientRectangle.Contains(c.Bounds));
            // No toggle may overlap any pill in the same row; a row with no pill passes this test.
            bool pillClear = row.Controls.OfType<ToggleSwitch>().All(t =>
                row.Controls.OfType<Pill>().All(p => !t.Bounds.IntersectsWith(p.Bounds)));
            pass &= inside && stacked && contained && pillClear;
            facts.Add(new {
                title = labels.FirstOrDefault()?.Text, bounds = rowOrigin.ToString(),
                rowInsideBody = inside, stackedLabels = stacked, rowContained = contained,
                switchAndPillClear = pillClear
            });
        }
        string path = Path.Combine(dir, "protection-layout.json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new {
            pass, bodyRetained, clientSize = protection.ClientSize.ToString(), rows = facts
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"PROTECTION-LAYOUT: {(pass ? "PASS" : "FAIL")} ({rows.Length} rows)");
        // Only a failure changes the exit code, so a pass never clears a failure set earlier in
        // the run.
        if (!pass) Environment.ExitCode = 1;
    }
    /// <summary>
    /// Counts one check result and prints it indented with a bare PASS or FAIL prefix.
    /// </summary>
    private static void Check(string name, bool ok, ref int pass, ref int fail)
    {
        if (ok) { pass++; Console.WriteLine("  PASS " + name); }
        else { fail++; Console.WriteLine("  FAIL " + name); }
    }

    /// <summary>
    /// Same counting as Check, but prints the result word in square brackets.
    /// </summary>
    private static void CheckTagged(string name, bool ok, ref int pass, ref int fail)
    {
        Console.WriteLine("  [" + (ok ? "PASS" : "FAIL") + "] " + name);
        if (ok) pass++;
        else fail++;
    }

    /// <summary>
    /// Same counting, printed without indentation; its output matches Case2 exactly.
    /// </summary>
    private static void Case(string name, bool ok, ref int pass, ref int fail)
    {
        Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
        if (ok) pass++;
        else fail++;
    }

    /// <summary>
    /// Builds a module whose first three arguments are all the id, with the final flag true only
    /// for the id "aiguard".
    /// </summary>
    internal static ProtectionModule Module(string id, bool enabled = true)
        => new(id, id, id, enabled, id == "aiguard");

    private static void Case2(string name, bool ok, ref int pass, ref int fail)
    {
        Console.WriteLine((ok ? "PASS" : "FAIL") + " " + name);
        if (ok) pass++; else fail++;
    }

    /// <summary>
    /// Yields every descendant depth-first in pre-order, each child before its own children,
    /// excluding parent itself; enumeration is lazy, so controls added during iteration may or may
    /// not be seen.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }
}
