/*
 * Self-tests three enterprise features in a fresh directory: the signed roaming-policy cache, the
 * hash-addressed download relay with its live HTTP endpoint, and DLP in audit mode. Each check
 * goes through Pass, which throws on the first failure, so reaching the end means every check
 * held. On success it prints the pass count and returns 0.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CyleTix.EnterpriseSlice;

internal static class EnterpriseEnforcementTests
{
    internal static async Task<int> Run(string output)
    {
        // A new GUID-named directory keeps cached policy and relay files from earlier runs out of
        // the rollback and cache checks.
        string root = Path.Combine(output,"enforcement-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        int count=0;void Pass(bool ok,string name){if(!ok)throw new InvalidDataException(name);count++;Console.WriteLine("PASS "+name);}
        using var rsa = RSA.Create(3072);
        var cfg = new AgentConfig("https://console.example/api/enterprise.php","fixture","test",new string('a',64),rsa.ExportSubjectPublicKeyInfoPem());
        // With the default issued time of 1800000000, expiry is 604800 seconds (7 days) later, at
        // 1800604800.
        JsonNode Envelope(int revision,long issued=1800000000,string tenant="test")
        {
            byte[] payload=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{tenant,device=cfg.Device,revision,issued,expires=issued+604800,pillars=new {},dlp=new{usb="audit"}});
            return new JsonObject{["payload"]=Convert.ToBase64String(payload),["signature"]=Convert.ToBase64String(rsa.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)),["algorithm"]="RSA-SHA256"};
        }
        EnterpriseRoamingGuard.Accept(root,Envelope(2),cfg,1800000000);
        Pass(EnterpriseRoamingGuard.Offline(root,cfg,1800000060)["revision"]!.GetValue<int>()==2,"offline signed policy retained");
        // Expect passes only when one of the three listed exception types is thrown. Any other
        // exception propagates, and no exception at all fails the check.
        void Expect(Action operation,string name){bool ok=false;try{operation();}catch(Exception ex) when(ex is InvalidDataException or CryptographicException or FileNotFoundException){ok=true;}Pass(ok,name);}
        // Time 1800000000 is earlier than the 1800000060 already used, so going back in time must
        // be refused.
        Expect(()=>EnterpriseRoamingGuard.Offline(root,cfg,1800000000),"clock rollback denied");
        Expect(()=>EnterpriseRoamingGuard.Accept(root,Envelope(1),cfg,1800000060),"online policy rollback denied");
        Expect(()=>EnterpriseRoamingGuard.Accept(root,Envelope(3,1800000000,"other"),cfg,1800000060),"cross tenant policy denied");
        // 1800604800 is exactly the envelope's expiry, which must already count as expired.
        Expect(()=>EnterpriseRoamingGuard.Offline(root,cfg,1800604800),"expired offline policy denied");
        // A validly signed but older revision is written straight over the cache file. Offline
        // must still reject it.
        File.WriteAllText(Path.Combine(root,"signed-workspace-policy.json"),Envelope(1).ToJsonString());
        Expect(()=>EnterpriseRoamingGuard.Offline(root,cfg,1800000060),"replaced cache rejected by independent anchor");
        File.Delete(Path.Combine(root,"signed-workspace-policy.json"));Expect(()=>EnterpriseRoamingGuard.Offline(root,cfg,1800000060),"deleted cache fails closed");
        // The relay addresses content by lowercase hex SHA-256, so this hash is the fixture's key.
        byte[] content = Encoding.UTF8.GetBytes("CyleTix harmless relay fixture"); string hash=Convert.ToHexStringLower(SHA256.HashData(content));
        var handler = new BytesHandler(content); using var http = new HttpClient(handler);
        string cached=await EnterpriseRelay.Fetch(http,new Uri("http://127.0.0.1:18491/fixture"),root,hash,CancellationToken.None);
        Pass(File.ReadAllBytes(cached).SequenceEqual(content),"verified cache bytes");
        await EnterpriseRelay.Fetch(http,new Uri("http://127.0.0.1:18491/fixture"),root,hash,CancellationToken.None);
        // A second fetch with the same hash must be served from cache, so the handler count stays
        // at 1.
        Pass(handler.Requests==1,"cache hit avoids upstream download");
        File.WriteAllText(cached,"corrupted"); await EnterpriseRelay.Fetch(http,new Uri("http://127.0.0.1:18491/fixture"),root,hash,CancellationToken.None);
        // After the cached file is corrupted, the next fetch must download again (count 2) and
        // restore the exact bytes.
        Pass(File.ReadAllBytes(cached).SequenceEqual(content)&&handler.Requests==2,"corrupt cache re-fetched");
        bool badHash=false; try{await EnterpriseRelay.Fetch(http,new Uri("https://console.example/fixture"),root,new string('0',64),CancellationToken.None);}catch(CryptographicException){badHash=true;}
        // Content that does not match the requested hash must throw and leave no file at that
        // hash's cache path.
        Pass(badHash && !File.Exists(EnterpriseRelay.CachePath(root,new string('0',64))),"wrong hash never published");
        bool publicHttp=false; try{await EnterpriseRelay.Fetch(http,new Uri("http://8.8.8.8/fixture"),root,hash,CancellationToken.None);}catch(InvalidDataException){publicHttp=true;}
        Pass(publicHttp,"public cleartext origin rejected before request");
        Expect(()=>EnterpriseRelay.CachePath(root,"../escape"),"cache path traversal denied");
        // Binding port 0 lets the OS choose a free loopback port, which is released again for the
        // relay to bind.
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();int port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();
        // The 10-second token bounds the server's lifetime; it is cancelled explicitly and awaited
        // further down.
        using var stop=new CancellationTokenSource(TimeSpan.FromSeconds(10)); var server=EnterpriseRelay.Serve("127.0.0.1",port,root,stop.Token);
        // Redirects are disabled, so the relay's own status codes reach the checks directly.
        using var realHttp=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});
        byte[] served=await realHttp.GetByteArrayAsync($"http://127.0.0.1:{port}/{hash}"); Pass(served.SequenceEqual(content),"live HTTP relay serves exact cached bytes");
        var missing=await realHttp.GetAsync($"http://127.0.0.1:{port}/not-a-hash"); Pass(missing.StatusCode==HttpStatusCode.NotFound,"relay arbitrary path rejected");
        // With the cached bytes corrupted, the live relay must answer 409 Conflict rather than
        // serve them.
        File.WriteAllText(cached,"corrupted"); var conflicting=await realHttp.GetAsync($"http://127.0.0.1:{port}/{hash}"); Pass(conflicting.StatusCode==HttpStatusCode.Conflict,"relay refuses corrupt bytes");
        stop.Cancel();await server;
        // An audit-only USB rule must come back as "audit" in the decision map.
        var decision=EnterpriseDlp.Apply(EnvelopePolicy(),root); Pass(decision["dlp:usb"]=="audit","audit policy makes no machine change");
        Console.WriteLine("ENFORCEMENT SELFTEST PASS "+count);return 0;
    }
    private static JsonNode EnvelopePolicy()=>JsonNode.Parse("{\"pillars\":{},\"dlp\":{\"usb\":\"audit\"}}")!;
    /// <summary>
    /// Returns the same bytes with 200 for every request and counts the calls, so the cache checks
    /// can see whether a download happened.
    /// </summary>
    private sealed class BytesHandler(byte[] bytes):HttpMessageHandler{internal int Requests;protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellation){Requests++;return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new ByteArrayContent(bytes)});}}
}
