/*
 * Runs self-checks over IPC framing and authorization, caller trust, signed updates, configuration
 * rollback, backup archives, ransomware rollback, the quarantine vault, installer script text,
 * guest network helpers, the clipboard and the malware database. Each result goes to the caller's
 * check callback as a name and a pass flag. Run drives everything and hands the scratch folder to
 * four helper methods, each of which builds its fixtures under its own subfolder names. Rejection
 * checks go through the local Reject function. Any other exception escapes Run and stops the
 * remaining checks.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using CyleTix.Detection;
using CyleTix.Ipc;

namespace CyleTix.ModernUI.Engine;

internal static class EngineeringReadinessSelfTests
{
    internal static void Run(Action<string, bool> check, string scratch)
    {
        // The language catalogue is read from the output folder. Only string values are tested,
        // and any value that contains the escaped two-character pair fails the check.
        using var catalogue = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization/lang/en.json")));
        check("Engineering English punctuation has no UTF8 Latin1 mojibake",
            catalogue.RootElement.EnumerateObject().All(p => p.Value.ValueKind != JsonValueKind.String || !p.Value.GetString()!.Contains("\u00C2\u00B7")));

        // Framed channel multiplexing with ownership cannot retain another client's data.
        {
            using var combined = new MemoryStream("GUST\nSUAE1\n"u8.ToArray());
            // Both frames share one stream, so the first read must consume only up to its own
            // newline. The third read hits end of stream and must return null rather than throw.
            check("Engineering IPC multiple frames round trip without cross-client buffering", IpcSecurityPolicy.ReadFrame(combined) == "GUST" && IpcSecurityPolicy.ReadFrame(combined) == "SUAE1" && IpcSecurityPolicy.ReadFrame(combined) is null);
        }

        // Negative, empty, truncated, invalid UTF-8 and oversized frames.
        foreach (int length in new[] { -1, 0, 4096 + 1, int.MaxValue })
            check($"Engineering IPC rejects frame length {length}", Reject(() => IpcSecurityPolicy.ValidateLength(length)));
        // Four wire cases: a lone newline (empty), text with no newline (truncated), byte 255
        // (invalid UTF-8), and 4097 characters, one past the 4096 limit tested just above.
        byte[][] malformed = ["\n"u8.ToArray(), "GUST"u8.ToArray(), [255, (byte)'\n'], Encoding.UTF8.GetBytes(new string('A', 4097) + "\n")];
        foreach (var bad in malformed)
            check("Engineering IPC rejects empty truncated invalid UTF8 or oversized wire frame",
                Reject(() => IpcSecurityPolicy.ReadFrame(new MemoryStream(bad))));

        // Lower-case "status" passes with both flags false, while "SUAE", "shutdown" and the
        // unknown "newcommand" are refused when the third argument is false.
        check("Engineering IPC unprivileged reads allowed mutations denied", IpcSecurityPolicy.Authorize("GUST", true, false) && IpcSecurityPolicy.Authorize("status", false, false) && !IpcSecurityPolicy.Authorize("SUAE", true, false) && !IpcSecurityPolicy.Authorize("shutdown", false, false) && !IpcSecurityPolicy.Authorize("newcommand", false, false));
        // With the third argument true, "SUAE" is allowed, but a header with '!' or an embedded
        // NUL is still refused.
        check("Engineering IPC admin mutation allowed malformed header denied", IpcSecurityPolicy.Authorize("SUAE", true, true) && !IpcSecurityPolicy.Authorize("bad!", true, true) && !IpcSecurityPolicy.Authorize("STATUS\0", false, true));
        // The optional fourth argument alone lets "SUAE" through with the third argument false,
        // and omitting it keeps the refusal.
        check("Engineering IPC signed first-party mutation policy", IpcSecurityPolicy.Authorize("SUAE", true, false, true) && !IpcSecurityPolicy.Authorize("SUAE", true, false));

        // First-party updater credential is bound to one exact ProgramFiles\CyleTix executable identity.
        var protectedRoot = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // The executable must sit directly in a CyleTix folder under the given root. A sibling
        // folder whose name only starts with CyleTix must fail, as must the scratch folder.
        check("Engineering privileged signed caller requires exact protected installation path",
            WindowsCallerTrust.IsInstalledClientPath(Path.Combine(protectedRoot, "CyleTix", "RalleRio.exe"), protectedRoot) &&
            !WindowsCallerTrust.IsInstalledClientPath(Path.Combine(scratch, "RalleRio.exe"), protectedRoot) &&
            !WindowsCallerTrust.IsInstalledClientPath(Path.Combine(protectedRoot, "CyleTix-other", "RalleRio.exe"), protectedRoot));
        // S-1-5-18 is the well-known LocalSystem SID. A different first SID is refused, and so is
        // the same SID when the second argument is true and the fourth false; only matching SIDs
        // with both flags false may delegate.
        check("Engineering signed loader cannot cross account or elevation boundary",
            !WindowsCallerTrust.CanDelegate("S-1-5-18", true, "S-1-5-21-1001", false) &&
            !WindowsCallerTrust.CanDelegate("S-1-5-21-1001", true, "S-1-5-21-1001", false) &&
            WindowsCallerTrust.CanDelegate("S-1-5-21-1001", false, "S-1-5-21-1001", false));
        // With the variable unset, the running executable itself must carry the pinned signature,
        // so an unsigned build fails this check and RunUpdates copies the same file.
        string fixture = Environment.GetEnvironmentVariable("CYLETIX_SIGNED_GUI_TEST_FIXTURE") ?? Environment.ProcessPath!;
        check("Engineering GUI fixture requires valid pinned Authenticode identity", WindowsCallerTrust.IsFirstPartyBinary(fixture));

        // Reject is passed as a delegate so RunUpdates counts the same three exception types as
        // rejections.
        RunUpdates(check, scratch, Reject);
        RunBackup(check, scratch);
        RunRansomware(check, scratch);
        RunLegacyVault(check, scratch);

        // Every installer check below is a literal substring match on the script text, so any
        // reformatting of these lines breaks them.
        var setupScript = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ownership", "CyleTix-Release.iss"));
        check("Engineering installer configures recovery 5000 10000 30000ms", setupScript.Contains("actions= restart/5000/restart/10000/restart/30000"));
        // In this SDDL, the authenticated-users entry (AU) gets only CC, LC, SW, LO, CR and RC,
        // while SY and BA also get RP, WP, DT, SD, WD and WO.
        check("Engineering installer ordinary service DACL only queries", setupScript.Contains("sdset BrinoZo D:(A;;CCLCSWLOCRRC;;;AU)") && setupScript.Contains("CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY") && setupScript.Contains("CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA"));
        check("Engineering uninstall service stop and deletion configured", setupScript.Contains("[UninstallRun]") && setupScript.Contains("Parameters: \"stop BrinoZo\"") && setupScript.Contains("Parameters: \"delete BrinoZo\""));
        check("Engineering uninstall driver helper is hash gated", setupScript.Contains("VerifyR51HelperHash") && setupScript.Contains("RunR51Helper('Uninstall-PF1R51QaPackage.ps1', ' -Execute')"));
        // This takes the text between [UninstallDelete] and the next [Dirs]. A missing
        // [UninstallDelete] section throws from the [1] index and ends Run.
        string uninstallDeletions = setupScript.Split("[UninstallDelete]", StringSplitOptions.None)[1].Split("[Dirs]", StringSplitOptions.None)[0];
        // Only lines that start with "Type:" are inspected, and each one must name a path under
        // {app}; the section must also never mention {userdocs}.
        check("Engineering uninstall deletion targets only product install paths",
            uninstallDeletions.Split('\n').Where(l => l.StartsWith("Type:")).All(l => l.Contains("Name: \"{app}", StringComparison.Ordinal)) &&
            !uninstallDeletions.Contains("{userdocs}", StringComparison.Ordinal));
        // The same slicing is applied to [Registry] up to [Icons]: every line starting with
        // "Root:" must carry uninsdeletevalue.
        check("Engineering installer registry entries have uninstall cleanup flags", setupScript.Split("[Registry]", StringSplitOptions.None)[1].Split("[Icons]", StringSplitOptions.None)[0].Split('\n').Where(l => l.StartsWith("Root:")).All(l => l.Contains("uninsdeletevalue")));
        // Both runtime paths only have to appear somewhere in the script text.
        check("Engineering installer excludes app-local VC runtime and requires system prerequisite",
            setupScript.Contains("yara-tools\\vcruntime140.dll") && setupScript.Contains("{syswow64}\\vcruntime140.dll"));
        // The release audit checks run only when this variable names a source tree. Otherwise they
        // are skipped and report nothing.
        var audit = Environment.GetEnvironmentVariable("CYLETIX_AUDIT_ROOT");
        if (!string.IsNullOrEmpty(audit))
        {
            check("Engineering staged service Authenticode pinned identity",
                WindowsCallerTrust.IsFirstPartyBinary(Path.Combine(audit, "service/BrinoZo/BrinoZo/bin/Release/BrinoZo.exe")));
            // Both output streams are redirected and read asynchronously before waiting, so a full
            // pipe cannot stall the child process.
            using var licence = Process.Start(new ProcessStartInfo("python") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = audit, RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { "tools/legal/check_licences.py", "--release" } })!;
            var stdout = licence.StandardOutput.ReadToEndAsync(); var stderr = licence.StandardError.ReadToEndAsync();
            // After 60000 ms the whole process tree is killed and a TimeoutException escapes Run.
            if (!licence.WaitForExit(60000)) { licence.Kill(true); throw new TimeoutException("Release licence gate"); }
            // Waits for both reads to finish so stdout.Result holds the complete output.
            Task.WhenAll([stdout, stderr]).GetAwaiter().GetResult();
            check("Engineering release licence checker passes integrated source gate", licence.ExitCode == 0 && stdout.Result.Contains("PASS licence coverage", StringComparison.Ordinal));
            using var feeds = JsonDocument.Parse(File.ReadAllText(Path.Combine(audit, "docs/legal/feed-licences.json")));
            // Any feed whose decision is not one of the two allowed values counts as restricted. A
            // feed missing "decision" or "enabled" makes GetProperty throw.
            var restricted = feeds.RootElement.GetProperty("feeds").EnumerateArray().Where(f => f.GetProperty("decision").GetString() is not ("ALLOWED" or "ALLOWED-WITH-ATTRIBUTION")).ToArray();
            // At least 12 restricted feeds must exist, and each of them must be disabled.
            check("Engineering restricted commercial feed policies remain disabled", restricted.Length >= 12 && restricted.All(f => !f.GetProperty("enabled").GetBoolean()));
        }

        // A fixed instant keeps the timer checks independent of the wall clock.
        var now = DateTimeOffset.Parse("2026-10-25T00:00:00Z");
        // One timer instance carries state through all three checks, so their order matters.
        var timer = new WifiNetworkManagerService.GuestTimer();
        timer.Start(now);
        // After Start at t, Remaining is 1 h at t and 1 min at t+59 min, and Expire still returns
        // false at t+59 min.
        check("Engineering guest timer one-hour countdown", timer.Remaining(now) == TimeSpan.FromHours(1) && timer.Remaining(now.AddMinutes(59)) == TimeSpan.FromMinutes(1) && !timer.Expire(now.AddMinutes(59)));
        // Expire at t+1 h returns true and clears Expires. Remaining afterwards is zero, and a
        // second Expire returns false, so the timer fires only once.
        check("Engineering guest timer expires once at deadline", timer.Expire(now.AddHours(1)) && timer.Expires is null && timer.Remaining(now.AddHours(2)) == TimeSpan.Zero && !timer.Expire(now.AddHours(2)));
        // Restarting and then stopping must leave no pending expiry.
        timer.Start(now); timer.Stop(); check("Engineering guest timer cancellation", timer.Expires is null);

        // Link-local, unspecified and loopback addresses of both families are refused, while a
        // private IPv4 and a documentation-range IPv6 address are accepted.
        check("Engineering link-local and unspecified gateway filtering", new[] { "169.254.1.2", "fe80::1", "0.0.0.0", "::", "127.0.0.1", "::1" }.All(s => !WifiNetworkManagerService.UsableGateway(IPAddress.Parse(s))) && WifiNetworkManagerService.UsableGateway(IPAddress.Parse("192.168.1.1")) && WifiNetworkManagerService.UsableGateway(IPAddress.Parse("2001:db8::1")));
        // Lower rank sorts first: rank(true,false,false) must be below rank(false,true,true), and
        // with the first two arguments true, a true third argument ranks below a false one.
        check("Engineering disconnected physical adapters precede connected virtual adapters", WifiNetworkManagerService.AdapterRank(true, false, false) < WifiNetworkManagerService.AdapterRank(false, true, true) && WifiNetworkManagerService.AdapterRank(true, true, true) < WifiNetworkManagerService.AdapterRank(true, true, false));

        // Round-trip a guest pass image through the clipboard on an STA thread, then restore the original object.
        Exception? clipboardError = null;
        // WinForms clipboard calls need an STA thread. The check callback is therefore invoked
        // from this worker thread, and exceptions are captured rather than left to end the
        // process.
        var thread = new Thread(() =>
        {
            // The caller's clipboard contents are saved here and put back in finally.
            IDataObject? original = null;
            try
            {
                original = Clipboard.GetDataObject();
                // The card is expected to render at 520x640, the exact size tested below.
                using var expected = GuestWifiPass.Card("CyleTix-Scratch-Guest", "SyntheticOnly#2026");
                Clipboard.SetImage(expected);
                using var clip = Clipboard.GetImage();
                bool exact = clip is { Width: 520, Height: 640 };
                if (exact)
                {
                    // The clipboard image is copied into a Bitmap so GetPixel can compare it with
                    // the source.
                    using var actual = new Bitmap(clip!);
                    // A single ARGB mismatch clears exact; the inner break and the loop condition
                    // then stop both loops.
                    for (int y = 0; y < 640 && exact; y++)
                        for (int x = 0; x < 520; x++)
                            if (expected.GetPixel(x, y).ToArgb() != actual.GetPixel(x, y).ToArgb()) { exact = false; break; }
                }
                // The finally block passes copy true, so the restored object stays on the
                // clipboard after this thread exits; with nothing saved, it clears the clipboard
                // instead.
                check("Engineering STA clipboard 520x640 branded QR exact pixel roundtrip", exact);
            }
            catch (Exception ex) { clipboardError = ex; }
            finally { if (original is not null) Clipboard.SetDataObject(original, true); else Clipboard.Clear(); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // Reports any exception the worker thread captured, so a clipboard failure still shows as
        // a failed check.
        check("Engineering clipboard API completed", clipboardError is null);

        // Exact clean system binary flows through Bloom and actual database allowlist code.
        var clean = SHA256.HashData(File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "kernel32.dll")));
        // The SHA-256 of a system DLL serves as the known-clean hash for both the Bloom filter and
        // the database.
        var bloom = new PavBloomFilter(); bloom.Add(clean, 1);
        // Database payload: magic, a count of one at offset 16 and the 32-byte hash at offset 20.
        var payload = new byte[52]; "PMS1"u8.CopyTo(payload); BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(16), 1); clean.CopyTo(payload, 20);
        // The header's validity window runs from the fixed instant to one day later.
        var database = new PavMalwareDatabase(new PavHeader("PAV1", "cyletix-pav-multi1", "fixture", now.ToString("O"), now.AddDays(1).ToString("O"), "malware", 0, "", ""), payload);
        // The hash must be found by the allowlist lookup but not by ContainsSha256, so allowlist
        // entries and malware hashes are looked up separately; an unrelated hash must not be
        // allowlisted.
        check("Engineering clean system binary Bloom and actual database allowlist identity",
            bloom.MayContain(clean, 1) && database.AllowlistCount == 1 && database.IsAllowlisted(clean) && !database.IsAllowlisted(SHA256.HashData("unlisted fixture"u8)) && !database.ContainsSha256(clean));

        // Returns true only when the action throws InvalidDataException, DecoderFallbackException
        // or CryptographicException. It returns false if the action completes, and any other
        // exception propagates.
        static bool Reject(Action action)
        {
            try
            {
                action();
                return false;
            }
            catch (Exception ex) when (ex is InvalidDataException or DecoderFallbackException or CryptographicException)
            {
                return true;
            }
        }
    }

    private static void RunUpdates(Action<string, bool> check, string scratch, Func<Action, bool> reject)
    {
        // A fresh 2048-bit key is made on each run, and only its public XML is passed to Validate,
        // so trust is limited to this key.
        using var rsa = RSA.Create(2048);
        var installerCopy = Path.Combine(scratch, "signed-stub-setup.exe");
        // File.Copy does not overwrite, so the scratch folder must not already hold this file.
        File.Copy(Environment.GetEnvironmentVariable("CYLETIX_SIGNED_GUI_TEST_FIXTURE") ?? Environment.ProcessPath!, installerCopy);
        var digest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installerCopy)));
        // Size and digest are taken from the copied file, so the manifest describes exactly the
        // bytes that are verified later.
        var canonical = JsonSerializer.Serialize(new { schema = 1, kind = "app", version = "9.0.0", package_url = "https://example.invalid/setup.exe", package_size = new FileInfo(installerCopy).Length, package_sha256 = digest, authenticode_subject = "CyleTix Private Limited" });
        // The signature covers CanonicalBytesForSign of the JSON and uses SHA-256 with PKCS#1 v1.5
        // padding.
        var signature = Convert.ToBase64String(rsa.SignData(AppUpdateManifestVerifier.CanonicalBytesForSign(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        check("Engineering RSA app manifest signature validates isolated trust", AppUpdateManifestVerifier.Validate(canonical, signature, rsa.ToXmlString(false), "1.0.0").ok);
        // Changing the version text breaks the signature. A current version of 10.0.0 against the
        // manifest's 9.0.0 is refused as a downgrade.
        check("Engineering app manifest tamper and downgrade rejected", !AppUpdateManifestVerifier.Validate(canonical.Replace("9.0.0", "9.0.1"), signature, rsa.ToXmlString(false), "1.0.0").ok && !AppUpdateManifestVerifier.Validate(canonical, signature, rsa.ToXmlString(false), "10.0.0").ok);
        // The same file must pass with its real digest and fail with a wrong one.
        check("Engineering staged signed setup SHA256 and publisher gate", AppUpdateRollback.VerifyStagedSetup(installerCopy, digest) && !AppUpdateRollback.VerifyStagedSetup(installerCopy, new string('0', 64)));
        File.WriteAllText(Path.Combine(scratch, "unsigned-setup.exe"), "synthetic unsigned fixture");
        var unsignedCopy = Path.Combine(scratch, "unsigned-setup.exe");
        // A matching digest alone is not enough: this plain-text file has no signature and must be
        // refused.
        check("Engineering unsigned setup denied even with matching SHA256", !AppUpdateRollback.VerifyStagedSetup(unsignedCopy, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(unsignedCopy)))));

        var config = Path.Combine(scratch, "config"); var snapshot = Path.Combine(scratch, "config-snapshot");
        Directory.CreateDirectory(config);
        var expected = """<Settings><UpdateEnabled>true</UpdateEnabled></Settings>"""u8.ToArray();
        File.WriteAllBytes(Path.Combine(config, "Settings.xml"), expected);
        // Only the listed file names are snapshotted.
        AppUpdateRollback.SnapshotConfiguration(config, snapshot, ["Settings.xml"]);
        // The live file is overwritten to stand in for a failed upgrade before the restore.
        File.WriteAllText(Path.Combine(config, "Settings.xml"), "failed upgrade state");
        AppUpdateRollback.RestoreConfiguration(snapshot, config);
        check("Engineering configuration snapshot restore exact bytes", File.ReadAllBytes(Path.Combine(config, "Settings.xml")).SequenceEqual(expected));
        // Appending to the snapshot copy makes its content differ from what was captured.
        File.AppendAllText(Path.Combine(snapshot, "Settings.xml"), "tamper");
        // Restoring the altered snapshot and snapshotting a "../" name must each throw one of
        // Reject's exception types.
        check("Engineering configuration snapshot tamper and traversal denied", reject(() => AppUpdateRollback.RestoreConfiguration(snapshot, config)) && reject(() => AppUpdateRollback.SnapshotConfiguration(config, snapshot, ["../outside.txt"])));
    }

    private static void RunBackup(Action<string, bool> check, string scratch)
    {
        var source = Path.Combine(scratch, "tally-source"); var zipDir = Path.Combine(scratch, "tally-zips"); var restored = Path.Combine(scratch, "tally-restored");
        Directory.CreateDirectory(source);
        Dictionary<string, byte[]> originals = [];
        // Five files with different extensions must all survive the archive round trip.
        foreach (var name in new[] { "Company.900", "TranMgr.900", "tally.ini", "voucher.tsf", "backup.bkp" })
        {
            var bytes = Encoding.UTF8.GetBytes("Synthetic Tally accounting fixture; no customer data\r\n" + name + "\r\nVoucher=1001;Ledger=Cash;Amount=123.45\r\n");
            originals.Add(name, bytes); File.WriteAllBytes(Path.Combine(source, name), bytes);
        }
        var credential = "SyntheticLoopbackCredential"u8.ToArray();
        // The second argument selects the direction: true protects and false unprotects, so the
        // output must differ from the input and the round trip must return it exactly.
        var protectedCredential = TallyCloudBackupService.Protect(credential, true);
        check("Engineering Tally current-user DPAPI credential exact roundtrip", !protectedCredential.SequenceEqual(credential) && TallyCloudBackupService.Protect(protectedCredential, false).SequenceEqual(credential));

        // Returns the archive path. A manifest sits beside it under the same name plus ".json".
        var zip = TallyCloudBackupService.BackupDirectory(source, zipDir);
        using var manifest = JsonDocument.Parse(File.ReadAllText(zip + ".json"));
        // The manifest must report 5 files and a SHA-256 equal to Convert.ToHexString of the
        // archive bytes. The comparison is ordinal, so the manifest must store upper-case hex.
        using (var archive = ZipFile.OpenRead(zip)) check("Engineering Tally ZIP entry count and SHA256 manifest", archive.Entries.Count == 5 && manifest.RootElement.GetProperty("files").GetInt32() == 5 && manifest.RootElement.GetProperty("sha256").GetString() == Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))));
        ZipFile.ExtractToDirectory(zip, restored);
        check("Engineering Tally ZIP scratch restore all accounting bytes identical", originals.All(p => File.ReadAllBytes(Path.Combine(restored, p.Key)).SequenceEqual(p.Value)));
    }

    private static void RunRansomware(Action<string, bool> check, string scratch)
    {
        var docs = Path.Combine(scratch, "ransomware-documents"); Directory.CreateDirectory(docs);
        var originals = new Dictionary<string, byte[]>();
        // Twelve documents are written; each is renamed and overwritten below, and each rename
        // must raise an alert.
        for (int i = 0; i < 12; i++) { var path = Path.Combine(docs, $"document-{i}.docx"); var bytes = Encoding.UTF8.GetBytes("Synthetic pre-encryption document " + i); originals.Add(path, bytes); File.WriteAllBytes(path, bytes); }
        var rollback = new RansomwareRollbackManager(Path.Combine(scratch, "ransomware-snapshots"));
        rollback.ProtectFolder(docs);
        var heuristic = new RansomwareHeuristic(5000, 10);
        var canary = Path.Combine(docs, ".cyletix-canary.txt");
        // The canary is created in the protected folder and reported before the simulated attack
        // starts.
        File.WriteAllText(canary, "synthetic tamper"); rollback.ObserveChange(canary, null);
        int alerts = 0;
        foreach (var original in originals)
        {
            var encrypted = original.Key + ".locked";
            // Each file is renamed to .locked and filled with 8192 random bytes. The heuristic
            // sees only the new path, and the rollback manager gets both the new and the old path.
            File.Move(original.Key, encrypted); File.WriteAllBytes(encrypted, RandomNumberGenerator.GetBytes(8192));
            if (heuristic.Observe(encrypted) is not null) alerts++;
            rollback.ObserveChange(encrypted, original.Key);
        }
        // The check expects 12 alerts and every original back at its old path with identical
        // bytes.
        check("Engineering ransomware extension burst alerts and automatic exact restore", alerts == 12 && heuristic.Alerts == 12 && originals.All(p => File.Exists(p.Key) && File.ReadAllBytes(p.Key).SequenceEqual(p.Value)));
        var target = originals.Keys.First(); File.WriteAllBytes(target, RandomNumberGenerator.GetBytes(8192));
        // A second manager on the same snapshot folder must still restore, so snapshots persist on
        // disk between instances.
        var second = new RansomwareRollbackManager(Path.Combine(scratch, "ransomware-snapshots"));
        // An in-place overwrite with random bytes, with no rename, is reported after the canary
        // change.
        second.ObserveChange(canary, null); second.ObserveChange(target, null);
        check("Engineering ransomware canary high entropy overwrite restores snapshot", File.ReadAllBytes(target).SequenceEqual(originals[target]));
        // Only the command is inspected, never run. Both shadow deletion forms are flagged, and a
        // plain listing is not.
        check("Engineering shadow deletion command detected without execution", RansomwareRollbackManager.InspectCommand("vssadmin.exe delete shadows /all /quiet") is not null && RansomwareRollbackManager.InspectCommand("wmic shadowcopy delete") is not null && RansomwareRollbackManager.InspectCommand("vssadmin list shadows") is null);
    }

    private static void RunLegacyVault(Action<string, bool> check, string scratch)
    {
        var vault = Path.Combine(scratch, "legacy-vault"); var blobs = Path.Combine(vault, "blobs"); var restore = Path.Combine(scratch, "legacy-restore.txt");
        Directory.CreateDirectory(blobs);
        var plain = Encoding.UTF8.GetBytes("Harmless legacy migration fixture");
        var id = Guid.NewGuid().ToString("N");
        // The record is written as plain JSON below, in the layout the provider migrates when it
        // opens the vault.
        var record = new VaultRecord(id, restore, "legacy-restore.txt", plain.Length, Convert.ToHexString(SHA256.HashData(plain)), "synthetic", "TEST", DateTime.UtcNow, "migration", "quarantined");
        File.WriteAllBytes(Path.Combine(blobs, id + ".bin"), plain);
        File.WriteAllText(Path.Combine(vault, "index.json"), JsonSerializer.Serialize(new[] { record }));
        File.WriteAllText(Path.Combine(blobs, id + ".json"), JsonSerializer.Serialize(record));
        // Opening the vault migrates it. The check then expects the blob, index.json and the
        // per-record JSON to all start with the PAVQ1 header.
        var provider = new QuarantineVaultProvider(vault);
        check("Engineering legacy vault migration preserves record and encrypts all stored content", provider.Count == 1 && new[] { Path.Combine(vault, "index.json"), Path.Combine(blobs, id + ".bin"), Path.Combine(blobs, id + ".json") }.All(p => File.ReadAllBytes(p).AsSpan().StartsWith("PAVQ1"u8)));
        // A second Restore of the same id must fail, so a restore consumes the record.
        check("Engineering migrated legacy vault restores exact plaintext safely", provider.Restore(id) && File.ReadAllBytes(restore).SequenceEqual(plain) && !provider.Restore(id));
        // Flipping one bit in the last byte of the encrypted index must make authentication fail.
        var index = Path.Combine(vault, "index.json"); var tampered = File.ReadAllBytes(index); tampered[^1] ^= 1; File.WriteAllBytes(index, tampered);
        // With the index rejected, the provider lists nothing and refuses restore and delete, and
        // the blob file stays in place.
        check("Engineering authenticated vault metadata tamper rejects listing restore and deletion", provider.Count == 0 && !provider.Restore(id) && !provider.Delete(id) && File.Exists(Path.Combine(blobs, id + ".bin")));
        // AreAccessRulesProtected is true when the vault folder does not inherit rules from its
        // parent.
        var acl = new DirectoryInfo(vault).GetAccessControl(); check("Engineering vault ACL inheritance disabled", acl.AreAccessRulesProtected);
        // Pending-removal queue: capture first, keep the queue metadata encrypted in the vault,
        // and migrate a legacy path-only queue only to the captured set.
        var queueRoot = Path.Combine(scratch, "queue-vault"); var captured = Path.Combine(scratch, "queued-synthetic.txt");
        // These are the bytes that quarantine captures; the later replacement is compared against
        // them.
        File.WriteAllText(captured, "original captured synthetic bytes");
        var queueProvider = new QuarantineVaultProvider(queueRoot);
        check("Engineering pending removal captures a vault record", queueProvider.Quarantine(captured, "synthetic", "TEST", "queue") is not null);
        // The path is enqueued only after quarantine has captured a record for it.
        queueProvider.EnqueuePendingRemoval(captured);
        check("Engineering pending removal metadata is authenticated ciphertext", File.ReadAllBytes(Path.Combine(queueRoot, "pending-removal.json")).AsSpan().StartsWith("PAVQ1"u8) && queueProvider.PendingRemovalCount == 1);
        // The queue is replaced with a plain JSON array of two paths, only one of which was
        // captured.
        File.WriteAllText(Path.Combine(queueRoot, "pending-removal.json"), JsonSerializer.Serialize(new[] { captured, Path.Combine(scratch, "unowned-do-not-delete.txt") }));
        // Reading the count migrates the legacy queue, keeps only the captured path and writes it
        // back encrypted.
        check("Engineering legacy removal queue migrates only captured paths", queueProvider.PendingRemovalCount == 1 && File.ReadAllBytes(Path.Combine(queueRoot, "pending-removal.json")).AsSpan().StartsWith("PAVQ1"u8));
        File.WriteAllText(captured, "replacement clean bytes");
        // Once the file's bytes differ from the capture, processing removes nothing and returns 0,
        // the replacement text survives, and the queue ends empty.
        check("Engineering pending removal preserves changed replacement bytes", queueProvider.ProcessPendingRemovals() == 0 && File.ReadAllText(captured) == "replacement clean bytes" && queueProvider.PendingRemovalCount == 0);
    }
}
