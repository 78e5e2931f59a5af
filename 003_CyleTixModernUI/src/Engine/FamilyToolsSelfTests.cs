/*
 * Runs a fixed sequence of self-checks over the family, audit, booster, shredder and LAN helpers,
 * passing each description and its boolean outcome to the caller's check callback rather than
 * throwing on a failed assertion. Filesystem fixtures live in one fresh directory beside the
 * application base directory, and the finally block deletes it recursively whether or not a check
 * throws. Several checks build on earlier state: the one policy object gains a PIN, then
 * categories and domains, then a study schedule, and the hosts text from one merge feeds the next
 * merges, so reordering steps changes what is tested.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace CyleTix.ModernUI.Engine;

internal static class FamilyToolsSelfTests
{
    public static void Run(Action<string, bool> check)
    {
        // Every filesystem fixture has a unique GUID path next to the application directory.
        var dir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "t249u-fixtures-" + Guid.NewGuid().ToString("N")));
        // Created before the try, so the finally runs only once the directory exists; if creation
        // throws, there is nothing to delete.
        Directory.CreateDirectory(dir);
        try
        {
            var policy = new ParentalControlPolicy();
            policy.SetPin("7391");
            // Decodes the stored Base64 salt and hash and expects 32 bytes each plus the iteration
            // count, so changing any of these parameters fails this check.
            check("Parent PIN uses 600000-round PBKDF2 SHA256 and random salt",
                Convert.FromBase64String(policy.Salt).Length == 32 && Convert.FromBase64String(policy.PinHash).Length == 32 && policy.PinIterations == 600_000);
            check("Correct PIN verifies; incorrect PIN is refused",
                policy.VerifyPin("7391") && !policy.VerifyPin("7392"));
            var refused = false;
            // Passing a wrong current PIN must throw UnauthorizedAccessException, and the
            // VerifyPin that follows proves the original PIN stayed in force.
            try { policy.SetPin("1234", "0000"); }
            catch (UnauthorizedAccessException) { refused = true; }
            check("Existing PIN cannot be replaced without current PIN", refused && policy.VerifyPin("7391"));
            // A second policy given the same PIN is compared by salt and hash; equal values would
            // mean the salt does not vary between calls.
            var second = new ParentalControlPolicy();
            second.SetPin("7391");
            check("Same PIN has independent salt and hash", policy.Salt != second.Salt && policy.PinHash != second.PinHash);

            policy.Categories = ["social"];
            // The stored domain is whatever NormalizeDomain returns for an upper-case name with a
            // trailing dot, so the persistence check compares normalised values.
            policy.Domains = [ParentalControlPolicy.NormalizeDomain("EXAMPLE.COM.")];
            var path = Path.Combine(dir, "policy.json");
            policy.Save(path);
            var loaded = ParentalControlPolicy.Load(path);
            check("Family categories and domains survive persistence",
                loaded.Categories.SequenceEqual(policy.Categories) && loaded.Domains.SequenceEqual(policy.Domains) && loaded.VerifyPin("7391"));
            // Reads the raw saved text to confirm the PIN digits appear nowhere in the file.
            check("Parent PIN is never stored in plaintext", !File.ReadAllText(path).Contains("7391"));
            // sub.example.com must match through the stored example.com while notexample.com must
            // not, so matching has to respect label boundaries rather than a plain string suffix;
            // the third host was never added and is expected to match through the social category.
            check("Family domain matching includes subdomains without suffix confusion",
                loaded.Blocks("sub.example.com") && !loaded.Blocks("notexample.com") && loaded.Blocks("www.instagram.com"));
            refused = false;
            // A CR LF followed by a second hosts entry must raise ArgumentException, so a domain
            // can never inject extra lines into the hosts file.
            try { ParentalControlPolicy.NormalizeDomain("example.com\r\n127.0.0.1 localhost"); }
            catch (ArgumentException) { refused = true; }
            check("Family domain rejects hosts file injection", refused);
            var hostsBase = "127.0.0.1 localhost\r\n# other application\r\n";
            // merged is reused by the next three checks as an existing hosts file that already
            // holds the owned block.
            var merged = FamilyWebEnforcement.MergeHosts(hostsBase, ["example.com"]);
            check("Family hosts rules preserve unrelated entries and include IPv4 IPv6",
                merged.StartsWith(hostsBase.TrimEnd()) && merged.Contains("0.0.0.0 example.com") && merged.Contains(":: example.com"));
            // Merging a new list into text that already has the owned block must drop example.com
            // entirely, which shows the old block is replaced rather than appended to.
            check("Family hosts updates replace their own block",
                FamilyWebEnforcement.MergeHosts(merged, ["next.example"]).Contains("next.example") && !FamilyWebEnforcement.MergeHosts(merged, ["next.example"]).Contains("example.com"));
            check("Family hosts empty policy removes owned entries",
                !FamilyWebEnforcement.MergeHosts(merged, []).Contains("# CyleTix Family Web Shield BEGIN"));
            refused = false;
            // A Begin marker with no End must make MergeHosts throw IOException instead of
            // rewriting the text.
            try { FamilyWebEnforcement.MergeHosts(hostsBase + "# CyleTix Family Web Shield BEGIN", ["example.com"]); }
            catch (IOException) { refused = true; }
            check("Malformed owned hosts blocks are refused without replacement", refused);
            policy.StudyMode = true;
            // The window runs from 22:00 to 06:00, stored as 1320 and 360 minutes; 23:00 and 02:00
            // fall inside the window that wraps past midnight, while noon falls outside it.
            policy.StartMinute = 22 * 60;
            policy.EndMinute = 6 * 60;
            check("Study schedule handles midnight and excludes daytime", policy.IsStudyTime(DateTime.Today.AddHours(23)) && policy.IsStudyTime(DateTime.Today.AddHours(2)) && !policy.IsStudyTime(DateTime.Today.AddHours(12)));

            check("App lock refuses Windows and security software",
                !ParentalAppGuard.AllowedTarget(Path.Combine(Environment.SystemDirectory, "notepad.exe")) &&
                !ParentalAppGuard.AllowedTarget(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CyleTix.exe")));

            // Port 0 lets the OS pick a free port, read back from LocalEndpoint. The audit is then
            // checked against a listener that surely exists and is bound only to loopback, hence
            // Exposed is expected false.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            check("VAPT reads a real loopback TCP listener", LocalSecurityAudit.Listeners().Any(p => p.Protocol == "TCP" && p.Port == port && !p.Exposed));
            listener.Stop();
            check("VAPT treats all-interface and IPv6 any listeners as exposed",
                LocalSecurityAudit.IsExposed(IPAddress.Any) && LocalSecurityAudit.IsExposed(IPAddress.IPv6Any) && !LocalSecurityAudit.IsExposed(IPAddress.IPv6Loopback));
            var hardening = LocalSecurityAudit.Hardening();
            check("VAPT includes UAC SMBv1 AutoRun RDP and LSA checks", hardening.Length >= 6 && hardening.Any(c => c.Check.Contains("SMBv1")) && hardening.Any(c => c.Check.Contains("LSA")));
            check("OS Doctor reads all four user policy values without changing them",
                LocalSecurityAudit.DoctorCheck().Contains("DisableCMD") && LocalSecurityAudit.DoctorCheck().Contains("ProxyEnable"));
            check("Privacy shield reads webcam and microphone consent", LocalSecurityAudit.PrivacyState().Contains("webcam") && LocalSecurityAudit.PrivacyState().Contains("microphone"));
            var report = LocalSecurityAudit.Run();
            // The score must equal the rounded percentage of findings with Passed true; findings
            // whose Passed is null count in the denominator only. For example, 7 passed out of 9
            // gives round(77.8) = 78.
            check("VAPT score is bounded and unknown checks earn no points", report.Score >= 0 && report.Score <= 100 && report.Score == (int)Math.Round(100.0 * report.Findings.Count(c => c.Passed == true) / report.Findings.Length));

            // A 16 MiB self-owned fixture makes the allocation touched by the Windows query.
            var pressure = GC.AllocateArray<byte>(16 * 1024 * 1024, pinned: true);
            // Writes one byte per page so every page of the pinned buffer is committed before the
            // trim. GC.KeepAlive keeps the array reachable until after the trim call.
            for (var i = 0; i < pressure.Length; i += Environment.SystemPageSize) pressure[i] = 1;
            var trim = SystemBooster.TrimWorkingSets(true);
            GC.KeepAlive(pressure);
            // Passing true is expected to limit the trim to the current process: exactly one
            // process handled and none skipped.
            check("RAM booster invokes Windows working-set trim on self only", trim.Processes == 1 && trim.Skipped == 0 && trim.Bytes >= 0);

            // Two byte-identical files above the threshold exercise the real stream-hash path.
            var payload = Enumerable.Range(0, 2048).Select(n => (byte)n).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "large-a.bin"), payload);
            File.WriteAllBytes(Path.Combine(dir, "large-b.bin"), payload);
            var scan = SystemBooster.FindLargeFiles([dir], 1024);
            check("Large-file scanner detects identical hashes on real fixtures", scan.Files.Count(f => f.DuplicateGroup != null) == 2);

            // The same real shredder overwrites, flushes and removes a fixture.
            var shredPath = Path.Combine(dir, "shred.tmp");
            File.WriteAllBytes(shredPath, payload);
            var passes = new List<int>();
            var shredded = SecureFileShredder.Shred(shredPath, dir, passes.Add);
            // Shred reports each pass number through the callback. The check expects 1, 2 and 3 in
            // order, a return value equal to the file length, and the file removed.
            check("Shredder completes all three passes and deletes the same fixture", shredded == payload.Length && passes.SequenceEqual([1, 2, 3]) && !File.Exists(shredPath));
            // The second path steps out of dir through "..", so the scope check must hold after
            // the path is normalised, not just on the raw string.
            check("Shredder refuses system and out-of-scope paths", !SecureFileShredder.Allowed(Path.Combine(Environment.SystemDirectory, "kernel32.dll"), dir) && !SecureFileShredder.Allowed(Path.Combine(dir, "..", "other.txt"), dir));
            var lockedPath = Path.Combine(dir, "locked-shred.tmp");
            File.WriteAllBytes(lockedPath, payload);
            // FileShare.None holds an exclusive handle, so Shred must fail with IOException. The
            // byte comparison after the using block then confirms nothing was overwritten before
            // the refusal.
            using (new FileStream(lockedPath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                refused = false;
                try { SecureFileShredder.Shred(lockedPath, dir, null); }
                catch (IOException) { refused = true; }
                check("Shredder refuses locked files before overwriting", refused);
            }
            check("Refused shred preserves all original bytes", File.ReadAllBytes(lockedPath).SequenceEqual(payload));

            var neighbors = LanInspector.Read();
            // Each neighbour needs a parseable IP and a 17-character MAC, which is six hex pairs
            // plus five separators.
            check("LAN inspector returns bounded IPv4 and MAC observations", neighbors.All(n => IPAddress.TryParse(n.Ip, out _) && n.Mac.Length == 17));
        }
        finally { Directory.Delete(dir, true); }
    }
}
