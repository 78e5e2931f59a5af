/*
 * Enterprise agent routines that keep their state as files under a caller-supplied directory, each
 * written through EnterpriseAgent.Atomic. A patch audit re-runs a PowerShell collector only when
 * its cached result is stale, and it uploads the cached or fresh result on every cycle. A
 * telemetry cycle first replays any pending batch, then runs a quick scan and reports only
 * findings not already recorded. Signed workspace and policy data are checked and mapped to
 * per-setting receipts, with the policy cache refusing rollbacks. Offline licences can be
 * requested and verified from the command line, and a relay downloads hash-named files into a
 * bounded cache and serves them back over HTTP after hashing them again.
 */
using System.Runtime;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Collections.Concurrent;
using Microsoft.Win32;
using CyleTix.EnterpriseAgent;
namespace CyleTix.EnterpriseSlice;

internal static class EnterpriseFleetAudit
{
    // Cached posture must not mask regressions from patching, firewall,
    // BitLocker, or disk-space changes between longer audit intervals.
    internal static bool Due(JsonNode previous, DateTimeOffset now)
    {
        // A missing file, a missing key or an unparsable timestamp all make the audit due.
        var raw = previous?["observed_utc"]?.GetValue<string>();
        // A timestamp more than five minutes ahead of now is treated as bad data and forces a
        // refresh, so a skewed record cannot suppress audits.
        if (raw is null || !DateTimeOffset.TryParse(raw, out var observed) || observed > now.AddMinutes(5))
            return true;
        // An unavailable result is retried after five minutes, and any other result after six
        // hours. For example, a result observed at 10:00 with a normal status is not due again
        // until 16:00.
        return now - observed >= (previous?["assessment_status"]?.GetValue<string>() == "unavailable"
            ? TimeSpan.FromMinutes(5) : TimeSpan.FromHours(6));
    }

