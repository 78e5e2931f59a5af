using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CyleTix.Vapt;

namespace CyleTix.Tests.Vapt;

public class InstallerScanTests
{
    static string Write(string name, byte[] content)
    {
        var dir = Path.Combine(Path.GetTempPath(), "vapt-installer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir); var path = Path.Combine(dir, name); File.WriteAllBytes(path, content); return path;
    }

    static Finding One(Assessment a, string id) => Assert.Single(a.Findings, f => f.Id == id);

    [Fact]
    public void ScanOfBuiltPeReadsMitigationsSectionsAndImports()
    {
        // ASLR (0x40) and NX (0x100) set; no CFG, no high-entropy VA.
        var pe = PeFixture.Build(0x0140);
        var a = InstallerScanner.Scan(Write("Setup.EXE", pe));
        Assert.Equal("Installer", a.Module);
        Assert.Equal("Setup.EXE", a.Target);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(pe)), One(a, "sha256").Evidence);
        Assert.True(One(a, "aslr").Passed);
        Assert.True(One(a, "dep").Passed);
        Assert.False(One(a, "cfg").Passed);
        Assert.True(One(a, "section-rwx").Passed);
        Assert.Equal("Section .idata", One(a, "section-rwx").Evidence);
        var injection = One(a, "imports-injection");
        Assert.Null(injection.Passed);
        Assert.Contains("CreateRemoteThread", injection.Evidence);
        Assert.DoesNotContain("GetProcAddress", injection.Evidence);
        Assert.False(One(a, "imports-banned").Passed);
        Assert.Contains("strcpy", One(a, "imports-banned").Evidence);
        Assert.Null(One(a, "manifest").Passed);
        Assert.Null(One(a, "digest").Passed);
        // Off Windows the trust query is one Unknown finding; no detection provider gives another.
        Assert.Equal("Requires Windows", One(a, "trust").Evidence);
        Assert.Null(One(a, "detection").Passed);
    }

    [Fact]
    public void CleanImportsPassAndMalformedImportNameFailsOnlyTheImportCheck()
    {
        var clean = InstallerScanner.Scan(Write("clean.dll", PeFixture.Build(0x0140, "memcpy")));
        Assert.True(One(clean, "imports-banned").Passed);
        Assert.Equal("2 modules, 3 named imports inspected", One(clean, "imports-banned").Evidence);

        var broken = InstallerScanner.Scan(Write("broken.dll", PeFixture.Build(0x0140, "str\u0001py")));
        Assert.False(One(broken, "imports").Passed);
        Assert.DoesNotContain(broken.Findings, f => f.Id == "imports-banned");
        Assert.True(One(broken, "aslr").Passed);
    }

    [Fact]
    public void NonPeExecutableIsReportedNotThrown()
    {
        var a = InstallerScanner.Scan(Write("notes.exe", System.Text.Encoding.ASCII.GetBytes("This is a text file, not a program.\n")));
        Assert.False(One(a, "pe-invalid").Passed);
        Assert.DoesNotContain(a.Findings, f => f.Id == "aslr");
        Assert.True(One(a, "sha256").Passed);
    }

    [Fact]
    public void OtherExtensionsAreRefusedBeforeReading()
    {
        Assert.Throws<ArgumentException>(() => InstallerScanner.Scan(Write("setup.txt", PeFixture.Build(0x0140))));
    }
}
