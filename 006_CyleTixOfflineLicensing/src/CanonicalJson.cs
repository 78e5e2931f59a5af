/*
 * Writes the pavreq request, pavlic payload and pavlic envelope as compact UTF-8 JSON with a fixed
 * property order, and reads them back into the three plain classes at the bottom. A write followed
 * by a parse reproduces every field, with null strings coming back as empty strings, or as "1" for
 * SeatHint. PavlicPayloadBytes produces the bytes that OfflineCrypto.SignLicence signs and
 * base64-wraps in the envelope. VerifyLicence checks the signature over those stored bytes before
 * handing them to ParsePayloadBytes. Parsers tolerate missing keys and some alternate key names
 * through GetStr, but malformed JSON or a wrongly typed number or boolean throws.
 */
using System.Text;
using System.Text.Json;

namespace CyleTix.OfflineLicensing;

/// <summary>Canonical compact JSON for offline request and licence documents.</summary>
public static class CanonicalJson
{
    /// <summary>
    /// Without indentation the output contains no whitespace, so the same object always serializes
    /// to the same bytes, which the payload signature relies on at signing time.
    /// </summary>
    private static readonly JsonWriterOptions Compact = new() { Indented = false };

    /// <summary>
    /// Null strings are written as empty rather than omitted, so every key is always present;
    /// SeatHint alone falls back to "1", matching ParsePavreq's default.
    /// </summary>
    public static byte[] PavreqBytes(PavreqDocument d)
    {
        using var ms = new MemoryStream();
        using var w = new Utf8JsonWriter(ms, Compact);
        w.WriteStartObject();
        w.WriteNumber("format_version", d.FormatVersion);
        w.WriteString("kind", d.Kind);
        w.WriteString("product_code", d.ProductCode ?? "");
        w.WriteString("licence_key", d.LicenceKey ?? "");
        w.WriteString("device_fingerprint", d.DeviceFingerprint ?? "");
        w.WriteString("os", d.Os ?? "");
        w.WriteString("app_version", d.AppVersion ?? "");
        w.WriteString("nonce", d.Nonce ?? "");
        w.WriteString("request_id", d.RequestId ?? "");
        w.WriteString("requested_at", d.RequestedAt ?? "");
        w.WriteString("seat_hint", d.SeatHint ?? "1");
        w.WriteString("phone_activation_id", d.PhoneActivationId ?? "");
        w.WriteEndObject();
        // Utf8JsonWriter buffers internally and is disposed only after the return, so without this
        // Flush ToArray would miss the buffered output.
        w.Flush();
        return ms.ToArray();
    }

    public static string PavreqJson(PavreqDocument d) => Encoding.UTF8.GetString(PavreqBytes(d));