    internal static async Task Cycle(
        string state,
        Func<string, JsonNode, string, Task> upload)
    {
        var path = Path.Combine(state, "fleet-patches.json");
        // When there is no file, previous stays null, and Due returns true for null.
        JsonNode previous = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))! : null;
        if (Due(previous, DateTimeOffset.UtcNow))
        {
            try
            {
                // The script's standard output must be JSON, and it replaces the cached record
                // completely.
                var output = await EnterpriseAgent.PowerShellFile(
                    Path.Combine(AppContext.BaseDirectory, "Collect-EnterpriseAssessment.ps1"),
                    "-Kind", "patches");
                previous = JsonNode.Parse(output)!;
            }
            catch (Exception ex) when (ex is System.IO.IOException or OperationCanceledException)
            {
                // Missing/denied OS cmdlets are an observed assessment state,
                // not telemetry failure; record and send it in this same cycle.
                previous = new JsonObject
                {
                    ["observed_utc"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["assessment_status"] = "unavailable",
                    ["reason"] = ex.GetType().Name,
                    ["missing_patches"] = "unknown"
                };
            }
            // The record is written only when it was refreshed, so a cached record keeps its
            // original observed_utc and its staleness keeps growing.
            EnterpriseAgent.Atomic(path, previous.ToJsonString());
        }
        // This runs even when no audit was due, which resends the cached record. Exceptions other
        // than the two caught above, such as a JSON parse failure, end the cycle before this
        // upload.
        await upload("patches", previous, "measured");
    }
}
internal static class EnterpriseFleetTelemetry
{
    internal static async Task Cycle(
        string state,
        Func<object, Task<JsonNode>> call)
    {
        var policyPath = Path.Combine(state, "telemetry-policy.json");
        var pending = Path.Combine(state, "telemetry-pending.json");
        var knownFile = Path.Combine(state, "telemetry-observed.json");
        // Without a policy file, telemetry is off and nothing is scanned.
        if (!File.Exists(policyPath))
            return;
        // The file is checked before it is parsed. If the check throws, the cycle stops here.
        EnterpriseRoamingGuard.AssertAdminProvisionedFile(policyPath);
        JsonNode policy = JsonNode.Parse(File.ReadAllText(policyPath))!;
        // Only an explicit JSON true enables the cycle. A missing key returns.
        if (policy["enabled"]?.GetValue<bool>() != true)
            return;
        // Persist each exact delivery before transport. Retrying that
        // same object is idempotent, while every successful report contains only
        // freshly observed detections and no suspect file bytes.
        if (File.Exists(pending))
        {
            // If this call throws, the pending file stays and no new scan runs, so the next cycle
            // resends the same request with the same batch_id.
            var batch = JsonNode.Parse(File.ReadAllText(pending))!;
            await call(batch["request"]!);
            // The known set is updated before the pending file is deleted. A crash between the two
            // steps only causes this same batch to be replayed.
            EnterpriseAgent.Atomic(knownFile, batch["observed"]!.ToJsonString());
            File.Delete(pending);
        }
        // The scan is run on the thread pool, and findings are requested explicitly.
        var detections = await Task.Run(() => CyleTix.ModernUI.Engine.EnterpriseResponseHandlers.Execute(
            "scan.quick", new JsonObject { ["include_findings"] = true }, policy));
        var events = new JsonArray();
        // The stored keys are hashes, compared with ordinal rules.
        var known = File.Exists(knownFile)
            ? JsonNode.Parse(File.ReadAllText(knownFile))!.AsArray().Select(v => v!.GetValue<string>()).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        var observed = new JsonArray();
        foreach (var finding in detections["findings"]!.AsArray())
        {
            // A scheduled scan has no process identity, so pid is zero; the
            // file name plus hash is the stable key deduplicated across cycles
            // without local suspect storage.
            var hash = EnterpriseAgent.Hash(finding!["name"]!.GetValue<string>() + "\n" +
                                            finding["sha256"]!.GetValue<string>());
            // Every current finding is recorded, including ones already known. The stored set is
            // replaced rather than merged, so a detection that disappears for one cycle and then
            // returns is reported again.
            observed.Add(hash);
            if (known.Contains(hash))
                continue;
            // Scan findings have no process, so the process IDs are zero. Severity is fixed at
            // High, and the technique list is empty.
            events.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["kind"] = "detection", ["pid"] = 0, ["parent_pid"] = 0,
                ["image"] = finding["name"]!.DeepClone(), ["sha256"] = finding["sha256"]!.DeepClone(), ["severity"] = "High",
                ["techniques"] = new JsonArray()
            });
        }
        // Recurring detection freshness is deliberately kept separate
        // from the security event stream: "coverage current" must not imply
        // a clean event backlog.
        EnterpriseAgent.Atomic(Path.Combine(state, "continuous-detection-status.json"),
            new JsonObject
            {
                ["observed_utc"] = DateTimeOffset.UtcNow.ToString("O"),
                ["files_scanned"] = detections["files_scanned"]!.DeepClone(),
                ["detections"] = observed.Count,
                ["new_reports"] = events.Count,
                ["scope"] = "bounded recurring signed-definition scan of administrator-approved roots; no process/network attribution"
            }.ToJsonString());
        // With nothing new, only the observed set is stored and no request is sent.
        if (events.Count == 0)
        {
            EnterpriseAgent.Atomic(knownFile, observed.ToJsonString());
            return;
        }
        var request = new JsonObject { ["action"] = "telemetry.ingest", ["batch_id"] = Guid.NewGuid().ToString("N"), ["events"] = events };
        // The exact request and its observed set are saved before sending. If the call below
        // fails, the known file is untouched and the next cycle replays this batch.
        EnterpriseAgent.Atomic(pending, new JsonObject { ["request"] = request.DeepClone(), ["observed"] = observed.DeepClone() }.ToJsonString());
        await call(request);
        EnterpriseAgent.Atomic(knownFile, observed.ToJsonString());
        File.Delete(pending);
    }
}

