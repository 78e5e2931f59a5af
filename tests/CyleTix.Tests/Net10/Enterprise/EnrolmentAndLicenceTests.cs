/*
 * Exercises two agent entry points against the shared console fixture. In token enrolment, a
 * redeemed reply becomes an AgentConfig only when it names the configured console, and a token can
 * be redeemed only once. In offline licensing, a request file is written and then validated. A
 * licence carrying an all-zero signature is refused, with a different exit code depending on
 * whether a public key is supplied.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using CyleTix.EnterpriseSlice;
using CyleTix.OfflineLicensing;

namespace CyleTix.Tests.Enterprise;

[Collection("enterprise")]
public sealed class EnrolmentAndLicenceTests(EnterpriseConsoleFixture console)
{
    [Fact]
    public async Task Enrolment_redeems_a_token_once_and_keeps_the_console_command_key()
    {
        var cfg = await console.Enrol("guid-enrol");
        Assert.Equal(console.Standin.Url, cfg.Url);
        // The fixture enrolled with the lower-case machine id and "{cfg}", so this equality only
        // holds if Fingerprint gives the same device for the upper-case inputs.
        Assert.Equal(EnterpriseEnrollment.Fingerprint("GUID-ENROL", "{CFG}"), cfg.Device);
        Assert.Equal(console.Standin.CommandPublicKeyPem, cfg.CommandPublicKey);
        // A malformed token never leaves the agent, and the console refuses it as well.
        Assert.False(EnterpriseEnrollment.ValidToken("PAVE-short"));
        // A well-formed token is sent directly, to check how the console answers a valid
        // redemption and then a repeat of it.
        var token = EnterpriseConsoleFixture.Token();
        var request = new JsonObject { ["action"] = "enroll.redeem", ["token"] = token, ["device_fingerprint"] = cfg.Device };
        var (status, reply) = await console.Post(request);
        Assert.Equal(HttpStatusCode.OK, status);
        // An answer naming any other console than the one the agent is configured for is refused.
        reply["url"] = EnterpriseEnrollment.DefaultApiUrl;
        // Swapping only the url field of an otherwise valid reply must make ToConfig throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => EnterpriseEnrollment.ToConfig(reply));
        // The identical request, with the same token, is sent again; the console answers 409
        // Conflict because the token was already redeemed.
        Assert.Equal(HttpStatusCode.Conflict, (await console.Post((JsonObject)request.DeepClone())).Status);
    }

    [Fact]
    public void Licence_request_is_written_and_a_licence_nobody_signed_is_refused()
    {
        var dir = console.Dir("licence");
        var keyFile = Path.Combine(dir, "key.txt"); File.WriteAllText(keyFile, "UNISSUED");
        var request = Path.Combine(dir, "device.pavreq");
        // Exit code 0 means the request file was written to the --out path from the key file's
        // contents.
        Assert.Equal(0, EnterpriseLicensing.Run(["--license-request", "--key-file", keyFile, "--out", request]));
        var document = CanonicalJson.ParsePavreq(File.ReadAllText(request));
        PavreqFactory.Validate(document);
        // The request must carry this machine's own device fingerprint.
        Assert.Equal(EnterpriseLicensing.DeviceFingerprint(), document.DeviceFingerprint);

        using var key = RSA.Create(3072);
        var pem = Path.Combine(dir, "public.pem"); File.WriteAllText(pem, key.ExportSubjectPublicKeyInfoPem());
        var licence = Path.Combine(dir, "unsigned.pavlic");
        // Builds a structurally valid pavlic envelope whose signature is 384 zero bytes, the
        // length of a 3072-bit RSA signature (3072 / 8), so only the signature check can reject
        // it.
        File.WriteAllText(licence, new JsonObject
        {
            ["format_version"] = 1, ["kind"] = "pavlic", ["kid"] = "nobody",
            ["payload_b64"] = Convert.ToBase64String("{\"device_fingerprint\":\"x\"}"u8.ToArray()), ["sig_b64"] = Convert.ToBase64String(new byte[384])
        }.ToJsonString());
        // With a public key supplied, the signature check runs and fails, giving exit code 3.
        Assert.Equal(3, EnterpriseLicensing.Run(["--license", licence, "--public-key", pem]));
        // Without --public-key the run stops earlier with exit code 2.
        Assert.Equal(2, EnterpriseLicensing.Run(["--license", licence]));
    }
}
