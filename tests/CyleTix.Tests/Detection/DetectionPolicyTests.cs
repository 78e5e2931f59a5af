using CyleTix.Detection;
using CyleTix.Ipc;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Detection;

public class DetectionPolicyTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 6, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Directory_order_puts_the_newer_readable_set_first()
    {
        Assert.Equal(new[] { "active", "bundled" }, PavDirectorySelector.Order("bundled", "active", f => f == "active" ? Now : Now.AddDays(-1)));
        Assert.Equal(new[] { "bundled", "active" }, PavDirectorySelector.Order("bundled", "active", f => f == "active" ? Now.AddDays(-1) : Now));
        // An active set whose core does not verify goes last; it is not dropped.
        Assert.Equal(new[] { "bundled", "active" }, PavDirectorySelector.Order("bundled", "active", f => f == "active" ? throw new InvalidDataException("Invalid PAV signature") : Now.AddDays(-30)));
    }

    [Fact]
    public void Script_policy_flags_hidden_download_and_run_only()
    {
        Assert.True(ScriptInspectionPolicy.IsObfuscatedDownloadCradle("$u=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('aHR0cDovL3guZXhhbXBsZS9h'));IEX (New-Object Net.WebClient).DownloadString($u)"));
        // Downloading and running without hiding anything, or hiding without downloading, is not a cradle.
        Assert.False(ScriptInspectionPolicy.IsObfuscatedDownloadCradle("Invoke-WebRequest https://x.example/tool.zip -OutFile tool.zip; Start-Process setup.exe"));
        Assert.False(ScriptInspectionPolicy.IsObfuscatedDownloadCradle("$b=[Convert]::FromBase64String($s); Invoke-Expression $text"));
        string sep = Path.DirectorySeparatorChar.ToString();
        Assert.True(ScriptInspectionPolicy.IsDevelopmentPath(Path.Combine(Path.GetTempPath(), "work", "node_modules", "x", "run.js")));
        Assert.True(ScriptInspectionPolicy.IsDevelopmentPath(Path.Combine(Path.GetTempPath(), "repo", ".git", "hooks", "pre-commit")));
        Assert.False(ScriptInspectionPolicy.IsDevelopmentPath(Path.Combine(Path.GetTempPath(), "Downloads" + sep + "gitnode.ps1")));
    }

    [Fact]
    public void Caller_trust_rules_for_install_path_and_delegation()
    {
        string root = Path.Combine(Path.GetTempPath(), "ProgramFiles");
        Assert.True(WindowsCallerTrust.IsInstalledClientPath(Path.Combine(root, "CyleTix", "RalleRio.exe"), root));
        Assert.False(WindowsCallerTrust.IsInstalledClientPath(Path.Combine(root, "CyleTix-other", "RalleRio.exe"), root));
        Assert.False(WindowsCallerTrust.IsInstalledClientPath(Path.Combine(root, "CyleTix", "sub", "RalleRio.exe"), root));
        Assert.True(WindowsCallerTrust.CanDelegate("S-1-5-21-1001", false, "S-1-5-21-1001", false));
        Assert.False(WindowsCallerTrust.CanDelegate("S-1-5-18", true, "S-1-5-21-1001", false));
        Assert.False(WindowsCallerTrust.CanDelegate("S-1-5-21-1001", true, "S-1-5-21-1001", false));
        // Without Authenticode here, no file can prove the first-party signature.
        Assert.False(WindowsCallerTrust.IsFirstPartyBinary(typeof(WindowsCallerTrust).Assembly.Location));
    }

    [Fact]
    public void Outlook_message_is_incomplete_not_clean()
    {
        using var message = new MemoryStream(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
        Assert.Throws<InvalidDataException>(() => EmailSecurityInspector.Inspect(message, "mail.msg", (_, _) => null));
        using var plain = new MemoryStream("Content-Type: text/plain\r\n\r\nCYLETIX MARKER"u8.ToArray());
        Assert.Equal("part:message.bin", EmailSecurityInspector.Inspect(plain, "mail.eml", (s, n) => new StreamReader(s).ReadToEnd().Contains("CYLETIX MARKER") ? "part:" + n : null));
    }

    [Fact]
    public void Multipart_child_without_headers_is_inspected_from_its_first_line()
    {
        using var mail = new MemoryStream("Content-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\n\r\nCYLETIX MARKER\r\n\r\nsecond\r\n--b--\r\n"u8.ToArray());
        Assert.NotNull(EmailSecurityInspector.Inspect(mail, "mail.eml", (s, n) => new StreamReader(s).ReadToEnd().Contains("CYLETIX MARKER") ? "part:" + n : null));
    }
}