    /// <summary>
    /// Key names and order here fix the signed byte form; VerifyLicence verifies the base64 bytes
    /// stored in the envelope rather than re-serializing, so ParsePayloadBytes must keep reading
    /// whatever this writer emitted.
    /// </summary>
    public static byte[] PavlicPayloadBytes(PavlicPayload p)
    {
        using var ms = new MemoryStream();
        using var w = new Utf8JsonWriter(ms, Compact);
        w.WriteStartObject();
        w.WriteNumber("format_version", p.FormatVersion);
        w.WriteString("kind", p.Kind);
        w.WriteString("product_code", p.ProductCode ?? "");
        w.WriteString("licence_id", p.LicenceId ?? "");
        w.WriteString("licence_key_masked", p.LicenceKeyMasked ?? "");
        w.WriteString("device_fingerprint", p.DeviceFingerprint ?? "");
        w.WriteString("request_id", p.RequestId ?? "");
        w.WriteString("nonce", p.Nonce ?? "");
        w.WriteString("offline_activation_id", p.OfflineActivationId ?? "");
        w.WriteNumber("seat", p.Seat);
        w.WriteNumber("seats_total", p.SeatsTotal);
        w.WriteString("issued_at", p.IssuedAt ?? "");
        w.WriteString("expires_at", p.ExpiresAt ?? "");
        w.WriteBoolean("scan_allowed", p.ScanAllowed);
        w.WriteBoolean("update_allowed", p.UpdateAllowed);
        w.WriteEndObject();
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// The envelope carries only base64 text of the payload and its signature; its own bytes are
    /// not signed.
    /// </summary>
    public static byte[] PavlicEnvelopeBytes(PavlicDocument d)
    {
        using var ms = new MemoryStream();
        using var w = new Utf8JsonWriter(ms, Compact);
        w.WriteStartObject();
        w.WriteNumber("format_version", d.FormatVersion);
        w.WriteString("kind", d.Kind);
        w.WriteString("kid", d.Kid ?? "");
        w.WriteString("payload_b64", d.PayloadB64 ?? "");
        w.WriteString("sig_b64", d.SigB64 ?? "");
        w.WriteEndObject();
        w.Flush();
        return ms.ToArray();
    }

    public static string PavlicEnvelopeJson(PavlicDocument d) => Encoding.UTF8.GetString(PavlicEnvelopeBytes(d));

    public static PavreqDocument ParsePavreq(string text)
    {
        // Trim tolerates spaces or blank lines around pasted text; malformed JSON makes Parse
        // throw JsonException.
        using var doc = JsonDocument.Parse(text.Trim());
        var r = doc.RootElement;
        return new PavreqDocument
        {
            FormatVersion = r.TryGetProperty("format_version", out var fv) ? fv.GetInt32() : 1,
            Kind = GetStr(r, "kind", "pavreq"),
            ProductCode = GetStr(r, "product_code", "total-security"),
            LicenceKey = GetStr(r, "licence_key", GetStr(r, "license_key", GetStr(r, "licence_ref", ""))),
            DeviceFingerprint = GetStr(r, "device_fingerprint", GetStr(r, "device_fp", "")),
            Os = GetStr(r, "os", GetStr(r, "os_info", "")),
            AppVersion = GetStr(r, "app_version", ""),
            Nonce = GetStr(r, "nonce", ""),
            RequestId = GetStr(r, "request_id", ""),
            RequestedAt = GetStr(r, "requested_at", ""),
            SeatHint = GetStr(r, "seat_hint", "1"),
            PhoneActivationId = GetStr(r, "phone_activation_id", GetStr(r, "offline_activation_id_display", ""))
        };
    }

    /// <summary>
    /// The signature may also arrive under the key sig; sig_b64 takes precedence when both are
    /// strings.
    /// </summary>
    public static PavlicDocument ParsePavlicEnvelope(string text)
    {
        using var doc = JsonDocument.Parse(text.Trim());
        var r = doc.RootElement;
        return new PavlicDocument
        {
            FormatVersion = r.TryGetProperty("format_version", out var fv) ? fv.GetInt32() : 1,
            Kind = GetStr(r, "kind", "pavlic"),
            Kid = GetStr(r, "kid", ""),
            PayloadB64 = GetStr(r, "payload_b64", ""),
            SigB64 = GetStr(r, "sig_b64", GetStr(r, "sig", ""))
        };
    }

    /// <summary>
    /// Bytes are parsed as given, without trimming, since they come from decoded payload_b64;
    /// inside VerifyLicence any exception here becomes bad_payload. A missing scan_allowed or
    /// update_allowed means true because the negated TryGetProperty short-circuits before
    /// GetBoolean; a non-boolean value throws.
    /// </summary>
    public static PavlicPayload ParsePayloadBytes(byte[] payloadBytes)
    {
        using var doc = JsonDocument.Parse(payloadBytes);
        var r = doc.RootElement;
        return new PavlicPayload
        {
            FormatVersion = r.TryGetProperty("format_version", out var fv) ? fv.GetInt32() : 1,
            Kind = GetStr(r, "kind", "pavlic-payload"),
            ProductCode = GetStr(r, "product_code", "total-security"),
            LicenceId = GetStr(r, "licence_id", ""),
            LicenceKeyMasked = GetStr(r, "licence_key_masked", ""),
            DeviceFingerprint = GetStr(r, "device_fingerprint", ""),
            RequestId = GetStr(r, "request_id", ""),
            Nonce = GetStr(r, "nonce", ""),
            OfflineActivationId = GetStr(r, "offline_activation_id", ""),
            Seat = r.TryGetProperty("seat", out var s) ? s.GetInt32() : 1,
            SeatsTotal = r.TryGetProperty("seats_total", out var st) ? st.GetInt32() : 1,
            IssuedAt = GetStr(r, "issued_at", ""),
            ExpiresAt = GetStr(r, "expires_at", ""),
            ScanAllowed = !r.TryGetProperty("scan_allowed", out var sa) || sa.GetBoolean(),
            UpdateAllowed = !r.TryGetProperty("update_allowed", out var ua) || ua.GetBoolean()
        };
    }

    /// <summary>
    /// Returns the fallback when the key is missing, when its value is not a JSON string (number,
    /// null, object), or when GetString yields null; e.g. "os": 5 gives the fallback.
    /// </summary>
    private static string GetStr(JsonElement r, string name, string fallback)
    {
        return r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? fallback
            : fallback;
    }
}

/// <summary>
/// Defaults equal ParsePavreq's fallbacks, so a new instance and a parse of {} hold the same
/// values.
/// </summary>
public sealed class PavreqDocument
{
    public int FormatVersion { get; set; } = 1;
    public string Kind { get; set; } = "pavreq";
    public string ProductCode { get; set; } = "total-security";
    public string LicenceKey { get; set; } = "";
    public string DeviceFingerprint { get; set; } = "";
    public string Os { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string RequestedAt { get; set; } = "";
    public string SeatHint { get; set; } = "1";
    public string PhoneActivationId { get; set; } = "";
}

/// <summary>
/// Defaults equal ParsePayloadBytes' fallbacks, including both permission flags true and seat 1 of
/// 1.
/// </summary>
public sealed class PavlicPayload
{
    public int FormatVersion { get; set; } = 1;
    public string Kind { get; set; } = "pavlic-payload";
    public string ProductCode { get; set; } = "total-security";
    public string LicenceId { get; set; } = "";
    public string LicenceKeyMasked { get; set; } = "";
    public string DeviceFingerprint { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string OfflineActivationId { get; set; } = "";
    public int Seat { get; set; } = 1;
    public int SeatsTotal { get; set; } = 1;
    public string IssuedAt { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public bool ScanAllowed { get; set; } = true;
    public bool UpdateAllowed { get; set; } = true;
}

/// <summary>
/// Defaults equal ParsePavlicEnvelope's fallbacks; an empty Kid or base64 field makes VerifyLicence
/// fail before decoding.
/// </summary>
public sealed class PavlicDocument
{
    public int FormatVersion { get; set; } = 1;
    public string Kind { get; set; } = "pavlic";
    public string Kid { get; set; } = "";
    public string PayloadB64 { get; set; } = "";
    public string SigB64 { get; set; } = "";
}
