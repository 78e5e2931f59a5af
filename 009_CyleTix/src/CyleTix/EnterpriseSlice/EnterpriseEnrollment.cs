/*
 * Enrols this device with the enterprise console in one elevated run. A format-checked token is
 * read from an argument or a file, and a persisted RSA-3072 key is loaded or created in the state
 * folder. A SHA-256 fingerprint is derived from two registry values, and the fingerprint, hostname
 * and public key are posted with the token. The reply is validated by ToConfig before the config
 * is written, and the scheduled agent task is then optionally enabled and started. The key must
 * exist before the request, because its public half is part of the request body.
 */
using System.Net.Http.Json;

using System.Security.Cryptography;

using System.Security.Principal;

using System.Text.Json;

using System.Text.Json.Nodes;

using System.Text.RegularExpressions;

using Microsoft.Win32;



namespace CyleTix.EnterpriseSlice;



/// <summary>

/// First-run enrolment from the device: machine GUID → hardware fingerprint →

/// consume the token → write the per-device secrets only.

/// </summary>

internal static class EnterpriseEnrollment

{

    internal const string DefaultApiUrl = "https://enterprise-console.example/api/enterprise.php";

    // CYLETIX_ENTERPRISE_URL, when set, points the agent at another console (as ServiceEndpoints
    // does for the licensing URLs); the built-in URL stays the default.
    internal static readonly string ApiUrl = Environment.GetEnvironmentVariable("CYLETIX_ENTERPRISE_URL") is { } url && !string.IsNullOrWhiteSpace(url) ? url : DefaultApiUrl;



    private const string TaskName = "CyleTix Enterprise Agent";



