using System.Net;
using CyleTix.EnterpriseAgent;

namespace CyleTix.Tests.EnterpriseAgent;

public class DevicePolicyTests
{
    private static readonly UsbIdentity[] Allow = [new("1234", "ABCD", "unit-1")];

    [Fact]
    public void Evaluate_AllowsOnlyExactPhysicalIdentity()
    {
        Assert.True(DevicePolicy.Evaluate(@"USB\VID_1234&PID_abcd\UNIT-1", Allow).Allowed);
        Assert.False(DevicePolicy.Evaluate(@"USB\VID_1234&PID_ABCD\unit-2", Allow).Allowed);
        Assert.False(DevicePolicy.Evaluate(@"USB\VID_1234&PID_ABCD&MI_00\unit-1", Allow).Allowed);
        Assert.False(DevicePolicy.Evaluate(@"USB\VID_1234&PID_ABCD\unit-1", []).Allowed);
        Assert.Throws<ArgumentException>(() => DevicePolicy.Evaluate(@"USB\VID_1234&PID_ABCD\unit-1", [new UsbIdentity("12", "ABCD", "unit-1")]));
        Assert.Throws<ArgumentException>(() => DevicePolicy.Evaluate(new string('A', 513), Allow));
    }

    [Fact]
    public void IsUsbNetworkAdapter_OnlyNetClassOverUsbOrRndis()
    {
        Assert.True(DevicePolicy.IsUsbNetworkAdapter(@"USB\VID_1234&PID_ABCD\unit-1", "Net", "usbncm"));
        Assert.True(DevicePolicy.IsUsbNetworkAdapter(@"PCI\VEN_1", "Net", "RNDISMP"));
        Assert.False(DevicePolicy.IsUsbNetworkAdapter(@"USB\VID_1234&PID_ABCD\unit-1", "DiskDrive", "USBSTOR"));
        Assert.False(DevicePolicy.IsUsbNetworkAdapter(@"PCI\VEN_1", "Net", "e1000"));
    }
}

public class MailPostureTests
{
    [Fact]
    public void Analyze_TriagesHeaders_NeverClaimsVerification()
    {
        var r = MailPosture.Analyze("From: sender@a.invalid\r\nReply-To: recipient@b.invalid\r\nSubject: one\r\nSubject: two\r\n" +
            "Authentication-Results: forged; spf=fail dkim=pass\r\n dmarc=fail\r\n\r\nbody\r\nContent-Disposition: attachment; filename=x.txt\r\n");
        Assert.False(r.AuthenticationCryptographicallyVerified);
        Assert.Equal(new[] { "duplicate-subject", "missing-dkim-signature", "authentication-results-untrusted-local-claim", "spf-reported-failure", "dmarc-reported-failure", "reply-to-domain-mismatch" }, r.Findings);
        Assert.Equal(1, r.MimeAttachmentHeaders);

        Assert.Contains("missing-from", MailPosture.Analyze("Subject: x\n\n").Findings);
    }

    [Fact]
    public void Analyze_TakesTheDomainOfTheAngleAddressNotOfTheDisplayName()
    {
        var r = MailPosture.Analyze("From: \"ceo@b.invalid\" <ceo@a.invalid>\r\nReply-To: r@b.invalid\r\n\r\nbody");
        Assert.Contains("reply-to-domain-mismatch", r.Findings);
    }

    [Theory]
    [InlineData("not mail")]
    [InlineData("no colon here\n\nbody")]
    [InlineData("Bad Name: x\n\nbody")]
    [InlineData("From: a@b\0\n\nbody")]
    public void Analyze_MalformedOrBinary_Rejected(string eml)
    {
        Assert.Throws<InvalidDataException>(() => MailPosture.Analyze(eml));
    }
}

