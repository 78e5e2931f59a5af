using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CyleTix.ModernUI.Engine;
using CyleTix.Updater;

namespace CyleTix.Tests.Net10.Updater;

/// <summary>
/// Runs the built CyleTixUpdater --background from a folder laid out like the install (as
/// ManualStageTests). The manifest is served over https from loopback with a certificate made here,
/// which the updater trusts through SSL_CERT_FILE; off Windows the setup's publisher check is as far
/// as a newer version gets, so the install decision is tested through InstallNow.
/// </summary>
public sealed class BackgroundUpdateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("updater-bg-").FullName;
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly RSA _key = RSA.Create(2048);
    private string Installed => Path.Combine(_root, "CyleTix");
    private string Stage => Path.Combine(Installed, ".update-stage");

    public BackgroundUpdateTests()
    {
        Directory.CreateDirectory(Stage);
        foreach (string f in BackgroundUpdate.BundleFiles)
            File.Copy(Path.Combine(AppContext.BaseDirectory, f == "CyleTixUpdater.exe" ? "CyleTixUpdater" : f), Path.Combine(Installed, f));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "CyleTixUpdater.dll"), Path.Combine(Installed, "RalleRio.exe")); // the release, 1.0.4.1
        File.WriteAllText(Path.Combine(_root, "key.xml"), _key.ToXmlString(false));
        using var certKey = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", certKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder(); san.AddDnsName("localhost"); request.CertificateExtensions.Add(san.Build());
        var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Path.Combine(_root, "ca.pem"), cert.ExportCertificatePem());
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using TcpClient client = await _listener.AcceptTcpClientAsync();
                try
                {
                    using var ssl = new SslStream(client.GetStream()); await ssl.AuthenticateAsServerAsync(cert);
                    var reader = new StreamReader(ssl); string path = (await reader.ReadLineAsync())!.Split(' ')[1];
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    byte[] body = _files.GetValueOrDefault(path) ?? Array.Empty<byte>();
                    await ssl.WriteAsync(Encoding.ASCII.GetBytes((_files.ContainsKey(path) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
                    await ssl.WriteAsync(body);
                }
                catch (Exception) { }
            }
        });
    }

    public void Dispose() { _listener.Stop(); Directory.Delete(_root, true); }

    private string Url(string path) => "https://localhost:" + ((IPEndPoint)_listener.LocalEndpoint).Port + path;

    private void Serve(string version, RSA signer, byte[] setup)
    {
        string json = JsonSerializer.Serialize(new { schema_version = 1, channel = "app", version, url = Url("/setup.exe"), size = setup.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(setup)), publisher = "CyleTix Private Limited", rollback_version = "1.0.4.1" });
        _files["/app.json"] = Encoding.UTF8.GetBytes(json);
        _files["/app.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.SignData(AppUpdateManifestVerifier.CanonicalBytesForSign(json), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        _files["/setup.exe"] = setup;
    }

    private (int exit, BackgroundState? state) Run(bool enabled)
    {
        File.WriteAllText(Path.Combine(Stage, "policy.json"), JsonSerializer.Serialize(new BackgroundPolicy { Enabled = enabled, AllowInstall = true, ManifestUrl = Url("/app.json"), PublicKeyPath = Path.Combine(_root, "key.xml") }));
        var info = new ProcessStartInfo(Path.Combine(Installed, "CyleTixUpdater.exe")) { WorkingDirectory = _root, UseShellExecute = false, RedirectStandardError = true, ArgumentList = { "--background" } };
        info.Environment["SSL_CERT_FILE"] = Path.Combine(_root, "ca.pem");
        using var p = Process.Start(info)!;
        p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(30000));
        string status = Path.Combine(Stage, "status.json");
        return (p.ExitCode, File.Exists(status) ? JsonSerializer.Deserialize<BackgroundState>(File.ReadAllText(status)) : null);
    }

    [Fact]
    public void DisabledPolicy_DoesNothing()
    {
        Serve("1.0.4.2", _key, new byte[] { 1 });
        Assert.Equal((0, null), Run(false));
    }

    [Fact]
    public void Manifest_SignatureThenVersionThenSetupDecideTheStatus()
    {
        using var other = RSA.Create(2048);
        Serve("1.0.4.2", other, new byte[] { 1 });
        var (exit, state) = Run(true);
        Assert.Equal((1, "failed", "manifest_signature_invalid"), (exit, state!.Status, state.Detail));
        Serve("1.0.4.1", _key, new byte[] { 1 });
        (exit, state) = Run(true);
        Assert.Equal((0, "idle", ""), (exit, state!.Status, state.Candidate));
        // A newer version is downloaded and its hash checked; its publisher needs Windows.
        Serve("1.0.4.2", _key, new byte[] { 1, 2, 3 });
        (exit, state) = Run(true);
        Assert.Equal(("failed", "setup_publisher_invalid", "1.0.4.2"), (state!.Status, state.Detail, state.Candidate));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Stage, "background", "CyleTix-TotalSecurity-Setup-pending.exe")));
        _files["/setup.exe"] = new byte[] { 1, 2, 4 };
        File.Delete(Path.Combine(Stage, "background", "CyleTix-TotalSecurity-Setup-pending.exe"));
        Assert.Equal("setup_hash_mismatch", Run(true).state!.Detail);
    }

    [Fact]
    public void AutomaticJob_EndsTheScheduledInstallInStatus()
    {
        string setup = Path.Combine(_root, "setup.exe"); File.WriteAllText(setup, "setup");
        File.WriteAllText(Path.Combine(Stage, "status.json"), JsonSerializer.Serialize(new BackgroundState { Status = "install_scheduled", Candidate = "1.0.4.2" }));
        string job = Path.Combine(_root, "update-job.json");
        File.WriteAllText(job, JsonSerializer.Serialize(new { version = "1.0.4.1", target = "1.0.4.2", installer = setup, sha256 = BackgroundUpdate.Hash(setup), publisher = "CyleTix Private Limited", rollbackPath = setup, rollbackSha256 = BackgroundUpdate.Hash(setup), currentVersion = "1.0.4.1", automatic = true }));
        using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Installed, "CyleTixUpdater.exe")) { WorkingDirectory = _root, UseShellExecute = false, ArgumentList = { job } })!) { Assert.True(p.WaitForExit(30000)); Assert.Equal(40, p.ExitCode); }
        var state = JsonSerializer.Deserialize<BackgroundState>(File.ReadAllText(Path.Combine(Stage, "status.json")))!;
        Assert.Equal(("failed", "setup_verification_failed", "1.0.4.2"), (state.Status, state.Detail, state.Candidate));
    }

    [Fact]
    public void InstallNow_OnlyWhenAllowedAndInTheInstallHour()
    {
        var now = new DateTime(2026, 1, 1, 10, 30, 0, DateTimeKind.Utc);
        var state = new BackgroundState { NextCheckUtc = now.AddHours(2) };
        Assert.False(BackgroundUpdate.InstallNow(new BackgroundPolicy { AllowInstall = false }, state, now));
        Assert.True(BackgroundUpdate.InstallNow(new BackgroundPolicy { AllowInstall = true }, state, now));
        Assert.True(BackgroundUpdate.InstallNow(new BackgroundPolicy { AllowInstall = true, InstallHourUtc = 10 }, state, now));
        Assert.False(BackgroundUpdate.InstallNow(new BackgroundPolicy { AllowInstall = true, InstallHourUtc = 11 }, state, now));
        Assert.Equal(now.Date.AddHours(11), state.NextCheckUtc);
        Assert.False(BackgroundUpdate.InstallNow(new BackgroundPolicy { AllowInstall = true, InstallHourUtc = 9 }, state, now));
        Assert.Equal(now.Date.AddHours(11), state.NextCheckUtc);
    }
}