    /// <summary>
    /// The pattern is anchored at both ends, so a token with surrounding whitespace or extra
    /// characters fails to match.
    /// </summary>
    private static readonly Regex TokenShape = new(

        "^PAVE-[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant);



    /// <summary>
    /// A null token returns false instead of reaching IsMatch.
    /// </summary>
    internal static bool ValidToken(string token) => token != null && TokenShape.IsMatch(token);



    /// <summary>
    /// Trimming and lowercasing make case and whitespace differences hash the same. A missing
    /// hardware value becomes empty, but a missing GUID throws. For example, " ABC " with null
    /// hashes "pav-device-v1|abc|" into 64 lowercase hex characters.
    /// </summary>
    internal static string Fingerprint(string machineGuid, string hardwareConfig)

    {

        if (string.IsNullOrWhiteSpace(machineGuid))

            throw new InvalidDataException("machine identity unavailable");

        var pinned = "pav-device-v1|" + machineGuid.Trim().ToLowerInvariant() + "|" +

                     (hardwareConfig ?? "").Trim().ToLowerInvariant();

        return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(pinned)));

    }



    /// <summary>
    /// Absent fields become empty strings and then fail the checks below, while a field that is not
    /// a JSON string makes GetValue throw.
    /// </summary>
    internal static AgentConfig ToConfig(System.Text.Json.Nodes.JsonNode response)

    {

        var url = response["url"]?.GetValue<string>() ?? "";

        var token = response["token"]?.GetValue<string>() ?? "";

        var tenant = response["tenant"]?.GetValue<string>() ?? "";

        var device = response["device"]?.GetValue<string>() ?? "";

        var commandPublicKey = response["command_public_key"]?.GetValue<string>() ?? "";

        // The console must echo the exact configured URL; any other value aborts before anything is
        // written.
        if (url != ApiUrl) throw new InvalidDataException("enrolment url");

        // The device must be exactly 64 hex characters, so a 63-character value or one containing
        // 'g' is rejected.
        if (token.Length < 32 || tenant.Length == 0 || device.Length != 64 || device.Any(static c => !Uri.IsHexDigit(c)))

            throw new InvalidDataException("enrolment identity");

        using var key = RSA.Create();

        // ImportFromPem throws on text that is not a PEM key, which also aborts before anything is
        // written.
        key.ImportFromPem(commandPublicKey.AsSpan());

        if (key.KeySize < 3072) throw new InvalidDataException("enrolment command key");

        return new AgentConfig(url, token, tenant, device, commandPublicKey);

    }



    /// <summary>Exit codes: 0 enrolled, 2 token rejected, 3 console

    /// unreachable, 4 not elevated.</summary>

    internal static async Task<int> Run(string[] args)

    {

        // The outer catch reports any unexpected exception as exit code 2, so IO errors and
        // malformed replies look like a token rejection to the caller.
        try

        {

            // Elevation is checked before any file is read or deleted.
            if (!IsElevated()) { Console.Error.WriteLine("ENROL FAILED: run this as an administrator"); return 4; }



            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            var configPath = Option(args, "--config", Path.Combine(common, "CyleTix-Enterprise", "agent.json"));

            var statePath = Option(args, "--state", Path.Combine(common, "CyleTix-Enterprise", "state"));

            var tokenFile = Option(args, "--token-file", "");

            var token = Option(args, "--token", "");

            // A token file takes precedence over --token and is deleted right after reading, even
            // if the token then fails the format check. If the read throws, the file is not
            // deleted.
            if (tokenFile.Length > 0)

            {

                token = File.ReadAllText(tokenFile).Trim();

                File.Delete(tokenFile);

            }

            if (!ValidToken(token))

            {

                Console.Error.WriteLine("ENROL FAILED: enrolment token format");

                return 2;

            }



            // Both directories are passed to the guard before the key or the config is written
            // into them.
            EnterpriseRoamingGuard.Protect(Path.GetDirectoryName(Path.GetFullPath(configPath))!);

            EnterpriseRoamingGuard.Protect(statePath);

            var keyPath = Path.Combine(statePath, "execution-receipt-key.pem");

            // When a key file exists, the imported key replaces the freshly generated one, so
            // reruns reuse the same key pair.
            using var key = RSA.Create(3072);

            if (File.Exists(keyPath)) key.ImportFromPem(File.ReadAllText(keyPath));

            else EnterpriseAgent.Atomic(keyPath, key.ExportPkcs8PrivateKeyPem());



            string machineGuid, hardwareConfig;

            // The 64-bit view is read explicitly, regardless of the process bitness. Missing keys
            // or values become empty strings, and an empty GUID makes Fingerprint throw, which
            // ends in exit code 2.
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))

            using (var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))

            using (var hardware = machine.OpenSubKey(@"SYSTEM\HardwareConfig"))

            {

                machineGuid = cryptography?.GetValue("MachineGuid") as string ?? "";

                hardwareConfig = hardware?.GetValue("LastConfig") as string ?? "";

            }



            // Every character outside letters, digits, dot, underscore and hyphen becomes a
            // hyphen, so "PC 01" is sent as "PC-01".
            var hostname = Regex.Replace(Environment.MachineName, @"[^A-Za-z0-9._-]", "-");

            // With redirects disabled, a 3xx reply counts as non-success and returns 2. Exceeding
            // the timeout surfaces as TaskCanceledException and returns 3.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })

            {

                Timeout = TimeSpan.FromSeconds(40),

            };

            HttpResponseMessage response;

            try

            {

                // Only network errors are caught here. A fingerprint failure escapes to the outer
                // catch instead.
                var json = JsonSerializer.Serialize(new

                {

                    action = "enroll.redeem",

                    token,

                    device_fingerprint = Fingerprint(machineGuid, hardwareConfig),

                    hostname,

                    command_public_key = key.ExportSubjectPublicKeyInfoPem(),

                });

                response = await http.PostAsync(

                    ApiUrl, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

            }

            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)

            {

                Console.Error.WriteLine("ENROL FAILED: console not reachable (" + ex.GetType().Name + ")");

                return 3;

            }

            using (response)

            {

                if (!response.IsSuccessStatusCode)

                {

                    Console.Error.WriteLine("ENROL REJECTED: token invalid, used, expired, or no seats free (HTTP " +

                                            (int)response.StatusCode + ")");

                    return 2;

                }

                // A body of literal null is turned into an exception, and unparsable JSON goes to
                // the outer catch.
                var node = JsonNode.Parse(await response.Content.ReadAsStringAsync())

                           ?? throw new InvalidDataException("response");

                var config = ToConfig(node);

                EnterpriseAgent.Atomic(configPath, JsonSerializer.Serialize(config));

                // ToConfig guarantees 64 characters, so the 12-character slice cannot fail.
                Console.WriteLine("ENROLLED device " + config.Device[..12] + " tenant " + config.Tenant);

            }



            // The exit code of the enable call is ignored, and a failed run only prints a note;
            // enrolment still returns 0.
            if (!args.Contains("--no-start"))

            {

                Schtasks("/Change /TN \"" + TaskName + "\" /ENABLE");

                if (Schtasks("/Run /TN \"" + TaskName + "\"") != 0)

                    Console.WriteLine("Agent task not started; it starts on its next schedule.");

            }

            return 0;

        }

        catch (Exception ex)

        {

            Console.Error.WriteLine("ENROL FAILED: " + ex.GetType().Name);

            return 2;

        }

    }



    private static bool IsElevated()

    {

        using var identity = WindowsIdentity.GetCurrent();

        return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);

    }



    /// <summary>
    /// Only the first occurrence of the key counts. A key given last, with no value after it,
    /// yields the fallback.
    /// </summary>
    private static string Option(string[] args, string key, string fallback)

    {

        var index = Array.IndexOf(args, key);

        if (index < 0 || index + 1 >= args.Length) return fallback;

        return args[index + 1];

    }



    private static int Schtasks(string arguments)

    {

        var info = new System.Diagnostics.ProcessStartInfo(

            Path.Combine(Environment.SystemDirectory, "schtasks.exe"), arguments)

        {

            UseShellExecute = false, CreateNoWindow = true,

            RedirectStandardOutput = true, RedirectStandardError = true,

        };

        using var process = System.Diagnostics.Process.Start(info)!;

        // Both pipes are drained so the child cannot block on a full output buffer.
        _ = process.StandardOutput.ReadToEndAsync();

        _ = process.StandardError.ReadToEndAsync();

        // After 30 seconds the process is killed and -1 is returned, which Run treats as not
        // started.
        if (!process.WaitForExit(30000)) { process.Kill(); return -1; }

        return process.ExitCode;

    }

}
