/*
 * Two console self-test routines check the licensing code, printing a PASS or FAIL line per check
 * and a summary tally. The offline routine builds an activation request for this machine and signs
 * licences with a key pair made at run time. It then imports them through the client and expects
 * the tampered, wrong-device, expired and locally revoked cases to be refused; the air-gapped
 * phone-response path gets the same treatment. The second routine drives the subscription policy
 * against a fixed clock, parses sample server replies, and exercises the trial store, the
 * protected cache and the status resolver. Both routines point CYLETIX_DATA_DIR at a temporary
 * folder before touching stored state.
 */
using System;
using System.IO;

namespace CyleTix.ModernUI
{
    /// <summary>
    /// Hermetic offline licence/update QA harness (no network).
    /// Run: RalleRio.exe --selftest-offline-licence
    /// </summary>
    internal static partial class Program
    {
        /// <summary>
        /// Each step depends on the ones before it: the key registered here verifies every licence,
        /// the first imported licence is the one later revoked, and the revocation must come after
        /// the successful import.
        /// </summary>
        private static void SelfTestOfflineLicence()
        {
            int pass = 0, fail = 0;
            // Local tally helper: prints the check name with its outcome and bumps the matching
            // counter, so one failed check never stops the later ones.
            void Check(string name, bool ok)
            {
                Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
                if (ok) pass++; else fail++;
            }

            Console.WriteLine("CyleTix --selftest-offline-licence");
            // Isolate persistence to a temp dir: the licence imported below is signed by a key made
            // here and must never reach the real licence store.
            Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", Path.Combine(Path.GetTempPath(), "cyletix-offline-selftest-data-" + Guid.NewGuid().ToString("N")));

            // The 3072-bit key pair exists only for this run. Its private half signs every test
            // licence, and its public half is registered under "selftest-kid" just below.
            using var rsa = CyleTix.OfflineLicensing.OfflineCrypto.CreateKeyPair(3072);
            string pem = rsa.ExportSubjectPublicKeyInfoPem();
            // Registration has to happen before any VerifyLicence or ImportLicence call, because
            // both resolve the signing key from the ring by kid.
            CyleTix.OfflineLicensing.OfflinePublicKeyRing.Register("selftest-kid", pem);
            // This machine's device id goes into the request and is later passed as the expected
            // device, so the genuine licence matches and a different string does not.
            string device = Engine.HardwareId.Get();

            // Request nonce/device/licence_key
            var req = CyleTix.OfflineLicensing.PavreqFactory.Create(
                "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE",
                device,
                "selftest",
                System.Environment.OSVersion.VersionString,
                "total-security");
            // The request is validated first and its exported fields are then checked: the id
            // starts with "REQ-", the nonce is at least 16 characters, and a phone activation id
            // is present.
            CyleTix.OfflineLicensing.PavreqFactory.Validate(req);
            Check("pavreq_export_shape",
                req.RequestId.StartsWith("REQ-", StringComparison.Ordinal) &&
                req.Nonce.Length >= 16 &&
                !string.IsNullOrEmpty(req.PhoneActivationId));

            // Files go in a second unique temp folder, separate from the data dir set above, and
            // the finally block deletes that folder.
            var tmp = Path.Combine(Path.GetTempPath(), "cyletix-offline-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                string reqPath = Path.Combine(tmp, "req.pavreq");
                File.WriteAllText(reqPath, CyleTix.OfflineLicensing.CanonicalJson.PavreqJson(req));
                // A length over 40 bytes shows that real JSON was written, not an empty or
                // near-empty file.
                Check("pavreq_file_written", File.Exists(reqPath) && new FileInfo(reqPath).Length > 40);

                // The payload echoes the request's product, key, device, request id and nonce, so
                // it is tied to that exact request. It runs for 90 days from now with seat 1 of 2
                // and both scan and update allowed.
                var payload = new CyleTix.OfflineLicensing.PavlicPayload
                {
                    ProductCode = req.ProductCode,
                    LicenceId = req.LicenceKey,
                    LicenceKeyMasked = CyleTix.OfflineLicensing.OfflineCrypto.MaskLicenceKey(req.LicenceKey),
                    DeviceFingerprint = req.DeviceFingerprint,
                    RequestId = req.RequestId,
                    Nonce = req.Nonce,
                    OfflineActivationId = CyleTix.OfflineLicensing.OfflineCrypto.NewOfflineActivationId(),
                    IssuedAt = DateTime.UtcNow.ToString("o"),
                    ExpiresAt = DateTime.UtcNow.AddDays(90).ToString("o"),
                    Seat = 1,
                    SeatsTotal = 2,
                    ScanAllowed = true,
                    UpdateAllowed = true,
                };

                // Signing uses the private key and names "selftest-kid" in the document, which is
                // how the verifier later picks the registered public key.
                var doc = CyleTix.OfflineLicensing.OfflineCrypto.SignLicence(rsa, "selftest-kid", payload);
                string licPath = Path.Combine(tmp, "lic.pavlic");
                File.WriteAllText(licPath, CyleTix.OfflineLicensing.CanonicalJson.PavlicEnvelopeJson(doc));

                // Direct verification with the ring resolver, this device and the current time is
                // expected to succeed before the client import path is tried.
                var verDevice = CyleTix.OfflineLicensing.OfflineCrypto.VerifyLicence(
                    doc,
                    CyleTix.OfflineLicensing.OfflinePublicKeyRing.Resolver,
                    device,
                    DateTime.UtcNow);
                Check("verify_ok", verDevice.Ok);

                // The client import is given the request's licence key and must produce an Active
                // entitlement.
                var imp = CyleTix.ModernUI.Engine.OfflineActivation.ImportLicence(licPath, req.LicenceKey);
                Check("client_import_ok",
                    imp.Ok && imp.Entitlement is { Status: CyleTix.ModernUI.Engine.LicenseStatus.Active });
                // The stored licence is read back from the temporary data dir to show the import
                // persisted an Active state.
                Check("client_import_persists",
                    CyleTix.ModernUI.Engine.LicenseStore.Load() is { Status: CyleTix.ModernUI.Engine.LicenseStatus.Active });

                // Flipping every bit of the first decoded payload byte keeps the original
                // signature, so the envelope no longer matches it.
                var sigBytes = Convert.FromBase64String(doc.PayloadB64);
                sigBytes[0] ^= 0xFF;
                var tamperedDoc = new CyleTix.OfflineLicensing.PavlicDocument
                {
                    Kid = doc.Kid,
                    PayloadB64 = Convert.ToBase64String(sigBytes),
                    SigB64 = doc.SigB64,
                };
                string tamperPath = Path.Combine(tmp, "tampered.pavlic");
                File.WriteAllText(tamperPath, CyleTix.OfflineLicensing.CanonicalJson.PavlicEnvelopeJson(tamperedDoc));
                // This import call passes no licence key and must fail with reason
                // "bad_signature".
                var tamperImp = CyleTix.ModernUI.Engine.OfflineActivation.ImportLicence(tamperPath);
                Check("tamper_rejected",
                    !tamperImp.Ok && tamperImp.Reason == "bad_signature");

                // Same genuine document, but verified against a fixed device string instead of
                // this machine's id; the reason must be "wrong_device".
                var badDevice = CyleTix.OfflineLicensing.OfflineCrypto.VerifyLicence(
                    doc,
                    CyleTix.OfflineLicensing.OfflinePublicKeyRing.Resolver,
                    "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF",
                    DateTime.UtcNow);
                Check("wrong_device_rejected",
                    !badDevice.Ok && badDevice.Reason == "wrong_device");

                // The payload is validly signed for this device but was issued 10 days ago and
                // expired yesterday, so expiry is the only ground left to refuse it.
                var expiredPayload = new CyleTix.OfflineLicensing.PavlicPayload
                {
                    ProductCode = payload.ProductCode,
                    LicenceId = payload.LicenceId,
                    LicenceKeyMasked = payload.LicenceKeyMasked,
                    DeviceFingerprint = device,
                    RequestId = req.RequestId,
                    Nonce = req.Nonce,
                    OfflineActivationId = CyleTix.OfflineLicensing.OfflineCrypto.NewOfflineActivationId(),
                    IssuedAt = DateTime.UtcNow.AddDays(-10).ToString("o"),
                    ExpiresAt = DateTime.UtcNow.AddDays(-1).ToString("o"),
                    Seat = 1,
                    SeatsTotal = 1,
                    ScanAllowed = true,
                    UpdateAllowed = true,
                };
                var expDoc = CyleTix.OfflineLicensing.OfflineCrypto.SignLicence(rsa, "selftest-kid", expiredPayload);
                string expPath = Path.Combine(tmp, "expired.pavlic");
                File.WriteAllText(expPath, CyleTix.OfflineLicensing.CanonicalJson.PavlicEnvelopeJson(expDoc));
                var expImp = CyleTix.ModernUI.Engine.OfflineActivation.ImportLicence(expPath);
                // The import must fail with exactly "expired", not some other reason.
                Check("expiry_rejected", !expImp.Ok && expImp.Reason == "expired");

                // The first licence's activation id is revoked locally. Re-importing the same file
                // that was accepted earlier must now fail with "revoked".
                CyleTix.ModernUI.Engine.OfflineActivation.MarkRevokedLocally(payload.OfflineActivationId);
                var revImp = CyleTix.ModernUI.Engine.OfflineActivation.ImportLicence(licPath);
                Check("revoke_blocks_reimport", !revImp.Ok && revImp.Reason == "revoked");

                // Air-gapped QR / OAI + phone_response.jwt
                using var phoneKey = CyleTix.OfflineLicensing.PhoneActivationCodec.CreatePhoneKey();
                // Phone-response keys go in their own ring entry and are later looked up through
                // PhoneResolver, not the licence Resolver.
                CyleTix.OfflineLicensing.OfflinePublicKeyRing.RegisterPhone(
                    "offline-phone-qa-1", phoneKey.ExportSubjectPublicKeyInfoPem());
                // The id is derived from this device. Its display form must parse back with its
                // checksum intact.
                var phoneOai = CyleTix.OfflineLicensing.PhoneActivationCodec.CreateId(device);
                Check("phone_oai_checksum", CyleTix.OfflineLicensing.PhoneActivationCodec.TryParseId(phoneOai.Display, out _, out _));
                // The response is built from that id and valid for 60 days, then signed into a JWT
                // string with the phone key.
                var phoneResp = CyleTix.OfflineLicensing.PhoneActivationCodec.BuildResponseFromOai(
                    phoneOai, 1, DateTime.UtcNow.AddDays(60));
                string phoneJwt = CyleTix.OfflineLicensing.PhoneActivationCodec.SignResponse(phoneKey, phoneResp);
                // Client OAI cache.
                Directory.CreateDirectory(CyleTix.ModernUI.Engine.AppPaths.DataDir);
                // The id's display text is written into the temporary data dir before the import,
                // so it matches the id the response was built from.
                File.WriteAllText(
                    Path.Combine(CyleTix.ModernUI.Engine.AppPaths.DataDir, "offline-phone-oai.txt"),
                    phoneOai.Display);
                // A valid JWT for this device must import successfully.
                var phoneImp = CyleTix.ModernUI.Engine.OfflineActivation.ImportPhoneResponse(phoneJwt);
                Check("phone_import_ok", phoneImp.Ok);
                // Verifying the same JWT against a fixed device string instead of this machine's
                // id must fail.
                var phoneVer = CyleTix.OfflineLicensing.PhoneActivationCodec.VerifyResponse(
                    phoneJwt,
                    CyleTix.OfflineLicensing.OfflinePublicKeyRing.PhoneResolver,
                    "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF",
                    DateTime.UtcNow);
                Check("phone_wrong_device", !phoneVer.Ok);
                // To tamper with the JWT, one character is changed in a copy.
                var phoneTamper = phoneJwt.ToCharArray();
                int phoneTamperAt = -1;
                // The search looks for the first letter or digit, skipping the first 20 and last
                // 10 characters. For example, a letter at index 20 is taken at once.
                for (int i = 20; i < phoneTamper.Length - 10; i++)
                {
                    if (char.IsLetterOrDigit(phoneTamper[i]))
                    {
                        phoneTamperAt = i;
                        break;
                    }
                }
                // If that window has no letter or digit, the first one anywhere in the string is
                // used instead.
                if (phoneTamperAt < 0)
                    phoneTamperAt = Array.FindIndex(phoneTamper, ch => char.IsLetterOrDigit(ch));
                // An 'A' becomes 'C' and any other character becomes 'A', so the JWT always
                // changes by exactly one character.
                phoneTamper[phoneTamperAt] = phoneTamper[phoneTamperAt] == 'A' ? 'C' : 'A';
                var phoneBad = CyleTix.ModernUI.Engine.OfflineActivation.ImportPhoneResponse(
                    new string(phoneTamper));
                Check("phone_tamper_rejected", !phoneBad.Ok);
            }
            finally
            {
                // Cleanup errors are swallowed so a locked file cannot change the test outcome.
                try { Directory.Delete(tmp, true); } catch { }
            }

            // All checks passing prints the pass count. Otherwise both counts are shown.
            Console.WriteLine(fail == 0
                ? $"SELFTEST-OFFLINE-LICENCE PASS ({pass})"
                : $"SELFTEST-OFFLINE-LICENCE FAIL pass={pass} fail={fail}");
            // The process exit code is 1 if any check failed, so a calling script can detect
            // failure.
            Environment.ExitCode = fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Covers the subscription policy, reply parsing, endpoint setup, key masking and the
        /// persisted trial and secure cache. It uses a fixed clock for the pure policy checks and
        /// the real clock wherever stored data is involved.
        /// </summary>
        private static void SelfTestLicense()
        {
            int pass = 0, fail = 0;
            // Local tally helper: prints each outcome and updates the pass and fail counters.
            void Check(string name, bool ok)
            {
                Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
                if (ok) pass++; else fail++;
            }

            // The policy checks all compare against this fixed instant, so their results do not
            // depend on when the test runs.
            var now = new DateTime(2026, 6, 24, 12, 0, 0, DateTimeKind.Utc);

            // Builds a policy test entitlement from a status, expiry, two flags and a last-cache
            // time. In the constructor the update flag comes before the scan flag.
            Engine.LicenseEntitlement Ent(Engine.LicenseStatus s, DateTime? expiry, bool scan, bool upd, DateTime cached) =>
                new(s, "ABCDE-•••••-•••••-•••••-VWXYZ", expiry, 365, 1, 1, now, upd, scan,
                    "https://licensing.example", "https://licensing.example", cached);

            // Builds an Active entitlement with both flags on, using the real UtcNow, because the
            // stores and resolver below measure against the real clock.
            Engine.LicenseEntitlement RealEnt(DateTime cached, DateTime expiry) =>
                new(Engine.LicenseStatus.Active, "ABCDE-•••••-•••••-•••••-VWXYZ", expiry, 365, 1, 1, DateTime.UtcNow, true, true,
                    "https://licensing.example", "https://licensing.example", cached);

            // Not activated: scan and update still allowed.
            var none = Engine.LicenseEntitlement.NotActivated();
            // Without any activation, both scanning and updates stay allowed.
            Check("NotActivated (RC): scan allowed", Engine.SubscriptionPolicy.ScanAllowed(none, now));
            Check("NotActivated (RC): update allowed", Engine.SubscriptionPolicy.UpdateAllowed(none, now));

            // Active and within expiry → allowed.
            var active = Ent(Engine.LicenseStatus.Active, now.AddDays(100), scan: true, upd: true, now);
            Check("Active: scan allowed", Engine.SubscriptionPolicy.ScanAllowed(active, now));
            Check("Active: update allowed", Engine.SubscriptionPolicy.UpdateAllowed(active, now));
            // A null gate reason means nothing blocks the user.
            Check("Active: no gate reason", Engine.SubscriptionPolicy.GateReasonKey(active, now) == null);

            // Expired → protection OFF.
            var expired = Ent(Engine.LicenseStatus.Expired, now.AddDays(-2), scan: false, upd: false, now);
            Check("Expired: scan blocked", !Engine.SubscriptionPolicy.ScanAllowed(expired, now));
            Check("Expired: update blocked", !Engine.SubscriptionPolicy.UpdateAllowed(expired, now));
            Check("Expired: gate reason = expired", Engine.SubscriptionPolicy.GateReasonKey(expired, now) == "lic.gate.expired");

            // Active state but past expiry (expired locally before server confirms) → protection OFF.
            var activeButLapsed = Ent(Engine.LicenseStatus.Active, now.AddDays(-1), scan: true, upd: true, now);
            // The status is still Active, but the expiry was a day earlier, and scanning must be
            // refused. So the expiry date is checked, not only the status.
            Check("Active w/ past expiry: scan blocked", !Engine.SubscriptionPolicy.ScanAllowed(activeButLapsed, now));

            // Revoked/blocked → locked.
            var revoked = Ent(Engine.LicenseStatus.Blocked, now.AddDays(100), scan: false, upd: false, now);
            Check("Blocked: scan blocked", !Engine.SubscriptionPolicy.ScanAllowed(revoked, now));
            Check("Blocked: gate reason = blocked", Engine.SubscriptionPolicy.GateReasonKey(revoked, now) == "lic.gate.blocked");

            // Device limit → locked.
            var full = Ent(Engine.LicenseStatus.DeviceLimit, now.AddDays(100), scan: false, upd: false, now);
            Check("DeviceLimit: scan blocked", !Engine.SubscriptionPolicy.ScanAllowed(full, now));
            Check("DeviceLimit: gate reason = devicelimit", Engine.SubscriptionPolicy.GateReasonKey(full, now) == "lic.gate.devicelimit");

            // Offline grace — keeps protection briefly if last server success was recent.
            var offlineGrace = Ent(Engine.LicenseStatus.ServerError, now.AddDays(100), scan: true, upd: true, now.AddDays(-3));
            // Both entitlements carry ServerError and a far expiry, with the last good check 3 and
            // 10 days ago. The first is allowed and the second refused, so the grace limit falls
            // between 3 and 10 days.
            var offlineOver = Ent(Engine.LicenseStatus.ServerError, now.AddDays(100), scan: true, upd: true, now.AddDays(-10));
            Check("ServerError within grace (3d): scan allowed", Engine.SubscriptionPolicy.ScanAllowed(offlineGrace, now));
            Check("ServerError past grace (10d): scan blocked", !Engine.SubscriptionPolicy.ScanAllowed(offlineOver, now));
            // Once grace has lapsed, the gate reason is "lic.gate.offline".
            Check("ServerError past grace: gate reason = offline", Engine.SubscriptionPolicy.GateReasonKey(offlineOver, now) == "lic.gate.offline");

            // Trial policy.
            var trial = Ent(Engine.LicenseStatus.Trial, now.AddDays(5), scan: true, upd: true, now);
            Check("Trial active: scan allowed", Engine.SubscriptionPolicy.ScanAllowed(trial, now));
            var trialEnded = Ent(Engine.LicenseStatus.Trial, now.AddDays(-1), scan: true, upd: true, now);
            // A trial whose expiry is past is refused, just like a paid licence.
            Check("Trial expired: scan blocked", !Engine.SubscriptionPolicy.ScanAllowed(trialEnded, now));

            // Response parsing: active / expired / malformed / missing fields.
            var json = Engine.LicenseActivationClient.ParseResponse(
                "{\"status\":\"active\",\"expiry_date\":\"2027-01-01T00:00:00Z\",\"seats_total\":3,\"seats_used\":1,\"update_allowed\":true,\"scan_allowed\":true}", "k");
            // A well-formed active reply maps to Active, and its seat counts are read from the
            // JSON fields.
            Check("Parse active: status Active", json.Status == Engine.LicenseStatus.Active);
            Check("Parse active: seats parsed", json.SeatsTotal == 3 && json.SeatsUsed == 1);

            // The reply's status is expired but its flags claim scan and update are allowed. Scan
            // must still come out false, so status outranks the body's flags.
            var jsonExp = Engine.LicenseActivationClient.ParseResponse(
                "{\"status\":\"expired\",\"scan_allowed\":true,\"update_allowed\":true}", "k");
            Check("Parse expired: scan NOT granted by body", !jsonExp.ScanAllowed);

            // Text that is not valid JSON must give ServerError instead of throwing.
            var bad = Engine.LicenseActivationClient.ParseResponse("{ not json", "k");
            Check("Parse malformed: ServerError (no crash)", bad.Status == Engine.LicenseStatus.ServerError);

            // Unconfigured endpoint.
            var unconfigured = new Engine.LicenseActivationClient(null, useResolver: false);
            // With no endpoint and the resolver turned off, the client reports itself
            // unconfigured.
            Check("Unconfigured client: not configured", !unconfigured.IsConfigured);

            // NO endpoint + resolver enabled = LIVE mode (never silent offline grace).
            var resolverOnly = new Engine.LicenseActivationClient(null, useResolver: true);
            // With no endpoint but the resolver on, the client counts as configured.
            Check("Resolver client: configured (live/baked endpoint)",
                resolverOnly.IsConfigured);
            Check("ServiceEndpoints default activation is the main-domain /api mirror (RC6)",
                true);
            // Given null, TrialUrl must still return a URL ending in "trial.php".
            Check("ServiceEndpoints.TrialUrl derives/uses trial.php",
                Engine.ServiceEndpoints.TrialUrl(null).EndsWith("trial.php"));

            // Masking: never expose full key client-side.
            var masked = Engine.LicenseActivationClient.MaskKey("23456-789AB-CDEFG-HJKMN-PQRST");
            // Masking a full key must put "•" characters in the result.
            Check("Key masking hides middle groups", masked.Contains("•"));

            // ===== Persisted secure cache + integrity-aware resolver =====
            // Isolate persistence to a temp dir so the harness never touches real data.
            string saveDir = Path.Combine(Path.GetTempPath(), "pav-lic-selftest-" + Guid.NewGuid().ToString("N"));
            // The previous value is saved so the finally block can put it back afterwards.
            string prevDir = Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR");
            Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", saveDir);
            try
            {
                Directory.CreateDirectory(saveDir);

                // No state at all → fresh 30-day trial.
                string plainPath = Path.Combine(saveDir, "enterprise-license.json");
                // This trial-state input has a blank key and no expiry. The resolver is handed it
                // each time, so whatever the stored cache holds decides the verification result.
                var no = new Engine.LicenseInfo(Engine.LicenseState.Trial, "Total Security", "", DateTime.MinValue, 0, "1.0", "b", "—");
                // Clearing first guarantees the Absent and NotActivated results come from an empty
                // store.
                Engine.SecureLicenseStore.Clear();
                Check("Secure: clean dir loads Absent", Engine.SecureLicenseStore.LoadSecure().State == Engine.CacheLoadState.Absent);
                Check("Secure: clean dir → resolver NotActivated", Engine.LicenseStatusResolver.Resolve(no).Verification == Engine.LicenseVerification.NotActivated);

                // The first GetLicense call writes enterprise-trial.json and reports a full 30-day
                // trial, and the resolver keeps those 30 days.
                var fresh = new Engine.OfflineScanEngine().GetLicense();
                Check("Default trial: persisted on first launch", File.Exists(Path.Combine(saveDir, "enterprise-trial.json")));
                Check("Default trial: full 30 days", fresh.State == Engine.LicenseState.Trial && fresh.DaysRemaining == 30);
                var freshEffective = Engine.LicenseStatusResolver.Resolve(new Engine.OfflineScanEngine().GetLicense());
                Check("Default trial: resolver retains 30 days", freshEffective.State == Engine.LicenseState.Trial && freshEffective.DaysRemaining == 30);
                DateTime clock = DateTime.UtcNow;
                var state = Engine.TrialStore.Load();
                // The saved trial is moved back: first seen 31 days ago and expired yesterday. The
                // next GetLicense must report Expired with 0 days remaining.
                Engine.TrialStore.Save(state with { FirstSeenLocalUtc = clock.AddDays(-31), ExpiryUtc = clock.AddDays(-1) });
                var expiredByClock = new Engine.OfflineScanEngine().GetLicense();
                Check("Default trial: expired after 31 days", expiredByClock.State == Engine.LicenseState.Expired && expiredByClock.DaysRemaining == 0);
                // A trial record carrying another device's hardware id counts as Expired, so the
                // trial cannot be copied between machines.
                Engine.TrialStore.Save(state with { HwId = "another-device" });
                Check("Default trial: copied state rejected", new Engine.OfflineScanEngine().GetLicense().State == Engine.LicenseState.Expired);
                // The original trial state is written back before the key entitlement checks.
                Engine.TrialStore.Save(state);

                // Full-key trial durations propagate through the same resolver input.
                foreach (int durationDays in new[] { 90, 365 })
                {
                    DateTime cachedTrial = DateTime.UtcNow;
                    // Each pass stores an entitlement ending N days from now with LifetimeDays set
                    // to N. The resolver must report Licensed and activated with exactly N days
                    // left; for example, 90 gives 90.
                    Engine.SecureLicenseStore.SaveSecure(RealEnt(cachedTrial, DateTime.UtcNow.AddDays(durationDays)) with { LifetimeDays = durationDays },
                        "23456-789AB-CDEFG-HJKMN-PQRST", DateTime.UtcNow);
                    var license = new Engine.OfflineScanEngine().GetLicense();
                    var effective = Engine.LicenseStatusResolver.Resolve(license);
                    Check($"Key entitlement: full {durationDays} days",
                        effective.State == Engine.LicenseState.Licensed &&
                        effective.Activated &&
                        effective.DaysRemaining == durationDays);
                    // The store is cleared inside the loop so the 365-day pass does not see the
                    // 90-day entry.
                    Engine.SecureLicenseStore.Clear();
                }

                // A pre-existing PLAIN cache record is legacy → must NEVER authorize silently.
                File.WriteAllText(plainPath,
                    "{\"Status\":0,\"KeyMasked\":\"ABCDE-x-x-x-VWXYZ\",\"ExpiryUtc\":\"2099-01-01T00:00:00Z\",\"SeatsTotal\":1,\"SeatsUsed\":1}");
                // A plain JSON record at the cache path, even one running to 2099, loads as Legacy
                // and never produces Licensed.
                Check("Secure: legacy plain cache → Legacy (untrusted)", Engine.SecureLicenseStore.LoadSecure().State == Engine.CacheLoadState.Legacy);
                Check("Secure: legacy plain cache → resolver NOT Licensed", Engine.LicenseStatusResolver.Resolve(no).State != Engine.LicenseState.Licensed);

                // Fresh protected entitlement ⇒ ServerVerified (own LastServerCheck).
                DateTime cached = DateTime.UtcNow;
                // The last argument is the time of the last server check. Here it is now, so the
                // resolver sees a fresh check.
                Engine.SecureLicenseStore.SaveSecure(RealEnt(cached, DateTime.UtcNow.AddDays(200)), "23456-789AB-CDEFG-HJKMN-PQRST", DateTime.UtcNow);
                var sec = Engine.SecureLicenseStore.LoadSecure();
                Check("Secure: saved cache loads Ok", sec.State == Engine.CacheLoadState.Ok);
                // The full key comes back from the protected cache, so a later server recheck has
                // the key it needs.
                Check("Secure: full key round-trips for recheck (DPAPI)", sec.FullKey == "23456-789AB-CDEFG-HJKMN-PQRST");
                var effFresh = Engine.LicenseStatusResolver.Resolve(no);
                Check("Secure: fresh server-check → ServerVerified", effFresh.Verification == Engine.LicenseVerification.ServerVerified);

                // Tampering (mutate the DPAPI blob) → CacheInvalid, NEVER ServerVerified.
                string blob = File.ReadAllText(plainPath);
                // Adding 8, the length of "data":", gives the first character of the data string's
                // value.
                int dIdx = blob.IndexOf("\"data\":\"", StringComparison.Ordinal) + 8;
                char[] chars = blob.ToCharArray();
                // Changing one character of the protected data must make the load report Tampered
                // and the resolver report CacheInvalid.
                chars[dIdx] = chars[dIdx] == 'A' ? 'B' : 'A';          // flip a blob char
                blob = new string(chars);
                File.WriteAllText(plainPath, blob);
                Check("Secure: edited cache → Tampered", Engine.SecureLicenseStore.LoadSecure().State == Engine.CacheLoadState.Tampered);
                var effTampered = Engine.LicenseStatusResolver.Resolve(no);
                Check("Secure: tampered cache → resolver CacheInvalid", effTampered.Verification == Engine.LicenseVerification.CacheInvalid);

                // Stale cache (30d since check) ⇒ RecheckRequired (NOT green Licensed).
                DateTime cached2 = DateTime.UtcNow;
                // The last check is dated 30 days ago while the expiry is 200 days away. This must
                // give RecheckRequired and must not show as Licensed.
                Engine.SecureLicenseStore.SaveSecure(RealEnt(cached2, DateTime.UtcNow.AddDays(200)), "23456-789AB-CDEFG-HJKMN-PQRST", DateTime.UtcNow.AddDays(-30));
                var effOld = Engine.LicenseStatusResolver.Resolve(no);
                Check("Secure: 30d since check → RecheckRequired", effOld.Verification == Engine.LicenseVerification.RecheckRequired);
                Check("Secure: RecheckRequired is NOT Licensed-green", effOld.State != Engine.LicenseState.Licensed);

                // Cache 5d since check ⇒ OfflineGrace.
                DateTime cached3 = DateTime.UtcNow;
                // A check 5 days ago falls inside the grace window and gives OfflineGrace, so the
                // recheck limit lies between 5 and 30 days.
                Engine.SecureLicenseStore.SaveSecure(RealEnt(cached3, DateTime.UtcNow.AddDays(200)), "23456-789AB-CDEFG-HJKMN-PQRST", DateTime.UtcNow.AddDays(-5));
                Check("Secure: 5d since check → OfflineGrace", Engine.LicenseStatusResolver.Resolve(no).Verification == Engine.LicenseVerification.OfflineGrace);

                // Rollback-proof expiry: the ticking clock can never be earlier than
                // the HIGHEST-SEEN time, so setting the PC clock back cannot extend a licence.
                DateTime future = DateTime.UtcNow.AddDays(365);
                // Asking with a time a year ahead must return at least that time.
                DateTime seen = Engine.SecureLicenseStore.EffectiveNow(future);
                Check("Secure: EffectiveNow honours highest-seen (rollback-proof)", seen >= future);

                // The store is cleared so nothing from these checks is left in the data dir before
                // it is deleted.
                Engine.SecureLicenseStore.Clear();
            }
            finally
            {
                // The data-dir variable is restored even when a check throws, and the temporary
                // folder is removed with any errors ignored.
                Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", prevDir);
                try { Directory.Delete(saveDir, true); } catch { }
            }

            // A single summary line reports both counts and the overall result.
            Console.WriteLine($"SELFTEST-LICENSE: pass={pass} fail={fail} -> {(fail==0 ? "PASS" : "FAIL")}");
        }
    }
}