internal static class EnterpriseGroupPolicy
{
    internal static Dictionary<string, string> Apply(JsonNode signedWorkspace, string state)
    {
        // The workspace must contain group_policy, and its policy member must be a JSON object,
        // otherwise AsObject throws.
        var policy = (signedWorkspace["group_policy"] ?? throw new InvalidDataException("Signed inherited policy missing"))["policy"]!.AsObject();
        var usb = policy["usb"]!.GetValue<string>();
        // Only these four USB modes are accepted. Anything else rejects the whole workspace.
        if (usb is not ("audit" or "allow" or "read-only" or "deny")) throw new InvalidDataException("Group USB mode");
        // The group mode deny is passed to the DLP layer as block. The other three modes pass
        // through unchanged, and only the dlp:usb receipt is kept.
        var dlp = EnterpriseDlp.Apply(new JsonObject
        {
            ["pillars"] = new JsonObject(),
            ["dlp"] = new JsonObject { ["usb"] = usb == "deny" ? "block" : usb }
        }, state)["dlp:usb"];
        var result = new Dictionary<string, string>();
        // The usb key takes the DLP receipt, an empty array becomes audit, and any other value is
        // unsupported. For example, {"usb":"deny","apps":[]} gives usb its DLP receipt and apps
        // the value audit.
        foreach (var item in policy)
            result[item.Key] = item.Key == "usb" ? dlp
                : item.Value is JsonArray values && values.Count == 0 ? "audit" : "unsupported";
        return result;
    }
}

internal static class EnterpriseLicensing
{
    /// <summary>
    /// This takes the first 32 hex characters, or 128 bits, of a SHA-256 hash over the machine
    /// name, platform and processor identifier. If the environment variable is unset, the
    /// concatenation treats it as an empty string.
    /// </summary>
    internal static string DeviceFingerprint() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        Environment.MachineName + "|" + Environment.OSVersion.Platform + "|" + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"))))[..32];

    internal static int Run(string[] args)
    {
        // Returns the argument that follows the key. A key that is absent or in last position
        // throws ArgumentException, which the catch below turns into exit code 2.
        string Value(string key)
        {
            var index = Array.IndexOf(args, key);
            if (index < 0 || index + 1 >= args.Length) throw new ArgumentException(key);
            return args[index + 1];
        }
        try
        {
            // An empty args array throws IndexOutOfRangeException here, which also ends with exit
            // code 2.
            if (args[0] == "--license-request")
            {
                // The key file is trimmed before use, so trailing newlines do not change the
                // request.
                var request = CyleTix.OfflineLicensing.PavreqFactory.Create(
                    File.ReadAllText(Value("--key-file")).Trim(), DeviceFingerprint(), "1.0.3", null, "total-security");
                CyleTix.OfflineLicensing.PavreqFactory.Validate(request);
                File.WriteAllText(Value("--out"), CyleTix.OfflineLicensing.CanonicalJson.PavreqJson(request), new UTF8Encoding(false));
                Console.WriteLine(JsonSerializer.Serialize(new { request.RequestId, request.DeviceFingerprint, Mode = "pavreq", Device = Environment.MachineName }));
                return 0;
            }
            // Any first argument other than --license-request selects verification mode.
            var license = CyleTix.OfflineLicensing.CanonicalJson.ParsePavlicEnvelope(File.ReadAllText(Value("--license")));
            var pem = File.ReadAllText(Value("--public-key"));
            // With --wrong-device-test, verification runs against a fixed 32-character fingerprint
            // instead of this machine's.
            var requestedDevice = args.Contains("--wrong-device-test") ? new string('0', 32) : DeviceFingerprint();
            var verdict = CyleTix.OfflineLicensing.OfflineCrypto.VerifyLicence(license, _ => CyleTix.OfflineLicensing.OfflineCrypto.ImportPublicPem(pem), requestedDevice, DateTime.UtcNow, null);
            Console.WriteLine(JsonSerializer.Serialize(new { verdict.Ok, verdict.Reason, Extraction = "device-bound cryptographic verification; installed license cache is not changed" }));
            // The exit code is 0 when the licence is accepted, 3 when it is rejected, and 2 on any
            // exception. Only the exception type name is printed.
            return verdict.Ok ? 0 : 3;
        }
        catch (Exception ex) { Console.Error.WriteLine("LICENSE FAILED: " + ex.GetType().Name); return 2; }
    }
}

