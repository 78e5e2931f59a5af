/*
 * Self-test for process response that must pass in order: it checks protected names and identity
 * hashing, then proves that a public-only receipt key is refused. Next it starts a copy of the
 * test binary as a harmless target, refuses kills whose hash or creation time is wrong, and then
 * runs a signed kill command. Last it checks the signed receipt against the command, the
 * executable and the lineage collector's process GUID. The receipt key file is shared state; it is
 * written with the private key, swapped to public-only, then restored, and deleted at the end.
 */
using System.Text.Json.Nodes; using CyleTix.Enterprise; namespace CyleTix.EnterpriseSlice;
/// <summary>
/// Ok throws on the first failed check, so n counts only checks that passed before any abort.
/// </summary>
internal static class EnterpriseResponseTests{ internal static async Task<int> Run(string state){ Directory.CreateDirectory(state); int n=0; void Ok(bool ok,string name){ if(!ok) throw new InvalidDataException(name); n++; Console.WriteLine("PASS "+name); }
foreach(string p in new[]{"System","smss","csrss","wininit","services","lsass","svchost","explorer","CyleTixModernUI"}) Ok(ProcessResponse.IsProtected(p),"protected "+p);
// Same name and PID with a different creation value must yield a different identity, so a reused
// PID cannot match an old process.
Ok(ProcessResponse.StableIdentity("fixture",100,1)!=ProcessResponse.StableIdentity("fixture",100,2),"PID reuse changes stable identity");
using System.Security.Cryptography.RSA rsa=System.Security.Cryptography.RSA.Create(3072); var cfg=new AgentConfig("https://agent.example/api/enterprise.php","fixture","fixture",new string('a',64),rsa.ExportSubjectPublicKeyInfoPem()); string key=Path.Combine(state,"execution-receipt-key.pem"); File.WriteAllText(key,rsa.ExportPkcs8PrivateKeyPem()); try{
File.WriteAllText(key,rsa.ExportSubjectPublicKeyInfoPem());
// An empty parameter object is enough here, because the public-only key file must make Execute
// throw CryptographicException.
bool publicOnlyDenied=false; try{ await EnterpriseAgent.Execute(new JsonObject{["operation"]="process.kill",["parameters"]=new JsonObject()},new JsonObject(),state,cfg); } catch(System.Security.Cryptography.CryptographicException){ publicOnlyDenied=true; }
Ok(publicOnlyDenied,"public-only receipt key denied before OS mutation");
// Restore the private key so the later receipt can be signed.
File.WriteAllText(key,rsa.ExportPkcs8PrivateKeyPem());
// The target is a copy of this executable started with --response-sleeper, so the kill hits only
// the test's own child; the inner finally kills it if a check aborts.
string self=Environment.ProcessPath!; string sleeper=Path.Combine(AppContext.BaseDirectory,"T455U-Sleeper.exe"); File.Copy(self,sleeper,true); var psi=new System.Diagnostics.ProcessStartInfo(sleeper,"--response-sleeper"){UseShellExecute=false,CreateNoWindow=true}; using var child=System.Diagnostics.Process.Start(psi)!; try{
 long ticks=child.StartTime.ToUniversalTime().Ticks; string hash=Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(sleeper)));
 var lineageCollector=Path.Combine(AppContext.BaseDirectory,"Collect-EnterpriseProcesses.ps1");
 string[] collectorArgs={"-ProcessId",child.Id.ToString()};
 // The collector is asked for this one PID and must report exactly one process; Single throws
 // otherwise.
 var observed=JsonNode.Parse(await EnterpriseAgent.PowerShellFile(lineageCollector,collectorArgs))!;
 string observedGuid=observed["processes"]!.AsArray().Single()!["process_guid"]!.GetValue<string>();
 // The sha256 field is set to a value that does not match the copied file, so Kill must refuse
 // while the child stays alive.
 var expected=new JsonObject{["pid"]=child.Id,["process_name"]="T455U-Sleeper",["sha256"]=new string('0',64),["creation_time_utc_ticks"]=ticks};
 bool denied=false; try{ ProcessResponse.Kill(expected); } catch(InvalidDataException){ denied=true; } Ok(denied&&!child.HasExited,"hash mismatch denied before mutation");
 // Here the hash is correct but the creation time is one tick off, which must still be refused.
 expected["sha256"]=hash;expected["creation_time_utc_ticks"]=ticks+1; denied=false; try{ ProcessResponse.Kill(expected); } catch(InvalidDataException){ denied=true; } Ok(denied&&!child.HasExited,"creation mismatch denied before mutation");
 expected["creation_time_utc_ticks"]=ticks;
 long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();var id=Guid.NewGuid().ToString("N");
 // The signature covers these exact UTF-8 bytes; the command expires 120 seconds after issue.
 var payload=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{id,tenant=cfg.Tenant,device=cfg.Device,issued=now,expires=now+120,operation="process.kill",parameters=expected});
 var signed=new JsonObject{["payload"]=Convert.ToBase64String(payload),["signature"]=Convert.ToBase64String(rsa.SignData(payload,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1))};
 // VerifyCommand is given the expected id and the same clock used for issued.
 var command=EnterpriseAgent.VerifyCommand(signed,id,cfg,now); var r=await EnterpriseAgent.Execute(command,new JsonObject(),state,cfg); Ok(r.Status=="succeeded","signed command executed");
 // Detail is itself a payload/signature envelope, checked with the same RSA key using PKCS#1 v1.5
 // and SHA-256.
 var es=JsonNode.Parse(r.Detail)!; var rp=Convert.FromBase64String(es["payload"]!.GetValue<string>()); Ok(rsa.VerifyData(rp,Convert.FromBase64String(es["signature"]!.GetValue<string>()),System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1),"execution receipt cryptographic verification"); var k=JsonNode.Parse(rp)!;
 // WaitForExit(5000) confirms termination from the test's side, not just from the receipt.
 Ok(k["status"]!.GetValue<string>()=="enforced"&&k["killed_pid"]!.GetValue<int>()==child.Id&&child.WaitForExit(5000),"benign child independently terminated");
 Ok(k["command_id"]!.GetValue<string>()==id&&k["sha256"]!.GetValue<string>()==hash,"receipt bound to command and exact executable");
 // Recompute the identity from the registry MachineGuid, the child PID and its start ticks to
 // match the receipt's GUID.
 using(var m=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")){ Ok(k["process_guid"]!.GetValue<string>()==ProcessResponse.StableIdentity((string)m!.GetValue("MachineGuid")!,child.Id,ticks),"receipt and lineage share MachineGuid identity"); }
 Ok(k["process_guid"]!.GetValue<string>()==observedGuid,"actual CIM/native lineage and execution receipt identities match"); File.WriteAllText(Path.Combine(state,"process-kill-verified-receipt.json"),r.Detail);
}finally{ if(!child.HasExited){ child.Kill(); child.WaitForExit(); } } File.Delete(sleeper); File.WriteAllText(Path.Combine(state,"recovery-evidence.json"),RecoveryQualification.Run(state).ToJsonString()); Console.WriteLine($"RESPONSE SELFTEST PASS {n}; recovery scratch dataset generated; live containment NOT attempted"); return 0; } finally{ File.Delete(key); } }
}
