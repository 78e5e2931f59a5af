/*
 * Checks a definitions package against a signed manifest, installs it, and only with telemetry
 * consent posts an HMAC-signed JSON acknowledgement. The signature is verified first, then the
 * manifest binding, then Install and Open on the store, then the endpoint checks and the POST. The
 * method returns false when consent is withheld and true after a success status; every failure
 * throws. FreshnessSnapshot is a settable holder with string defaults.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CyleTix.Detection;

/// <summary>
/// Properties serialize under the snake_case names; HmacSha256 stays empty until the MAC is
/// computed.
/// </summary>
public sealed record DefinitionApplyAck(
    [property: JsonPropertyName ("client_instance_id")] string ClientInstanceId,
    [property: JsonPropertyName ("consent_granted")] bool ConsentGranted,
    [property: JsonPropertyName ("event_type")] string EventType,
    [property: JsonPropertyName ("definition_version")] string DefinitionVersion,
    [property: JsonPropertyName ("manifest_sha256")] string ManifestSha256,
    [property: JsonPropertyName ("signature_verified")] bool SignatureVerified,
    [property: JsonPropertyName ("applied_utc")] string AppliedUtc,
    [property: JsonPropertyName ("engine_version")] string EngineVersion,
    [property: JsonPropertyName ("hmac_sha256")] string HmacSha256);

public sealed class DefinitionAckClient(HttpClient http, Uri endpoint)
{
    // Activates only a signed, manifest-bound package before any telemetry is sent.
    public async Task<bool> ApplyAndReportAsync(
        DefinitionStore store,
        byte[] package,
        byte[] manifest,
        byte[] manifestSignature,
        string publicKey,
        string definitionVersion,
        string installationId,
        string authenticationKey,
        bool telemetryConsent,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        using var key=ECDsa.Create();
        key.ImportFromPem(publicKey);
        var p=key.ExportParameters(false);
        // Keys on other curves are rejected even if their signature verifies; 64 bytes is the
        // fixed r‖s form for P-256.
        if(p.Curve.Oid.Value!=ECCurve.NamedCurves.nistP256.Oid.Value||manifestSignature.Length!=64||
           !key.VerifyData(manifest,manifestSignature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidDataException("SIGNATURE_INVALID");
        using var doc=JsonDocument.Parse(manifest);
        // GetProperty throws if a field is absent; the package hash is compared as hex, ignoring
        // case.
        if(doc.RootElement.GetProperty("baseVersion").GetString()!=definitionVersion ||
           !doc.RootElement.GetProperty("files").EnumerateArray().Any(f=>
               f.GetProperty("name").GetString()=="installed.pavdefs" &&
               string.Equals(f.GetProperty("sha256").GetString(),Convert.ToHexString(SHA256.HashData(package)),StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Manifest does not bind activated package");
        store.Install(package,now);
        // Opens and immediately disposes the installed store, so a failure in Open propagates
        // before any telemetry.
        using(store.Open(now)){}
        // The package stays installed when consent is withheld.
        if(!telemetryConsent)return false;
        // Runs after installation, so a bad endpoint or short key throws with the package already
        // active.
        if(endpoint.Scheme!="https"||endpoint.UserInfo.Length!=0||authenticationKey.Length<32)
            throw new InvalidDataException("Authenticated HTTPS ACK configuration required");
        const string engineVersion="1.0.2";
        // The installation id leaves only as a lowercase SHA-256 hex; the time has second
        // precision.
        var ackWithoutMac=new DefinitionApplyAck(
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installationId))).ToLowerInvariant(),
            true,"ClientApplied",definitionVersion,Convert.ToHexString(SHA256.HashData(manifest)).ToLowerInvariant(),true,
            now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),engineVersion,"");
        const string separator="\n";
        InlineArray6<string> values=default;
        values[0]=ackWithoutMac.ClientInstanceId;values[1]=ackWithoutMac.EventType;values[2]=ackWithoutMac.DefinitionVersion;
        values[3]=ackWithoutMac.ManifestSha256;values[4]=ackWithoutMac.AppliedUtc;values[5]=ackWithoutMac.EngineVersion;
        // The MAC input is the six fields joined by newlines, then the two constant flags, each
        // followed by a newline, ending "…\n1.0.2\ntrue\ntrue\n".
        var signed=string.Join(separator,values[..])+separator+"true"+separator+"true"+separator;
        var ack=ackWithoutMac with{HmacSha256=Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(authenticationKey),Encoding.UTF8.GetBytes(signed))).ToLowerInvariant()};
        using var r=await http.PostAsJsonAsync(endpoint,ack,cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException instead of returning false.
        r.EnsureSuccessStatusCode();
        return true;
    }
}
/// <summary>
/// Each property defaults to a fixed string, so an unfilled snapshot reads "Unavailable" on the
/// "stable" ring.
/// </summary>
public sealed class FreshnessSnapshot
{
    public string State { get; set; } = "Unavailable";
    public string ReleaseTime { get; set; } = "";public string Source { get; set; } = "";public string Expiry { get; set; } = "";
    public string Ring { get; set; } = "stable";public string RecoveryState { get; set; } = "Healthy";
    public string RollbackReason { get; set; } = "";public string RollbackTime { get; set; } = "";
}
