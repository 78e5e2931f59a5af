/*
 * Offline licence activation: keeps a per-device phone activation ID in a data-folder file, writes
 * .pavreq request documents, and turns either a pasted phone response code or a .pavlic file into
 * a LicenseEntitlement saved through LicenseStore. The pending ID file links the steps:
 * GetOrCreatePhoneActivationId and ExportRequest write it, and ImportPhoneResponse reads it back
 * to compare nonces. Both import paths check against a local revocation list that
 * MarkRevokedLocally appends to, and after saving they overwrite a meta file with the activation
 * id, key id and source. Every public method except SuggestPavreqPath and MarkRevokedLocally
 * catches exceptions and returns a result record with Ok false and the exception message.
 */
using System.Security.Cryptography;
using System.Text;
using CyleTix.OfflineLicensing;
using static CyleTix.OfflineLicensing.PhoneActivationCodec;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Offline activation helpers.
/// </summary>
public static class OfflineActivation
{
    /// <summary>
    /// On failure the string fields of these records are empty and Message holds the exception
    /// text.
    /// </summary>
    public sealed record ExportResult(bool Ok, string Path, string RequestId, string PhoneActivationId, string Message);
    public sealed record ImportResult(bool Ok, string Reason, LicenseEntitlement? Entitlement, string Message);
    public sealed record PhoneIdResult(bool Ok, string DisplayId, string MaskedDevice, string Product, string Message);

    /// <summary>
    /// Holds a single Display string plus a newline; readers trim it before parsing.
    /// </summary>
    private static string PendingOaiPath => Path.Combine(AppPaths.DataDir, "offline-phone-oai.txt");

    /// <summary>
    /// A saved ID is reused only if it parses and its device fingerprint equals the current
    /// HardwareId, ignoring case; otherwise a new ID is created and overwrites the file.
    /// productCode only affects a newly created ID, and a reused ID keeps its own product.
    /// </summary>
    public static PhoneIdResult GetOrCreatePhoneActivationId(string? productCode = null)
    {
        try
        {
            if (File.Exists(PendingOaiPath))
            {
                var saved = File.ReadAllText(PendingOaiPath).Trim();
                if (PhoneActivationCodec.TryParseId(saved, out var oai, out _) && oai is not null &&
                    string.Equals(oai.DeviceFingerprintHex, HardwareId.Get(), StringComparison.OrdinalIgnoreCase))
                {
                    return new PhoneIdResult(true, oai.Display, oai.MaskedDevice, oai.ProductCode, "ok");
                }
            }

            var created = PhoneActivationCodec.CreateId(HardwareId.Get(), productCode ?? "total-security");
            Directory.CreateDirectory(AppPaths.DataDir);
            // Overwriting replaces any earlier ID, so a response code issued against the old nonce
            // will later fail the nonce check in ImportPhoneResponse.
            File.WriteAllText(PendingOaiPath, created.Display + Environment.NewLine);
            return new PhoneIdResult(true, created.Display, created.MaskedDevice, created.ProductCode, "ok");
        }
        catch (Exception ex)
        {
            return new PhoneIdResult(false, "", "", "", ex.Message);
        }
    }

