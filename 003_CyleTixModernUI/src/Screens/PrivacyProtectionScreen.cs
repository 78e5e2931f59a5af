/*
 * Builds a three-tab screen: a bank tab that opens the chosen bank site in a private Edge window
 * and runs a local compatibility check, a permissions tab that shows camera, microphone and
 * per-app results, and a folder tab that encrypts or decrypts folders in the user profile and
 * remembers them in local settings. Its state is held in local functions, lists and label arrays
 * captured by the button lambdas in the constructor. SetTabs places the labels once, and
 * RunBankingCheck, ReloadCamera and RenderProtected later overwrite them. Encryption and
 * decryption do their file work on a background task, then update the saved folder list and redraw
 * it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyleTix.ModernUI.Localization;
using CyleTix.ModernUI.Controls;
using CyleTix.ModernUI.Engine;
namespace CyleTix.ModernUI.Screens;

/// <summary>Privacy Protection and Secure Bank workspaces, compatibility test and verified actions.</summary>
internal sealed partial class PrivacyProtectionScreen : FeatureTabsScreen
{
    public PrivacyProtectionScreen(IScanEngine engine) : base(engine, "nav.protection", "lux.privacy.subtitle")
    {
        var bankingList = new LuxuryFindingList(); var appPermissionList = new LuxuryFindingList(); var protectedList = new LuxuryFindingList();
        // The combo items are added from this array in the same order, so bank.SelectedIndex
        // indexes straight into it when the site is opened.
        var banks = new[] { ("Vietcombank", "https://portal.vietcombank.com.vn/"), ("BIDV", "https://online.bidv.com.vn/"), ("Techcombank", "https://online.techcombank.com.vn/"), ("ACB", "https://ebank.acb.com.vn/") };
        var bankSelection = NoCueLabel("", 11F, cSubtle, true, ContentAlignment.MiddleLeft); var bank = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330, FlatStyle = FlatStyle.Flat, BackColor = cSurface, ForeColor = cText, Font = new("Segoe UI", 10.5F), IntegralHeight = false, MaxDropDownItems = 8 };
        // The overlay label starts 4 px in from the left and is 28 px narrower than the combo, so
        // it leaves a 24 px strip uncovered on the right.
        void PlaceSelection() => bankSelection.SetBounds(4, 2, bank.Width - 28, bank.Height - 4);
        bank.SizeChanged += (_, _) => PlaceSelection();
        // If nothing is selected, SelectedItem is null and the label text is set to null.
        bank.SelectedIndexChanged += (_, _) => bankSelection.Text = bank.SelectedItem?.ToString();
        // The label covers the combo's face, so clicks on it are forwarded by opening the
        // drop-down.
        bankSelection.Click += (_, _) => bank.DroppedDown = true;
        bank.Controls.Add(bankSelection); PlaceSelection();
        // Setting SelectedIndex to 0 raises SelectedIndexChanged, so the overlay shows the first
        // bank at once. It also makes sure the index used when opening the site is valid.
        bank.Items.AddRange(banks.Select(b => (object)b.Item1).ToArray()); bank.SelectedIndex = 0;
        // Slot 0 is filled from audit finding 0, slot 1 by the clipboard button, and slot 2 from
        // audit finding 1.
        var bankMetrics = new[] { NoCueLabel(T("vapt.review"), 9.5F, cPrimaryDark, true), NoCueLabel(T("lux.privacy.clipboard.empty"), 9.5F, cText, true), NoCueLabel(T("lux.bank.private"), 9.5F, cText, true) };
        // Slots hold camera, microphone and the app count. They keep this placeholder text until
        // ReloadCamera runs.
        var permissionMetrics = new[] { NoCueLabel(T("privacy.blocked"), 9.5F, cPrimaryDark, true), NoCueLabel(T("privacy.blocked"), 9.5F, cPrimaryDark, true), NoCueLabel(L.T("privacy.apps.one", 0), 9.5F, cText, true) };
        var folderMetrics = new[] { NoCueLabel("0", 9.5F, cPrimaryDark, true) };

        void RunBankingCheck()
        {
            // findings[0] and findings[1] are read below, so the audit must return at least two
            // findings.
            var findings = LocalSecurityAudit.BankingFindings();
            // Passed is three-state: true gives pass, false gives review, and null gives ready.
            bankingList.SetItems(findings.Select(f => new LuxuryFindingList.Item(f.Check, f.Evidence, T(f.Passed == true ? "vapt.pass" : f.Passed == false ? "vapt.review" : "lux.ready"), f.Passed)));
            bankMetrics[0].Text = T(findings[0].Passed == true ? "lux.bank.clean" : "vapt.review");
            bankMetrics[2].Text = T(findings[1].Passed == true ? "lux.bank.direct" : "vapt.review");
        }

        void ReloadCamera()
        {
            // The first two findings are camera and microphone, and every finding after them is
            // one app entry.
            var findings = LocalSecurityAudit.CameraFindings();
            // Evidence is matched exactly and is case-sensitive, so any value other than Blocked
            // or Allowed shows as unverified.
            permissionMetrics[0].Text = T(findings[0].Evidence == "Blocked" ? "privacy.blocked" : findings[0].Evidence == "Allowed" ? "privacy.allowed" : "privacy.unverified");
            permissionMetrics[1].Text = T(findings[1].Evidence == "Blocked" ? "privacy.blocked" : findings[1].Evidence == "Allowed" ? "privacy.allowed" : "privacy.unverified");
            // Counts distinct evidence values ignoring case. For example, "Zoom", "zoom" and
            // "Teams" count as 2, which selects the plural text.
            int apps = findings.Skip(2).Select(f => f.Evidence).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            permissionMetrics[2].Text = L.T(apps == 1 ? "privacy.apps.one" : "privacy.apps.many", apps);
            // Per-app state is read from Remedy rather than Evidence. Any value other than an
            // exact "Allowed" or "Blocked" gives a null result, shown as unverified.
            appPermissionList.SetItems(findings.Skip(2).Select(f => new LuxuryFindingList.Item(f.Check, f.Evidence, T(f.Remedy == "Allowed" ? "privacy.allowed" : f.Remedy == "Blocked" ? "privacy.blocked" : "privacy.unverified"), f.Remedy == "Allowed" ? true : f.Remedy == "Blocked" ? false : (bool?)null)));
        }

        void RenderProtected()
        {
            var folders = GuiLocalSettings.GetList("privacy.encryptedFolders");
            folderMetrics[0].Text = folders.Count.ToString();
            protectedList.SetItems(folders.Select(path =>
            {
                // Directory.Exists is checked first, so a folder that has since been deleted shows
                // as review instead of failing in GetAttributes.
                bool encrypted = Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.Encrypted) != 0;
                // Remove only drops the path from the saved list, compared without regard to case,
                // and then calls RenderProtected again. It leaves the folder's encryption as it
                // is.
                return new LuxuryFindingList.Item(Path.GetFileName(path), path, T(encrypted ? "lux.folder.encrypted" : "vapt.review"), encrypted, T("lux.open"), () => OpenSettings(path), T("lux.remove"), () => { GuiLocalSettings.SetList("privacy.encryptedFolders", GuiLocalSettings.GetList("privacy.encryptedFolders").Where(p => !p.Equals(path, StringComparison.OrdinalIgnoreCase))); RenderProtected(); });
            }));
        }

        // Applies the action to every file and folder below dir. Reparse points such as junctions
        // are neither changed nor followed.
        void EachEntry(string dir, Action<string> action)
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(dir))
            {
                if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) continue;
                action(entry);
                // Each entry is handled before its children, so a folder is passed to the action
                // before its contents.
                if (Directory.Exists(entry)) EachEntry(entry, action);
            }
        }

        async Task EncryptFolderAsync()
        {
            using var dialog = new FolderBrowserDialog { AutoUpgradeEnabled = true };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            string selected = Path.GetFullPath(dialog.SelectedPath);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\') + "\\";
            // Rejects any path outside the profile, any path containing "AppData" anywhere in it,
            // and a selected folder that is itself a reparse point.
            if (!selected.StartsWith(profile, StringComparison.OrdinalIgnoreCase) || selected.Contains("AppData", StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(selected) & FileAttributes.ReparsePoint) != 0) throw new IOException();
            // Confirmation is asked only after the checks pass and before any file is changed.
            if (!Confirm("privacy.folder.confirm")) return;
            await Task.Run(() =>
            {
                // The selected folder is marked first, and then every entry below it is encrypted.
                File.Encrypt(selected);
                EachEntry(selected, File.Encrypt);
            });
            // The list is saved only if the background work finished without throwing. Distinct
            // keeps a folder from being listed twice when it is encrypted again.
            List<string> save = GuiLocalSettings.GetList("privacy.encryptedFolders").Append(selected).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            GuiLocalSettings.SetList("privacy.encryptedFolders", save);
            RenderProtected();
        }

        async Task DecryptFolderAsync()
        {
            using var dialog = new FolderBrowserDialog { AutoUpgradeEnabled = true };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            string selected = Path.GetFullPath(dialog.SelectedPath);
            // Only a folder saved in the list, matched by full path without regard to case, can be
            // decrypted, so a subfolder of a listed folder is refused.
            if (!GuiLocalSettings.GetList("privacy.encryptedFolders").Contains(selected, StringComparer.OrdinalIgnoreCase)) throw new IOException();
            if (!Confirm("privacy.folder.decrypt.confirm")) return;
            await Task.Run(() =>
            {
                // Entries are decrypted before the folder itself, the reverse of the order used
                // for encryption.
                EachEntry(selected, File.Decrypt);
                File.Decrypt(selected);
            });
            GuiLocalSettings.SetList("privacy.encryptedFolders", GuiLocalSettings.GetList("privacy.encryptedFolders").Where(p => !p.Equals(selected, StringComparison.OrdinalIgnoreCase)));
            RenderProtected();
        }

        var bankTools = Toolbar(
            Btn(T("banking.open"), () =>
            {
                // Looks in the 32-bit Program Files folder first and falls back to Program Files.
                // If neither holds msedge.exe, it throws.
                string edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe");
                if (!File.Exists(edge)) edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe");
                if (!File.Exists(edge)) throw new IOException();
                // UseShellExecute is false, so the executable is started directly, and
                // ArgumentList passes each argument separately. The window opens InPrivate with
                // extensions turned off.
                Process.Start(new ProcessStartInfo(edge) { UseShellExecute = false, ArgumentList = { "--inprivate", "--disable-extensions", banks[bank.SelectedIndex].Item2 } });
                return Task.CompletedTask;
            }),
            Btn(T("banking.compatibility.run"), () => { RunBankingCheck(); return Task.CompletedTask; }),
            Btn(T("lux.clipboard.clear"), () => { Clipboard.Clear(); bankMetrics[1].Text = T("lux.privacy.clipboard.empty"); return Task.CompletedTask; }),
            bank, MintBadge(T("banking.reversible")));
        // Both Settings buttons share one caption: the first opens webcam privacy settings and the
        // second opens microphone privacy settings.
        var privacyTools = Toolbar(
            Btn(T("action.settings"), () => { OpenSettings("ms-settings:privacy-webcam"); return Task.CompletedTask; }, true),
            Btn(T("action.settings"), () => { OpenSettings("ms-settings:privacy-microphone"); return Task.CompletedTask; }, true),
            Btn(T("vapt.test.run"), () => { ReloadCamera(); return Task.CompletedTask; }, true));
        // The folder count label sits inside this toolbar, so RenderProtected updates it in place.
        var folderTools = Toolbar(
            Btn(T("lux.encrypt"), EncryptFolderAsync),
            Btn(T("lux.decrypt"), DecryptFolderAsync),
            Btn(T("vapt.test.run"), () => { RenderProtected(); return Task.CompletedTask; }, true),
            folderMetrics[0]);

        // The metric labels created above are passed to the LuxuryMetric cards here, so later
        // assignments to their Text change the cards. No check runs when the screen is built, so
        // the placeholders stay until a button is pressed.
        SetTabs(T("lux.privacy.subtitle"),
            (T("tab.vapt"), Render(T("tab.vapt"), "",
                ("lux.verify", bankingList, new LuxuryMetric("banking.bar", T("vapt.review"), cAmber, null, bankMetrics[2])),
                ("privacy.browser.help", new LuxuryUx.IgniteCard(bankTools, "banking.btn", false, false, true) { AutoSize = true, Margin = new(0, 0, 0, 10) }, new LuxuryMetric("banking.card", T("privacy.protected"), cPrimaryDark, null, bankMetrics[0])),
                ("vapt.internals", new LuxurySection("banking.protection", true) { Header = NoCueLabel(T("lux.exact"), 9.5F, cPrimaryDark, true, ContentAlignment.MiddleRight), AutoSize = true, MinimumSize = new Size(Cap(1120), 150), Padding = new(Scale(14)) }, null))),
            (T("lux.privacy.permissions"), Render(T("lux.privacy.verified"), "",
                ("nav.privacy.test", appPermissionList, new LuxuryMetric("privacy.apps", L.T("privacy.apps.one", 0), cText, null, permissionMetrics[2])),
                ("privacy.camera", new LuxuryMetric("privacy.camera", T("privacy.blocked"), cPrimaryDark, null, permissionMetrics[0]), new LuxuryMetric("privacy.microphone", T("privacy.blocked"), cPrimaryDark, null, permissionMetrics[1])),
                ("privacy.browser.help", privacyTools, null),
                ("lux.privacy.live", new Panel { Dock = DockStyle.Fill, MinimumSize = new Size(1, 150), Padding = new(Scale(14)), BackColor = cSurface }, null))),
            (T("lux.privacy.folder"), Render(T("lux.privacy.folders"), "",
                ("lux.privacy.folders", folderTools, null),
                ("lux.evidence.json", protectedList, null))));
    }
}
