/*
 * Runs a containment acceptance test on one named guest machine. It creates an RSA key pair, signs
 * isolate and release commands with it, and passes them through the agent's verify-then-execute
 * path. It probes TCP 443 to the management address and to an unrelated address before isolation,
 * during it, and after release. Each check result is written to a verdict JSON as soon as it is
 * known, so a failing run still leaves its evidence. A final release is attempted and the private
 * key file is deleted even when a check throws.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace CyleTix.EnterpriseSlice;

internal static class EnterpriseContainmentTests
{
    internal static async Task<int> Run(string directory)
    {
        // Any machine with a different name throws here, before any state directory or key file is
        // written.
        if (Environment.MachineName != "ENTA-GUEST-01") throw new InvalidDataException("Allocated ENT-A guest required");
        string state = Path.Combine(Path.GetFullPath(directory), "containment"); EnterpriseRoamingGuard.Protect(state);
        using var signer = System.Security.Cryptography.RSA.Create(3072);
        // The private key is written as PEM into the state directory, and the public half becomes
        // the verifying key in cfg; the outer finally deletes this file.
        string key = Path.Combine(state, "execution-receipt-key.pem"); File.WriteAllText(key, signer.ExportPkcs8PrivateKeyPem());
        var cfg = new AgentConfig("https://console.example/api/enterprise.php", "isolated-fixture-not-live", "enta-acceptance", new string('a', 64), signer.ExportSubjectPublicKeyInfoPem());
        var management = (await Dns.GetHostAddressesAsync("console.example")).First(x => x.AddressFamily == AddressFamily.InterNetwork);
        // Both hosts must resolve to IPv4, or First throws. The other address must differ from the
        // management one, so that the retained and blocked probes test distinct targets.
        var other = (await Dns.GetHostAddressesAsync("www.microsoft.com")).First(x => x.AddressFamily == AddressFamily.InterNetwork && !x.Equals(management));
        var evidence = new JsonObject { ["management_ip"] = management.ToString(), ["other_ip"] = other.ToString(), ["utc"] = DateTimeOffset.UtcNow.ToString("O") };
        // Record rewrites the verdict file before throwing, so a failure is saved as false under
        // its check name. checks counts passes only.
        int checks = 0; void Record(bool ok, string name) { evidence[name] = ok; File.WriteAllText(Path.Combine(state, "containment-verdict.json"), evidence.ToJsonString()); if (!ok) throw new IOException(name); checks++; Console.WriteLine("PASS " + name); }
        async Task<ExecutionReceipt> Execute(string operation)
        {
            long issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); string id=Guid.NewGuid().ToString("N");
            // The command is valid for 300 seconds after issue and asks for a 900-second isolation
            // TTL.
            var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { id, tenant=cfg.Tenant, device=cfg.Device, issued, expires=issued+300, operation, parameters=new { ttl_seconds=900 } });
            // The signature is PKCS#1 v1.5 over SHA-256 of the exact payload bytes, which are
            // base64-encoded alongside it.
            JsonNode command = EnterpriseAgent.VerifyCommand(new JsonObject{["payload"]=Convert.ToBase64String(payload),["signature"]=Convert.ToBase64String(signer.SignData(payload,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1))},id,cfg,issued);
            var receipt = await EnterpriseAgent.Execute(command,new JsonObject(),state,cfg);
            File.WriteAllText(Path.Combine(state, operation + "-receipt.json"), System.Text.Json.JsonSerializer.Serialize(receipt)); return receipt;
        }
        try
        {
            // Both baselines must connect first, so a later failed probe can be attributed to
            // isolation.
            Record(await Connect(management, 443), "baseline_management_tcp443"); Record(await Connect(other, 443), "baseline_other_tcp443");
            EnterpriseAgent.Atomic(Path.Combine(state, "management-heartbeat.utc"), DateTimeOffset.UtcNow.ToString("O"));
            var isolated = await Execute("network.isolate"); Record(isolated.Status == "succeeded", "signed_isolation_execution");
            // While isolated, the management address must still connect and the other address must
            // not.
            Record(await Connect(management, 443), "isolated_management_tcp443_retained"); Record(!await Connect(other, 443), "isolated_other_tcp443_blocked");
            var restored = await Execute("network.release"); Record(restored.Status == "succeeded", "signed_release_execution");
            Record(await Connect(other, 443), "released_other_tcp443_restored");
            var rawResidue = await EnterpriseAgent.PowerShellFile(Path.Combine(AppContext.BaseDirectory, "Get-ContainmentResidue.ps1"), Array.Empty<string>());
            var residue = JsonNode.Parse(rawResidue)!;
            // The residue script must report zero remaining rules and zero tasks.
            Record(residue["rules"]!.GetValue<int>() == 0 && residue["tasks"]!.GetValue<int>() == 0, "owned_rules_and_watchdog_removed");
            evidence["status"]="PASS"; evidence["assertions"]=checks; evidence["scope"]="actual signed isolation/release and independent TCP probes in allocated VM; not full multi-step or automatic-expiry qualification";
            File.WriteAllText(Path.Combine(state,"containment-verdict.json"),evidence.ToJsonString()); return 0;
        }
        finally { try { await Execute("network.release"); } finally { File.Delete(key); } }
    }

    /// <summary>
    /// Returns false on a socket error or on the 8-second timeout; any other exception propagates.
    /// </summary>
    private static async Task<bool> Connect(IPAddress ip,int port)
    {
        using var client=new TcpClient(ip.AddressFamily);using var stop=new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try{await client.ConnectAsync(ip,port,stop.Token);return true;}catch(Exception ex) when(ex is SocketException or OperationCanceledException){return false;}
    }
}