    public static ExportResult ExportRequest(string licenceKey, string appVersion, string? destPath = null)
    {
        try
        {
            var phone = GetOrCreatePhoneActivationId();
            PavreqDocument doc;
            // PhoneIdResult carries only strings, so the display ID is parsed again to get the
            // object ToPavreq needs.
            if (phone.Ok && PhoneActivationCodec.TryParseId(phone.DisplayId, out var oai, out _) && oai is not null)
            {
                doc = PhoneActivationCodec.ToPavreq(oai, licenceKey, appVersion, Environment.OSVersion.VersionString);
            }
            else
            {
                // Fallback when no phone ID could be obtained or parsed; the request is built
                // straight from the hardware id.
                doc = PavreqFactory.Create(licenceKey, HardwareId.Get(), appVersion, Environment.OSVersion.VersionString, "total-security");
            }

            // Runs before anything is written, so a document that fails validation throws and
            // leaves no file behind.
            PavreqFactory.Validate(doc);

            var dest = destPath ?? SuggestPavreqPath(doc.RequestId);
            // GetFullPath lets a relative destination still yield a parent directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest))!);
            // UTF-8 without a byte-order mark, ending in a single LF on every platform.
            File.WriteAllText(dest, CanonicalJson.PavreqJson(doc) + "\n", new UTF8Encoding(false));

            // Keeps the pending file in step with the exported request; a fallback request without
            // a phone ID leaves the file untouched.
            if (!string.IsNullOrEmpty(doc.PhoneActivationId))
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllText(PendingOaiPath, doc.PhoneActivationId + Environment.NewLine);
            }

            return new ExportResult(true, dest, doc.RequestId, doc.PhoneActivationId,
                "Activation request saved." + (string.IsNullOrEmpty(doc.PhoneActivationId) ? "" : " Phone ID ready to read to support."));
        }
        catch (Exception ex)
        {
            return new ExportResult(false, "", "", "", ex.Message);
        }
    }

    /// <summary>Paste a response code issued for phone/email activation.</summary>
    public static ImportResult ImportPhoneResponse(string? responseCode, string? fullKeyHint = null)
    {
        try
        {
            // The revocation file is read afresh on each import, so entries added by
            // MarkRevokedLocally take effect immediately.
            var revoked = LoadLocalRevocationSet();
            // Checks the code against the phone key resolver, this machine's hardware id and the
            // current UTC time.
            var v = VerifyResponse(responseCode, OfflinePublicKeyRing.PhoneResolver, HardwareId.Get(), DateTime.UtcNow, revoked);
            if (!v.Ok || v.Payload is null)
            {
                // Unlisted reasons are echoed, so reason "x" yields "Response code could not be
                // verified (x)."
                var msg = v.Reason switch
                {
                    "bad_signature" => "Response code signature invalid (typo or tampered).",
                    "wrong_device" => "Response code is for a different PC.",
                    "expired" => "Licence in response code has expired.",
                    "revoked" => "This activation was revoked.",
                    "unknown_kid" => "Unknown phone issuer key — update CyleTix.",
                    "bad_format" or "bad_prefix" => "Response code format not recognised.",
                    _ => "Response code could not be verified (" + v.Reason + ").",
                };
                return new ImportResult(false, v.Reason, null, msg);
            }

            var p = v.Payload;
            // The nonce is checked only when the pending file exists and parses; otherwise a
            // verified response is accepted on its own.
            if (File.Exists(PendingOaiPath))
            {
                var saved = File.ReadAllText(PendingOaiPath).Trim();
                if (PhoneActivationCodec.TryParseId(saved, out var oai, out _) && oai is not null &&
                    !MemoryExtensions.SequenceEqual<byte>(oai.Nonce.AsSpan(), p.Nonce))
                {
                    return new ImportResult(false, "nonce_mismatch", null,
                        "Response code does not match this PC's Offline Activation ID. Ask support to re-issue for the ID shown here.");
                }
            }

            return PersistFromPhone(p, fullKeyHint);
        }
        catch (Exception ex)
        {
            return new ImportResult(false, "error", null, ex.Message);
        }
    }

    /// <summary>Import a .pavlic file from disk.</summary>
    public static ImportResult ImportLicence(string pavlicPath, string? fullKeyHint = null)
    {
        try
        {
            // A missing file gets its own reason instead of falling through to the generic
            // "error".
            if (!File.Exists(pavlicPath))
            {
                return new ImportResult(false, "missing_file", null, "Licence file not found.");
            }

            // Malformed JSON throws here and is reported by the catch below as reason "error".
            var doc = CanonicalJson.ParsePavlicEnvelope(File.ReadAllText(pavlicPath));
            var revoked = LoadLocalRevocationSet();
            // Uses the general key resolver rather than the phone one used for response codes.
            var v = OfflineCrypto.VerifyLicence(doc, OfflinePublicKeyRing.Resolver, HardwareId.Get(), DateTime.UtcNow, revoked);
            if (!v.Ok || v.Payload is null)
            {
                var msg = v.Reason switch
                {
                    "bad_signature" => "Licence signature invalid (tampered or wrong key).",
                    "wrong_device" => "Licence is bound to a different PC.",
                    "expired" => "Licence has expired.",
                    "revoked" => "Licence activation was revoked.",
                    "unknown_kid" => "Unknown issuer key id — update CyleTix or use a matching licence.",
                    _ => "Licence could not be verified (" + v.Reason + ").",
                };
                return new ImportResult(false, v.Reason, null, msg);
            }

            var p = v.Payload;
            DateTime? expiry = null;
            // RoundtripKind keeps a trailing Z or offset before conversion to UTC; a blank or
            // unparseable value leaves expiry null, shown as "term end".
            if (!string.IsNullOrWhiteSpace(p.ExpiresAt) && DateTime.TryParse(p.ExpiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var exp))
            {
                expiry = exp.ToUniversalTime();
            }

            // Seat counts are clamped to at least 1, so a payload value of 0 becomes 1; a blank
            // masked key is shown as "OFFLINE".
            var entitlement = new LicenseEntitlement(
                LicenseStatus.Active,
                string.IsNullOrEmpty(p.LicenceKeyMasked) ? "OFFLINE" : p.LicenceKeyMasked,
                expiry,
                0,
                Math.Max(1, p.SeatsTotal),
                Math.Max(1, p.Seat),
                DateTime.UtcNow,
                p.UpdateAllowed,
                p.ScanAllowed,
                "https://vendor.example/renew",
                "https://vendor.example",
                DateTime.UtcNow);

            // Defaults to now and uses the licence's issue time only when it parses.
            DateTime lastChecked = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(p.IssuedAt) && DateTime.TryParse(p.IssuedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var iss))
            {
                lastChecked = iss.ToUniversalTime();
            }

            // The optional key hint is trimmed and upper-cased, so " abcd-1234 " is saved as
            // "ABCD-1234"; a blank hint becomes "".
            var keyProvided = string.IsNullOrWhiteSpace(fullKeyHint) ? "" : fullKeyHint.Trim().ToUpperInvariant();
            LicenseStore.Save(entitlement, keyProvided, lastChecked);

            RememberOfflineActivation(p.OfflineActivationId, doc.Kid, pavlicPath);

            // The expiry date is shown in local time as day, abbreviated month and year.
            return new ImportResult(true, "ok", entitlement,
                "Offline licence imported. Valid until " + (expiry?.ToLocalTime().ToString("dd MMM yyyy") ?? "term end") + ".");
        }
        catch (Exception ex)
        {
            return new ImportResult(false, "error", null, ex.Message);
        }
    }

    /// <summary>
    /// Falls back to the data folder when the desktop path is empty or missing; with no request id
    /// the name is a 14-digit UTC timestamp.
    /// </summary>
    public static string SuggestPavreqPath(string requestId)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
        {
            desktop = AppPaths.DataDir;
        }

        var name = string.IsNullOrEmpty(requestId)
            ? DateTime.UtcNow.ToString("yyyyMMddHHmmss")
            : requestId;
        return Path.Combine(desktop, "CyleTix-Activation-Request-" + name + ".pavreq");
    }

    /// <summary>
    /// The licence label is "PHONE-" plus up to four leading characters of the activation id, so
    /// "a1b2c3" gives "PHONE-a1b2"; the seat is always 1 and last-checked is now.
    /// </summary>
    private static ImportResult PersistFromPhone(PhoneActivationCodec.PhoneResponsePayload p, string? fullKeyHint)
    {
        var entitlement = new LicenseEntitlement(
            LicenseStatus.Active,
            "PHONE-" + p.ActivationIdHex[..Math.Min(4, p.ActivationIdHex.Length)],
            p.ExpiresUtc,
            0,
            Math.Max(1, (int)p.SeatsTotal),
            1,
            DateTime.UtcNow,
            p.UpdateAllowed,
            p.ScanAllowed,
            "https://vendor.example/renew",
            "https://vendor.example",
            DateTime.UtcNow);

        var keyProvided = string.IsNullOrWhiteSpace(fullKeyHint) ? "" : fullKeyHint.Trim().ToUpperInvariant();
        LicenseStore.Save(entitlement, keyProvided, DateTime.UtcNow);
        // Phone activations record a fixed key id and the source "phone-response", since there is
        // no file path.
        RememberOfflineActivation(p.ActivationIdHex, "offline-phone-qa-1", "phone-response");

        return new ImportResult(true, "ok", entitlement,
            "Phone/email activation successful. Valid until " + (p.ExpiresUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "term end") + ".");
    }

    private static string RevocationPath => Path.Combine(AppPaths.DataDir, "offline-revoked.txt");
    private static string MetaPath => Path.Combine(AppPaths.DataDir, "offline-activation-meta.txt");

    /// <summary>
    /// Blank lines and lines starting with '#' are skipped and matching ignores case; any read
    /// error is swallowed, giving an empty set.
    /// </summary>
    private static HashSet<string> LoadLocalRevocationSet()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(RevocationPath))
            {
                foreach (var line in File.ReadAllLines(RevocationPath))
                {
                    var t = line.Trim();
                    if (t.Length > 0 && !t.StartsWith('#'))
                    {
                        set.Add(t);
                    }
                }
            }
        }
        catch
        {
        }

        return set;
    }

    /// <summary>
    /// Blank ids are ignored; repeated entries are harmless because the loader collects them into a
    /// set.
    /// </summary>
    public static void MarkRevokedLocally(string offlineActivationId)
    {
        if (string.IsNullOrWhiteSpace(offlineActivationId))
        {
            return;
        }

        Directory.CreateDirectory(AppPaths.DataDir);
        File.AppendAllText(RevocationPath, offlineActivationId.Trim() + Environment.NewLine);
    }

    /// <summary>
    /// Overwrites the meta file, so it only describes the latest import; write errors are swallowed
    /// so an already saved licence still reports success.
    /// </summary>
    private static void RememberOfflineActivation(string activationId, string kid, string sourcePath)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(
                MetaPath,
                $"activation_id={activationId}\n" +
                $"kid={kid}\n" +
                $"source={sourcePath}\n" +
                $"imported_utc={DateTime.UtcNow:o}\n");
        }
        catch
        {
        }
    }
}
