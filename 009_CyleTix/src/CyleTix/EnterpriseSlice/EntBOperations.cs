/*
 * Runs endpoint-security operations through a PowerShell adapter, gated on a local
 * entb-policy.json in the state directory. Execute checks the request, vets the policy file, runs
 * the adapter with a timeout and returns its JSON stamped with SHA-256 hashes of the policy and
 * adapter. Tick reapplies five operations in fixed order and saves each receipt atomically to its
 * own status file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using CyleTix.EnterpriseAgent;
namespace CyleTix.EnterpriseSlice;
/// <summary>
/// Parameters may hold only "action", which defaults to "apply"; any other key or action is denied
/// before files are touched. Files over 32768 bytes are denied. The policy stream stays open with
/// FileShare.Read, so writers are shut out while the adapter runs. The timeout is 240 seconds for
/// app.rollback and 90 otherwise. Adapter statuses outside succeeded, denied and unsupported become
/// "failed", as do IO, JSON and cancellation errors.
/// </summary>
internal static class EntBOperations{internal static readonly string[] Operations=["usb.policy","usb.allowlist","nic.guard","peripheral.policy","application.policy","web.policy","rdp.shield","recovery.shadow","encryption.manage","server.protect","app.rollback"];internal static async Task<ExecutionReceipt> Execute(string operation,JsonNode parameters,string state){string action=parameters["action"]?.GetValue<string>()??"apply";if(parameters.AsObject().Any(k=>k.Key!="action")||action is not("apply"or"release"or"status"or"snapshot"or"restore"or"prepare"))return new ExecutionReceipt("denied","Only a locally provisioned policy and a closed action are accepted");string policy=Path.Combine(state,"entb-policy.json");if(!File.Exists(policy))return new ExecutionReceipt("denied","Administrator-provisioned entb-policy.json required");EnterpriseRoamingGuard.Protect(state);EnterpriseRoamingGuard.AssertAdminProvisionedFile(policy);if(new FileInfo(policy).Length>32768)return new ExecutionReceipt("denied","Local policy size limit");try{using var pinned=new FileStream(policy,FileMode.Open,FileAccess.Read,FileShare.Read);string policyHash=Convert.ToHexStringLower(SHA256.HashData(pinned));string adapter=Path.Combine(AppContext.BaseDirectory,"Invoke-EndpointSecurity.ps1");using var script=new FileStream(adapter,FileMode.Open,FileAccess.Read,FileShare.Read);string adapterHash=Convert.ToHexStringLower(SHA256.HashData(script));var result=JsonNode.Parse(await EnterpriseAgent.PowerShellFileTimed(TimeSpan.FromSeconds(operation=="app.rollback"?240:90),adapter,"-Operation",operation,"-Action",action,"-PolicyFile",policy,"-State",Path.Combine(state,"entb")))!;result["local_policy_sha256"]=policyHash;result["adapter_sha256"]=adapterHash;string? status=result["status"]?.GetValue<string>();return new ExecutionReceipt(status is "succeeded"or"denied"or"unsupported"?status:"failed",result.ToJsonString());}catch(Exception ex)when(ex is IOException or JsonException or OperationCanceledException){return new ExecutionReceipt("failed","Endpoint adapter failed; inspect protected local state; no successful enforcement claimed");}}
/// <summary>
/// Without a policy file this returns silently. The content sweep runs only when
/// content_transfer.approved is exactly true. For example, nic.guard's receipt is written to
/// entb-nic.guard-status.json.
/// </summary>
internal static async Task Tick(string state){string policy=Path.Combine(state,"entb-policy.json");if(!File.Exists(policy))return;EnterpriseRoamingGuard.AssertAdminProvisionedFile(policy);var document=JsonNode.Parse(File.ReadAllText(policy))!;if(document["content_transfer"]?["approved"]?.GetValue<bool>()==true)ContentTransferGateway.Sweep(state);foreach(string name in new[]{"nic.guard","rdp.shield","web.policy","peripheral.policy","usb.allowlist"}){var receipt=await Execute(name,new JsonObject{["action"]="apply"},state);EnterpriseAgent.Atomic(Path.Combine(state,"entb-"+name+"-status.json"),JsonSerializer.Serialize(receipt));}}
}
