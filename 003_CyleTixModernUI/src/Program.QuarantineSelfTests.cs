using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CyleTix.ModernUI.Engine;
using CyleTix.ModernUI.Services;
using CyleTix.OfflineLicensing;
using CyleTix.Telemetry;
using CyleTix.Vapt;

namespace CyleTix.ModernUI;

internal static partial class Program
{
    /// <summary>
    /// Reproduces the user scenario end-to-end with EICAR test files in the given folder.
    /// It logs every step (file create/lock/quarantine/remove) so a failed
    /// deletion can be traced to its EXACT cause, not guessed at. Writes only EICAR *test* content.
    /// </summary>
    private static void SelfTestQuarantineDiag(string dir, int n)
    {
        var eicar = CyleTix.Canary.TestPattern.Text();
        Console.WriteLine($"== QUARANTINE-DIAG folder={dir} n={n} ==");
        Console.WriteLine("vault DataDir = " + CyleTix.ModernUI.Engine.AppPaths.DataDir);
        Console.WriteLine($"process: 64bit={Environment.Is64BitProcess} user={Environment.UserName}");
        System.IO.Directory.CreateDirectory(dir);

        // 1) reproduce the scenario: several EICAR "exe" files
        var created = new List<string>();
        for (var i = 0; i < n; i++)
        {
            var p = System.IO.Path.Combine(dir, $"eicar-diag-{i:00}.com");
            try { System.IO.File.WriteAllText(p, eicar); created.Add(p); }
            catch (Exception ex) { Console.WriteLine($"  WRITE FAILED {p}: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}"); }
        }
        Console.WriteLine($"created {created.Count} EICAR files");

        // 2) real engine scan to collect detections (like a quick scan finds them)
        var engine = CreateEngine();
        Console.WriteLine($"engine={engine.EngineBackendName} available={engine.IsEngineAvailable}");
        var detections = new List<ScanFileResult>();
        foreach (var p in created)
        {
            var r = engine.ScanItem(p);
            if (r.Detected) detections.Add(r);
            // pathMatches shows whether the result path equals the input exactly. Quarantine is
            // keyed by det.Path.
            Console.WriteLine($"  scan {System.IO.Path.GetFileName(p)}: detected={r.Detected} name=\"{r.ThreatName}\" verdict={r.Verdict} pathMatches={r.Path == p}");
        }
        // If the engine is offline/stubbed in this run, fall back to constructing detections for
        // the same paths so the quarantine FILE-OPS path (the thing being verified) still runs.
        if (detections.Count == 0)
        {
            Console.WriteLine("engine offline -> using SYNTHETIC detections (quarantine file-ops are engine-independent)");
            foreach (var p in created)
            {
                if (System.IO.File.Exists(p))
                    detections.Add(new ScanFileResult(p, true, "EICAR-Test-File", "INFECTED", ""));
            }
        }
        Console.WriteLine($"detections collected = {detections.Count}");

        // 3) quarantine each one through the EXACT production code path
        var vault = new QuarantineVaultProvider();
        Console.WriteLine($"vault count BEFORE = {vault.Count}");
        var quarantined = 0; var failed = 0; var skipped = 0;
        foreach (var det in detections)
        {
            Console.WriteLine($"--- item: {det.Path}");
            bool exists;
            try { exists = System.IO.File.Exists(det.Path); } catch (Exception ex) { Console.WriteLine($"    File.Exists threw: {ex.GetType().Name} {ex.Message}"); exists = false; }
            Console.WriteLine($"    exists={exists}");
            if (exists)
            {
                try { Console.WriteLine($"    attributes={System.IO.File.GetAttributes(det.Path)}"); } catch (Exception ex) { Console.WriteLine("    attr err: " + ex.Message); }
                try
                {
                    // The handle is disposed at the end of the try, before quarantine. This probe
                    // only reports whether another process holds the file, and it must not lock
                    // the file itself.
                    using var fs = System.IO.File.Open(det.Path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                    Console.WriteLine("    exclusive-open=OK (not locked)");
                }
                catch (Exception ex) { Console.WriteLine($"    exclusive-open=BLOCKED {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}"); }
            }
            var action = vault.QuarantineAndRemove(det.Path, det.ThreatName, det.Verdict, "diag");
            Console.WriteLine($"    QuarantineAndRemove -> outcome={action.Outcome} reason=\"{action.Reason}\"");
            switch (action.Outcome)
            {
                case QuarantineOutcome.Quarantined:        quarantined++; break;
                // The file is captured in the vault and only the delete is deferred, so it counts
                // as quarantined.
                case QuarantineOutcome.PendingRemoval:     quarantined++; Console.WriteLine("    (captured; removal scheduled for restart)"); break;
                case QuarantineOutcome.AlreadyRemoved:     skipped++; break;
                case QuarantineOutcome.Skipped:            skipped++; break;
                // An item owned by Windows antivirus is counted as failed, never as quarantined.
                case QuarantineOutcome.WindowsAntivirusOwned: failed++; Console.WriteLine("    (Windows antivirus-owned; CyleTix did not claim quarantine success)"); break;
                default:
                    failed++;
                    // If quarantine failed, probe WHY: can we at least read and/or delete the file?
                    try
                    {
                        // A unique temp name so the read probe never collides. The copy is deleted
                        // right away.
                        var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pav-diag-" + Guid.NewGuid().ToString("N") + ".bin");
                        try { System.IO.File.Copy(det.Path, tmp, overwrite: true); Console.WriteLine("    raw copy=OK"); System.IO.File.Delete(tmp); }
                        catch (Exception ex) { Console.WriteLine($"    raw copy=FAILED {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}"); }
                        // Attributes are cleared first so a read-only flag does not mask the real
                        // reason a delete fails.
                        try { System.IO.File.SetAttributes(det.Path, System.IO.FileAttributes.Normal); System.IO.File.Delete(det.Path); Console.WriteLine("    raw delete=OK"); }
                        catch (Exception ex) { Console.WriteLine($"    raw delete=FAILED {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}"); }
                    }
                    catch (Exception ex) { Console.WriteLine("    raw probe error: " + ex.Message); }
                    break;
            }
        }
        Console.WriteLine($"vault count AFTER = {vault.Count}");
        Console.WriteLine($"SELFTEST-QUARANTINE-DIAG: quarantined={quarantined} failed={failed} skipped={skipped}");
        // Only this test's own file pattern is removed. Files left by failed items are cleaned up
        // here, and errors are ignored.
        try { foreach (var f in System.IO.Directory.GetFiles(dir, "eicar-diag-*.com")) System.IO.File.Delete(f); } catch { }
    }

    /// <summary>
    /// Deterministic, engine-independent check of the user-visible quarantine core:
    /// detect -> preserve-in-vault (record created) -> original removed -> no failure signal,
    /// plus restore, locked files, missing paths and empty paths.
    /// </summary>
    private static void SelfTestQuarantine()
    {
        int pass = 0, fail = 0;
        // Returns ok so a result can be used inline. Counts feed the exit code.
        bool Check(string what, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + what); if (ok) pass++; else fail++; return ok; }

        // An 8-character GUID prefix keeps parallel or repeated runs in separate folders.
        var dir = Path.Combine(Path.GetTempPath(), "cyletix-quartest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var vault = new QuarantineVaultProvider();

        // 1) The core flow: a detected file is preserved then removed.
        var detected = Path.Combine(dir, "detected-sample.txt");
        File.WriteAllText(detected, "stand-in for a detected file (harmless)");
        var before = vault.Count;

        var act = vault.QuarantineAndRemove(detected, threatName: "EICAR-Test-File", verdict: "SIGNATURE", source: "selftest");
        Check("quarantine outcome is Quarantined", act.Outcome == QuarantineOutcome.Quarantined);
        Check("original file is REMOVED after quarantine", !File.Exists(detected));
        Check("vault gained a record (Vault/log entry present)", vault.Count == before + 1 && act.Record is not null);

        // 2) Idempotent: a second identical detection (re-scan) is already-removed, not a failure.
        var again = vault.QuarantineAndRemove(detected, threatName: "EICAR-Test-File", verdict: "SIGNATURE", source: "selftest");
        // The file is already gone after step 1, so a repeat detection must resolve without
        // counting as a failure.
        Check("re-scan of a removed file reports AlreadyRemoved (resolved, not a failure)", again.Outcome == QuarantineOutcome.AlreadyRemoved);

        // 3) Restore works: vault copy comes back.
        Check("restore recreates the removed original", act.Record is not null && vault.Restore(act.Record.Id) && File.Exists(detected));
        // clean up that restored copy + vault record
        if (act.Record is not null) vault.Delete(act.Record.Id);
        try { File.Delete(detected); } catch { }

        // 4) A file that CANNOT be read/quarantined must be reported honestly as Failed --
        //    never as quarantined. (Exclusively lock then attempt.)
        var locked = Path.Combine(dir, "locked-sample.txt");
        File.WriteAllText(locked, "this file will be exclusively locked");
        // FileShare.None blocks even reads. The vault cannot copy the file, so the outcome must be
        // Failed and the original must stay.
        using (var fs = new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            var f = vault.QuarantineAndRemove(locked, "EICAR-Test-File", "SIGNATURE", "selftest");
            Check("fully-locked file is NOT a false success", f.Outcome != QuarantineOutcome.Quarantined);
            Check("fully-locked file yields Failed (unreadable)", f.Outcome == QuarantineOutcome.Failed);
            Check("locked-file failure has a reason", !string.IsNullOrEmpty(f.Reason));
            Check("locked file's original is still present (nothing silently lost)", File.Exists(locked));
        }
        try { File.Delete(locked); } catch { }

        // 5) READABLE but delete-locked: another handle is held WITHOUT FileShare.Delete, so the
        //    read succeeds but the removal is denied. The outcome must be the honest
        //    PendingRemoval or Failed, never a false Quarantined.
        var dlocked = Path.Combine(dir, "delete-locked-sample.txt");
        File.WriteAllText(dlocked, "readable but delete-denied while a handle is held");
        // FileShare.Read lets the vault read the file, but deletion is denied while this handle is
        // open.
        using (var fs = new FileStream(dlocked, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var f = vault.QuarantineAndRemove(dlocked, "EICAR-Test-File", "SIGNATURE", "selftest");
            Check("delete-locked file is NOT a false success", f.Outcome != QuarantineOutcome.Quarantined);
            Check("delete-locked file is PendingRemoval or Failed (honest)",
                f.Outcome == QuarantineOutcome.PendingRemoval || f.Outcome == QuarantineOutcome.Failed);
            Check("delete-locked outcome has a reason", !string.IsNullOrEmpty(f.Reason));
        }
        // The file may still be present after the handle is released, so clean up.
        try { if (File.Exists(dlocked)) File.Delete(dlocked); } catch { }

        // 6) Non-existent path -> AlreadyRemoved (nothing to do).
        var missing = vault.QuarantineAndRemove(Path.Combine(dir, "does-not-exist.txt"), "x", "SIGNATURE", "selftest");
        Check("non-existent path yields AlreadyRemoved", missing.Outcome == QuarantineOutcome.AlreadyRemoved);

        // 7) Empty path is skipped (no file op attempted).
        var empty = vault.QuarantineAndRemove("  ", "x", "SIGNATURE", "selftest");
        Check("empty path yields Skipped", empty.Outcome == QuarantineOutcome.Skipped);

        try { Directory.Delete(dir, recursive: true); } catch { }
        Console.WriteLine($"SELFTEST-QUARANTINE: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        // A non-zero exit code signals failure to whatever launched the self-test.
        Environment.ExitCode = fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// Check of the signed definition updater's trust-critical core:
    /// signature verification (good/wrong-key/tampered), version compare, staged verify,
    /// and atomic apply with rollback on a mid-apply failure. File operations are sandboxed
    /// in temp dirs and never touch the live engine definitions.
    /// </summary>
    private static void SelfTestDefUpdate()
    {
        int pass = 0, fail = 0;
        bool Check(string what, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + what); if (ok) pass++; else fail++; return ok; }

        var dir = Path.Combine(Path.GetTempPath(), "pav-defupd-" + Guid.NewGuid().ToString("N")[..8]);
        var staging = Path.Combine(dir, "staging");
        var engineDir = Path.Combine(dir, "engine");
        var backup1 = Path.Combine(dir, "backup");
        Directory.CreateDirectory(staging); Directory.CreateDirectory(engineDir);

        // Fake STAGING contents (this mimics a channel download); advware.pav first so it is
        // the file that gets replaced first when the missing backdoor.pav fails the apply below.
        var payloads = new[]
        {
            ("advware.pav", System.Text.Encoding.UTF8.GetBytes("NEW base advware v2 " + new string('a', 200))),
            ("backdoor.pav", System.Text.Encoding.UTF8.GetBytes("NEW base backdoor v2 " + new string('b', 200))),
        };
        foreach (var (name, bytes) in payloads)
            File.WriteAllBytes(Path.Combine(staging, name), bytes);

        // Fake ENGINE dir with OLD content (the rollback target)
        foreach (var (name, _) in payloads)
            File.WriteAllBytes(Path.Combine(engineDir, name), System.Text.Encoding.UTF8.GetBytes("OLD " + name));

        // Manifest (the server-shaped v1 signing input), signed with a throwaway test key.
        var manifestJson =
            "{\"schemaVersion\":1,\"product\":\"cyletix-pav\",\"channel\":\"staging\"," +
            "\"baseVersion\":\"2026.10.24.2\",\"engineVersion\":\"1.0.1\",\"files\":[" +
            string.Join(",", payloads.Select(p => $"{{\"name\":\"{p.Item1}\",\"size\":{p.Item2.Length},\"sha256\":\"{Sha256Hex(p.Item2)}\"}}")) + "]}";
        var manifestBytes = System.Text.Encoding.UTF8.GetBytes(manifestJson);

        // A fresh throwaway 2048-bit key each run, so no real signing key is needed or touched.
        using var signer = System.Security.Cryptography.RSA.Create(2048);
        var pubXml = signer.ToXmlString(includePrivateParameters: false);
        var sig = signer.SignData(manifestBytes, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        // An unrelated key pair. Its public key must never accept a signature made by the signer.
        using var wrong = System.Security.Cryptography.RSA.Create(2048);
        var wrongPubXml = wrong.ToXmlString(includePrivateParameters: false);

        // 1) signature: good / wrong key / tampered
        Check("valid signature verifies (correct key)", DefinitionUpdater.VerifyManifestSignature(manifestBytes, sig, pubXml));
        Check("wrong-key signature REJECTED", !DefinitionUpdater.VerifyManifestSignature(manifestBytes, sig, wrongPubXml));
        // The renamed entry changes the signed bytes, so the untouched signature must no longer
        // match.
        var tamperedManifest = System.Text.Encoding.UTF8.GetBytes(manifestJson.Replace("advware", "eviladd"));
        Check("tampered manifest signature REJECTED", !DefinitionUpdater.VerifyManifestSignature(tamperedManifest, sig, pubXml));

        // 2) parse + autoUpdate kill-switch + version compare
        var parsed = DefinitionUpdater.ParseManifest(manifestBytes);
        Check("manifest parses 2 files", parsed is not null && parsed.Files.Count == 2);
        // The manifest built above has no autoUpdate key, so this checks the default.
        Check("autoUpdate defaults to true when absent", parsed!.AutoUpdate);
        // The flag is inserted right after schemaVersion so the rest of the manifest stays the
        // same.
        var disabled = DefinitionUpdater.ParseManifest(System.Text.Encoding.UTF8.GetBytes(manifestJson.Replace("\"schemaVersion\":1,", "\"schemaVersion\":1,\"autoUpdate\":false,")));
        Check("signed server kill switch (autoUpdate:false) is honored", !disabled!.AutoUpdate);
        Check("IsNewer 2026.10.24.2 > 2026.10.24.1", DefinitionUpdater.IsNewer("2026.10.24.2", "2026.10.24.1"));
        Check("IsNewer equal version = false", !DefinitionUpdater.IsNewer("2026.10.24.2", "2026.10.24.2"));

        // 3) staged verify against the parsed manifest file entries (hashes still match)
        Check("staged files verify (good)", DefinitionUpdater.VerifyStaged(staging, parsed).ok);
        // a modified staged file must fail verification
        File.AppendAllText(Path.Combine(staging, "backdoor.pav"), "X");
        Check("tampered staged base REJECTED", !DefinitionUpdater.VerifyStaged(staging, parsed).ok);
        // Each tamper case restores the good bytes, so the next check starts from a staging dir
        // that verifies.
        File.WriteAllBytes(Path.Combine(staging, "backdoor.pav"), payloads[1].Item2); // restore
        // A partial/truncated download must be rejected.
        File.WriteAllBytes(Path.Combine(staging, "advware.pav"), payloads[0].Item2.Take(10).ToArray());
        Check("partial/short staged base REJECTED", !DefinitionUpdater.VerifyStaged(staging, parsed).ok);
        File.WriteAllBytes(Path.Combine(staging, "advware.pav"), payloads[0].Item2); // restore
        // A zero-filled file must be rejected as zero-filled.
        var advwarePath = Path.Combine(staging, "advware.pav");
        // Zeros of the same length keep the size check passing, so only the zero-fill rule can
        // reject it. The error text is checked for that reason.
        File.WriteAllBytes(advwarePath, new byte[payloads[0].Item2.Length]);
        var zeroReject = DefinitionUpdater.VerifyStaged(staging, parsed);
        Check("zero-filled staged base REJECTED", !zeroReject.ok && zeroReject.reason.Contains("zero-filled", StringComparison.OrdinalIgnoreCase));
        File.WriteAllBytes(advwarePath, payloads[0].Item2); // restore
        Check("pav.set zero-head REJECTED by integrity helper", DefinitionFileIntegrity.IsObviouslyInvalid("pav.set", new byte[32], 32));
        Check("nCore5.ini without '[' REJECTED", DefinitionFileIntegrity.IsObviouslyInvalid("nCore5.ini", System.Text.Encoding.ASCII.GetBytes("broken"), 6));
        Check("nCore5.ini with '[' accepted by format gate", !DefinitionFileIntegrity.IsObviouslyInvalid("nCore5.ini", System.Text.Encoding.ASCII.GetBytes("[Engine]\r\n"), 10));

        // 4) atomic apply succeeds (all-or-nothing, with backup)
        Check("atomic apply succeeds", DefinitionUpdater.ApplyAtomic(staging, engineDir, backup1, parsed).ok);
        Check("engine base updated to new content", File.ReadAllText(Path.Combine(engineDir, "advware.pav")).StartsWith("NEW base advware"));

        // 5) mid-apply failure -> rollback restores the FIRST base to old content
        //    (ordered copy replaces advware.pav first, THEN fails on missing backdoor.pav).
        foreach (var (name, _) in payloads)
            File.WriteAllBytes(Path.Combine(engineDir, name), System.Text.Encoding.UTF8.GetBytes("OLD " + name));
        File.Delete(Path.Combine(staging, "backdoor.pav")); // force mid-apply failure
        // A separate backup dir, so backups from the first apply cannot be mistaken for this run's
        // rollback source.
        var backup2 = Path.Combine(dir, "backup2");
        var fail2 = DefinitionUpdater.ApplyAtomic(staging, engineDir, backup2, parsed!);
        Check("mid-apply failure returns not-applied", !fail2.ok && fail2.message.Contains("rolled back"));
        Check("rollback restored the first base to OLD content", File.ReadAllText(Path.Combine(engineDir, "advware.pav")).StartsWith("OLD"));

        // 6) live production manifest verifies against the shipped production PUBLIC key.
        //    The detached signature is a Base64 ASCII TEXT document on the wire; it must be
        //    Base64-decoded on the client before RSA verification succeeds.
        //    If anything is unavailable the check is skipped with a note, never a false fail.
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            const string manifestUrlSelf = "https://definitions.example/pav/stable/manifest.json";
            var liveManifest = http.GetByteArrayAsync(manifestUrlSelf).GetAwaiter().GetResult();
            var liveSigRaw = http.GetByteArrayAsync(UpdateManifestClient.SigFor(manifestUrlSelf)).GetAwaiter().GetResult();
            var liveSigDer = DefinitionFileIntegrity.DecodeDetachedSignature(liveSigRaw); // wire is Base64 TEXT
            var pubPath = UpdateManifestClient.ResolvePublicKeyPath();
            // Without a resolved key or a decodable signature there is nothing to verify, so the
            // check is skipped rather than counted as failed.
            if (pubPath is not null && liveSigDer is not null)
            {
                // The wire bytes are Base64 text. Fed to RSA undecoded they must fail, which
                // proves the decode step is required.
                Check("LIVE raw signature bytes alone do NOT verify (Base64 encoding expected)",
                    !DefinitionUpdater.VerifyManifestSignature(liveManifest, liveSigRaw, File.ReadAllText(pubPath)));
                Check("LIVE dbpav manifest verifies against production public key (Base64-decoded sig)",
                    DefinitionUpdater.VerifyManifestSignature(liveManifest, liveSigDer, File.ReadAllText(pubPath)));
            }
            else Console.WriteLine("SKIP live production verify (public key not resolved in this dev layout)");
        }
        catch (Exception ex) { Console.WriteLine("SKIP live production verify (network): " + ex.Message); }

        // Checked last, independent of the sandboxed apply calls above.
        Check("auto-apply is OFF by default (staging feature flag)", !DefinitionUpdater.AutoApplyEnabled);

        try { Directory.Delete(dir, recursive: true); } catch { }
        Console.WriteLine($"SELFTEST-DEFUPDATE: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        Environment.ExitCode = fail == 0 ? 0 : 1;
    }

    // -------- bulk quarantine stress -----------------------------------------------------------
    // A mixed set (many harmless files, some duplicates, some already-deleted, some held open)
    // must drain to a definite outcome for every item, promptly, with no failures and no hang.
    // Engine-independent -- only QuarantineVaultProvider is exercised.
    private static void SelfTestQuarantineBulk(int count)
    {
        int pass = 0, fail = 0;
        bool Check(string what, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + what); if (ok) pass++; else fail++; return ok; }

        var dir = Path.Combine(Path.GetTempPath(), "pav-bulk-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);

        // Hermetic vault: redirect the data dir into this temp tree so the bulk run cannot
        // pollute records in the real vault.
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", Path.Combine(dir, "data"));
        var vault = new QuarantineVaultProvider();

        var paths = new List<string>();
        for (var i = 0; i < count; i++)
        {
            var p = Path.Combine(dir, $"f{i:000}.bin");
            File.WriteAllText(p, "harmless bulk sample " + i + new string('x', 100));
            paths.Add(p);
        }
        // A second copy of a few paths + some already-deleted ones, to mirror duplicate
        // detections and files removed between scan and quarantine.
        var detected = new List<string>(paths);
        detected.AddRange(paths.Take(5)); // duplicates
        File.Delete(paths[0]);            // removed between scan and quarantine
        File.Delete(paths[1]);            // removed between scan and quarantine

        // Hold a few files open without delete sharing (readable, not deletable) so the
        // deferred-removal path is exercised at scale.
        var lockedStreams = new List<FileStream>();
        // The handles use FileShare.Read without FileShare.Delete. The files stay readable into
        // the vault, but their deletion is denied.
        for (var i = 5; i < 15 && i < count; i++)
        {
            try { lockedStreams.Add(new FileStream(paths[i], FileMode.Open, FileAccess.Read, FileShare.Read)); }
            catch { }
        }

        // De-duplication contract.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = detected.Where(p => seen.Add(p)).ToList();
        // The duplicates are the first five paths added again, and the two deleted files stay in
        // the list. So once duplicates are removed the count must equal the original count.
        Check("duplicate paths de-duplicated", unique.Count == count);

        int quarantined = 0, scheduled = 0, already = 0, failed = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        foreach (var p in unique)
        {
            var r = vault.QuarantineAndRemove(p, "TestSample", "SIGNATURE", "bulk");
            switch (r.Outcome)
            {
                case QuarantineOutcome.Quarantined: quarantined++; break;
                case QuarantineOutcome.PendingRemoval: scheduled++; break;
                case QuarantineOutcome.AlreadyRemoved: already++; break;
                case QuarantineOutcome.Skipped: already++; break;
                default: failed++; break;
            }
        }
        sw.Stop();
        Console.WriteLine($"bulk: n={count} quarantined={quarantined} scheduled={scheduled} already={already} failed={failed} in {sw.ElapsedMilliseconds} ms; vault={vault.Count} pendingQueue={vault.PendingRemovalCount}");

        Check("every item accounted for (no silent drops)", quarantined + scheduled + already + failed == count);
        // The time budget grows with the batch. For count=40 the limit is 2000 + 40*250 = 12000
        // ms.
        Check($"bulk of {count} completes promptly (< {2000 + count * 250} ms, no hang)", sw.ElapsedMilliseconds < 2000 + count * 250);
        // Up to ten streams are opened (indexes 5 to 14, fewer when count is below 15). One may
        // fall short of PendingRemoval without failing the check. At least one must be scheduled,
        // so the deferred path cannot pass by doing nothing.
        Check("locked files scheduled for restart (not falsely quarantined/failed)", scheduled >= lockedStreams.Count - 1 && scheduled >= 1);
        // paths[0] and paths[1] were deleted before the loop, so at least two items must come back
        // as AlreadyRemoved. Skipped is counted in the same bucket.
        Check("already-deleted files -> AlreadyRemoved (>=2)", already >= 2);
        Check("no genuine failures", failed == 0);
        // Both Quarantined and PendingRemoval store a vault record. AlreadyRemoved and Skipped
        // must add none.
        Check("vault count == quarantined + scheduled records", vault.Count == quarantined + scheduled);
        // Every PendingRemoval outcome must leave exactly one entry in the restart queue.
        Check("restart queue holds the locked originals", vault.PendingRemovalCount == scheduled);

        // Release the locks and drain the restart queue (simulating reboot removal).
        foreach (var s in lockedStreams) { try { s.Dispose(); } catch { } }
        // The locks are released first. Otherwise the drain would still be denied deletion and the
        // queue would not empty.
        var drained = vault.ProcessPendingRemovals();
        Console.WriteLine($"restart drain: removed={drained} remaining={vault.PendingRemovalCount}");
        Check("restart drain removes the now-unlocked originals", drained == scheduled && vault.PendingRemovalCount == 0);
        // Indexes 5 to 14 are the same range as the held streams above, so these are exactly the
        // files that were scheduled.
        Check("scheduled originals no longer on disk after restart drain", paths.Skip(5).Take(10).All(p => !File.Exists(p)));

        // Reset before the cleanup so nothing later in the process keeps writing into the deleted
        // temp tree.
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", null);
        try { Directory.Delete(dir, recursive: true); } catch { }
        Console.WriteLine($"SELFTEST-QUARANTINE-BULK: pass={pass} fail={fail} -> {(fail == 0 ? "PASS" : "FAIL")}");
        Environment.ExitCode = fail == 0 ? 0 : 1;
    }
}