internal static class EnterprisePolicyCache
{
    internal static JsonNode Verify(JsonNode envelope, AgentConfig config, long now)
    {
        if (envelope["algorithm"]?.GetValue<string>() != "RSA-SHA256") throw new InvalidDataException("policy algorithm");
        // Payloads over 32 KiB are rejected before the signature work.
        var payloadBytes = Convert.FromBase64String(envelope["payload"]!.GetValue<string>()); if (payloadBytes.Length > 32 * 1024) throw new InvalidDataException("policy size");
        using var key = RSA.Create(); key.ImportFromPem(config.CommandPublicKey.AsSpan());
        // Keys under 3072 bits are refused. The signature is PKCS#1 v1.5 over the raw decoded
        // payload bytes.
        if (key.KeySize < 3072 || !key.VerifyData(payloadBytes, Convert.FromBase64String(envelope["signature"]!.GetValue<string>()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("policy signature");
        var policy = JsonNode.Parse(payloadBytes) ?? throw new InvalidDataException("policy");
        var issued = policy["issued"]!.GetValue<long>(); var expires = policy["expires"]!.GetValue<long>();
        // Besides tenant and device, these checks apply: issued may be at most 30 seconds ahead of
        // now, expires must be after now, the lifetime must be 1 to 604800 seconds, and revision
        // must be non-negative. For example, issued 1800000000 with expires 1800604800 is exactly
        // seven days and is accepted.
        if (policy["tenant"]!.GetValue<string>() != config.Tenant || policy["device"]!.GetValue<string>() != config.Device
            || issued > now + 30 || expires <= now || expires - issued is <= 0 or > 7 * 24 * 3600 || policy["revision"]!.GetValue<int>() < 0)
            throw new InvalidDataException("policy scope or expiry");
        // These calls throw unless pillars and dlp are JSON objects. Callers can therefore
        // enumerate both without further checks.
        policy["pillars"]!.AsObject(); policy["dlp"]!.AsObject(); return policy;
    }

    internal static void Save(string path, JsonNode envelope, AgentConfig config, long now)
    {
        var newPolicy = Verify(envelope, config, now);
        if (File.Exists(path))
        {
            var old = JsonNode.Parse(File.ReadAllText(path))!;
            // The stored policy is verified at its own issue time, so an expired cache still
            // serves as the rollback baseline, but it must still carry a valid signature. A
            // corrupt cache makes Save throw.
            var oldPolicy = Verify(old, config, JsonNode.Parse(Convert.FromBase64String(old["payload"]!.GetValue<string>()))!["issued"]!.GetValue<long>());
            // An equal revision and issue time are allowed. A lower value for either one is
            // refused.
            if (newPolicy["revision"]!.GetValue<int>() < oldPolicy["revision"]!.GetValue<int>() || newPolicy["issued"]!.GetValue<long>() < oldPolicy["issued"]!.GetValue<long>())
                throw new InvalidDataException("policy rollback");
        }
        // The signed envelope is stored rather than the decoded policy, so it can be verified
        // again when read.
        EnterpriseAgent.Atomic(path, envelope.ToJsonString());
    }

    internal static Dictionary<string, string> Receipts(JsonNode policy)
    {
        // Every pillar and DLP key is answered as unsupported. The pillar: and dlp: prefixes keep
        // keys with the same name in both sections apart.
        static string Unsupported(string _) => "unsupported"; return policy["pillars"]!.AsObject().Select(p => "pillar:" + p.Key).Concat(policy["dlp"]!.AsObject().Select(p => "dlp:" + p.Key)).ToDictionary(p => p, Unsupported);
    }

    internal static int SelfTest(string output)
    {
        // Exercises verify/save/rollback with a throwaway key pair so the
        // deployed private signing key never has to run on a machine.
        using var rsa = RSA.Create(3072);
        // The fixture device is 64 'a' characters. Its public key is the one generated above,
        // which the envelopes below sign with.
        var cfg = new AgentConfig("https://vendor.example/api/enterprise.php", "fixture", "alpha", new string('a', 64), rsa.ExportSubjectPublicKeyInfoPem());
        var checks = 0; void Assert(bool ok) { if (!ok) throw new InvalidDataException("cache assertion"); checks++; }
        // Only the two rejection exception types count as a rejection. Any other exception
        // propagates and fails the self-test.
        void Rejects(Action action) { var rejected = false; try { action(); } catch (Exception ex) when (ex is InvalidDataException or CryptographicException) { rejected = true; } Assert(rejected); }
        // The defaults give a valid seven-day envelope with revision 1 for tenant alpha.
        JsonNode Envelope(int revision = 1, string tenant = "alpha", string? device = null, long issued = 1800000000, long expires = 1800604800)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new
            {
                tenant,
                device = device ?? cfg.Device,
                revision,
                issued,
                expires,
                pillars = new { file = "requested" },
                dlp = new { usb = "block" }
            });
            return new JsonObject
            {
                ["payload"] = Convert.ToBase64String(bytes),
                ["signature"] = Convert.ToBase64String(rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
                ["algorithm"] = "RSA-SHA256"
            };
        }
        // A unique file name keeps parallel runs from sharing a cache file.
        var path = Path.Combine(output, "cache-selftest-" + Guid.NewGuid().ToString("N") + ".json"); Directory.CreateDirectory(output);
        try
        {
            var first = Envelope();
            Assert(Verify(first, cfg, 1800000000)["revision"]!.GetValue<int>() == 1);
            Rejects(() => Verify(Envelope(1, "beta"), cfg, 1800000000));
            Rejects(() => Verify(Envelope(1, "alpha", new string('b', 64)), cfg, 1800000000));
            // Here now equals expires, and expires must be strictly later than now.
            Rejects(() => Verify(first, cfg, 1800604800));
            // Issued is 31 seconds ahead of now, one more than the allowed 30.
            Rejects(() => Verify(Envelope(1, "alpha", null, 1800000031), cfg, 1800000000));
            // The lifetime is 604801 seconds, one more than seven days.
            Rejects(() => Verify(Envelope(1, "alpha", null, 1800000000, 1800604801), cfg, 1800000000));
            var bad = first.DeepClone();
            // The signature has the right length for a 3072-bit key, 384 bytes, but it was not
            // produced by that key.
            bad["signature"] = Convert.ToBase64String(new byte[384]);
            Rejects(() => Verify(bad, cfg, 1800000000));
            Save(path, Envelope(2), cfg, 1800000000);
            // Saving revision 1 over the stored revision 2 must be refused as a rollback.
            Rejects(() => Save(path, first, cfg, 1800000000));
            Assert(Verify(JsonNode.Parse(File.ReadAllText(path))!, cfg, 1800000000)["revision"]!.GetValue<int>() == 2);
            Assert(Receipts(Verify(first, cfg, 1800000000)).Values.All(v => v == "unsupported"));
            // Ten checks run, so a passing run prints 10.
            Console.WriteLine("POLICY CACHE SELFTEST PASS " + checks);
            return 0;
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }
}

internal static class EnterpriseRelay
{
    internal static string CachePath(string directory, string hash)
    {
        // The name must be exactly 64 hex digits, and it is lowercased so that case variants map
        // to the same file.
        if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("SHA256 required");
        return Path.Combine(Path.GetFullPath(directory), hash.ToLowerInvariant() + ".bin");
    }

    internal static async Task<string> Fetch(HttpClient http, Uri source, string directory, string hash, CancellationToken cancellation)
    {
        // Plain HTTP is allowed only to a literal IP address that PrivateAddress accepts. A host
        // name over HTTP fails the TryParse and is refused.
        if (source.Scheme != "https" && !(source.Scheme == "http" && IPAddress.TryParse(source.Host, out var address) && EnterpriseAgent.PrivateAddress(address)))
            throw new InvalidDataException("HTTPS origin or private LAN HTTP required");
        if (!string.IsNullOrEmpty(source.UserInfo)) throw new InvalidDataException("URL credentials denied");
        Directory.CreateDirectory(directory);
        var final = CachePath(directory, hash);
        // An existing file counts as a cache hit only if it still hashes to the expected value.
        // Otherwise it is downloaded again and overwritten.
        if (File.Exists(final) && await Matches(final, hash, cancellation)) return final;
        // The quota is 1792 MiB, or 1,879,048,192 bytes, summed over .bin files only. It is
        // checked before each download, so one download may take the cache past it.
        if (new DirectoryInfo(directory).EnumerateFiles("*.bin").Sum(file => file.Length) > 1792L * 1048576L) throw new IOException("relay cache quota");
        // The temporary name is unique per call, and CreateNew fails if it already exists, so
        // concurrent fetches of one hash do not share a file.
        var temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            // The declared length is checked first. The loop below still counts bytes, because the
            // header may be absent or wrong.
            if (response.Content.Headers.ContentLength > 256 * 1024 * 1024L) throw new InvalidDataException("relay size");
            await using var input = await response.Content.ReadAsStreamAsync(cancellation);
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[65536]; long size = 0; int read;
                while ((read = await input.ReadAsync(buffer, cancellation)) != 0)
                {
                    // The limit is 256 MiB, or 268,435,456 bytes, counted as the bytes arrive.
                    size += read; if (size > 256 * 1024 * 1024L) throw new InvalidDataException("relay size");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                }
            }
            // The hash is verified before the move, so the final name never receives unverified
            // bytes from this path.
            if (!await Matches(temp, hash, cancellation)) throw new CryptographicException("relay hash");
            // An existing final file is replaced. The finally block removes the temporary file
            // whenever this move is not reached.
            File.Move(temp, final, true); return final;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Serves the verified cache to LAN agents at GET /&lt;sha256&gt;. Each file is hashed again
    /// before it is sent, so bytes changed since caching get 409 instead of being served; an
    /// unknown or malformed path gets 404.
    /// </summary>
    internal static Task Serve(string host, int port, string cacheDirectory, CancellationToken cancellation) =>
        EnterpriseDefinitionRelay.Listen(host, port, async context =>
        {
            // This is the request path with its leading slashes removed.
            var hash = context.Request.Url!.AbsolutePath.TrimStart('/');
            // The format checks run before CachePath, which would otherwise throw on a malformed
            // name.
            if (context.Request.HttpMethod != "GET" || context.Request.Url.Query.Length != 0 || hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)) || !File.Exists(CachePath(cacheDirectory, hash)))
            { context.Response.StatusCode = 404; return; }
            var path = CachePath(cacheDirectory, hash);
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The file is hashed on every request, so the whole file is read twice per request.
            var digest = await SHA256.HashDataAsync(file, cancellation);
            if (!Convert.ToHexString(digest).Equals(hash, StringComparison.OrdinalIgnoreCase)) { context.Response.StatusCode = 409; return; }
            // The file is rewound after hashing, so the full file is sent.
            file.Position = 0;
            context.Response.ContentLength64 = file.Length;
            await file.CopyToAsync(context.Response.OutputStream, cancellation);
        }, cancellation);

    private static async Task<bool> Matches(string path, string hash, CancellationToken cancellation)
    {
        await using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream, cancellation);
        // ToHexString produces uppercase, so the comparison ignores case to accept lowercase hash
        // names.
        return Convert.ToHexString(digest).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }
}