public class RemoteAccessGuardTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-10-31T12:00:00Z");

    private static string Event(string ip, int logonType = 10, int id = 4625, string provider = "Microsoft-Windows-Security-Auditing") =>
        "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System>" +
        $"<Provider Name=\"{provider}\"/><EventID>{id}</EventID><TimeCreated SystemTime=\"2026-10-31T11:59:00Z\"/><EventRecordID>7</EventRecordID>" +
        $"</System><EventData><Data Name=\"LogonType\">{logonType}</Data><Data Name=\"IpAddress\">{ip}</Data></EventData></Event>";

    [Fact]
    public void ParseFailure_OnlyRemoteFailedLogonsFromAuditing()
    {
        var f = EndpointSecurityPolicy.ParseFailure(Event("::ffff:192.168.1.10"))!;
        Assert.Equal(new RemoteLoginFailure(7, DateTimeOffset.Parse("2026-10-31T11:59:00Z"), "192.168.1.10", 10), f);
        Assert.Equal(3, EndpointSecurityPolicy.ParseFailure(Event("10.0.0.5", 3))!.LogonType);

        foreach (var local in new[] { "127.0.0.1", "::1", "-", "0.0.0.0", "255.255.255.255" })
            Assert.Null(EndpointSecurityPolicy.ParseFailure(Event(local)));
        Assert.Null(EndpointSecurityPolicy.ParseFailure(Event("192.168.1.10", 2)));
        Assert.Null(EndpointSecurityPolicy.ParseFailure(Event("192.168.1.10", id: 4624)));
        Assert.Null(EndpointSecurityPolicy.ParseFailure(Event("192.168.1.10", provider: "fixture")));
        Assert.Throws<InvalidDataException>(() => EndpointSecurityPolicy.ParseFailure(new string(' ', 65_537)));
    }

    [Fact]
    public void RemoteBlocks_BlocksSourcesAtThresholdWithinWindow()
    {
        var failures = Enumerable.Range(1, 5).Select(i => new RemoteLoginFailure(i, Now.AddSeconds(-i), "192.168.1.10")).ToArray();

        var block = Assert.Single(EndpointSecurityPolicy.RemoteBlocks(failures, Now, 5, 300, 900, []));
        Assert.Equal(new RemoteBlock("192.168.1.10", 5, Now.AddSeconds(899)), block);

        Assert.Empty(EndpointSecurityPolicy.RemoteBlocks(failures.Take(4), Now, 5, 300, 900, []));
        Assert.Empty(EndpointSecurityPolicy.RemoteBlocks(Enumerable.Repeat(failures[0], 10), Now, 5, 300, 900, []));
        Assert.Empty(EndpointSecurityPolicy.RemoteBlocks(failures, Now, 5, 300, 900, ["192.168.1.10"]));
        Assert.Empty(EndpointSecurityPolicy.RemoteBlocks(failures, Now.AddSeconds(301), 5, 300, 900, []));
        Assert.Empty(EndpointSecurityPolicy.RemoteBlocks(failures, Now.AddSeconds(-20), 5, 300, 900, []));
        Assert.Empty(EndpointSecurityPolicy.RemoteBlocks(failures.Select(f => f with { LogonType = 2 }), Now, 5, 300, 900, []));
        Assert.Throws<InvalidDataException>(() => EndpointSecurityPolicy.RemoteBlocks(failures, Now, 1, 300, 900, []));
        Assert.Throws<FormatException>(() => EndpointSecurityPolicy.RemoteBlocks(failures, Now, 5, 300, 900, ["not-an-ip"]));
    }
}

public class EndpointSecurityPolicyTests
{
    [Fact]
    public void DuringOfficeHours_EndExclusive_OvernightCountsPreviousDay()
    {
        var office = new OfficeSchedule("UTC", [1, 2, 3, 4, 5], 540, 1080);
        Assert.True(EndpointSecurityPolicy.DuringOfficeHours(office, DateTimeOffset.Parse("2026-11-02T09:00:00Z")));
        Assert.False(EndpointSecurityPolicy.DuringOfficeHours(office, DateTimeOffset.Parse("2026-11-02T18:00:00Z")));
        Assert.False(EndpointSecurityPolicy.DuringOfficeHours(office, DateTimeOffset.Parse("2026-10-31T12:00:00Z")));

        var overnight = new OfficeSchedule("UTC", [5], 1320, 120);
        Assert.True(EndpointSecurityPolicy.DuringOfficeHours(overnight, DateTimeOffset.Parse("2026-10-30T23:00:00Z")));
        Assert.True(EndpointSecurityPolicy.DuringOfficeHours(overnight, DateTimeOffset.Parse("2026-10-31T01:00:00Z")));
        Assert.False(EndpointSecurityPolicy.DuringOfficeHours(overnight, DateTimeOffset.Parse("2026-10-31T02:00:00Z")));

        Assert.Throws<InvalidDataException>(() => EndpointSecurityPolicy.DuringOfficeHours(office with { EndMinute = 540 }, DateTimeOffset.UtcNow));
        Assert.Throws<InvalidDataException>(() => EndpointSecurityPolicy.DuringOfficeHours(office with { Days = [7] }, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void InLabSubnet_OnlyHostsOfAPrivateNarrowSubnet()
    {
        Assert.True(EndpointSecurityPolicy.InLabSubnet("172.20.10.5", "172.20.10.6", 24));
        foreach (var outside in new[] { "8.8.8.8", "172.20.11.5", "172.20.10.0", "172.20.10.255", "127.0.0.1", "::1", "x" })
            Assert.False(EndpointSecurityPolicy.InLabSubnet(outside, "172.20.10.6", 24));
        Assert.False(EndpointSecurityPolicy.InLabSubnet("172.20.10.5", "172.20.10.6", 16));
        Assert.False(EndpointSecurityPolicy.InLabSubnet("8.8.8.9", "8.8.8.8", 24));
    }
}

public class ServerRolesTests
{
    [Fact]
    public void Candidates_OnePerKnownRole_AllReviewRequired()
    {
        var c = ServerRoles.Candidates(["Web-Server", "SQLServer", "AD-Domain-Services", "Hyper-V", "Print-Server", "FS-FileServer", "web-server", "unknown"]);
        Assert.Equal(new[] { "w3wp.exe", "sqlservr.exe", "lsass.exe", "vmms.exe", "spoolsv.exe", "" }, c.Select(r => r.Process));
        Assert.All(c, r => Assert.Equal("review-required", r.Mode));
        Assert.Empty(ServerRoles.Candidates(["unknown", "web-server"]));
    }
}
