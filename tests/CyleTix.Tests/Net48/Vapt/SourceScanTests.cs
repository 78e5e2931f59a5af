using System.IO;
using System.Linq;
using CyleTix.Vapt;

namespace CyleTix.Tests.Vapt;

public class SourceScanTests
{
    internal static string Tree(params (string Path, string Text)[] files)
    {
        var root = Path.Combine(Path.GetTempPath(), "vapt-source-" + Guid.NewGuid().ToString("N"));
        foreach (var (path, text) in files) { var full = Path.Combine(root, path); Directory.CreateDirectory(Path.GetDirectoryName(full)!); File.WriteAllText(full, text); }
        Directory.CreateDirectory(root); return root;
    }

    const string Clean = "namespace Demo;\npublic static class Adder\n{\n    public static int Add(int a, int b) => a + b;\n}\n";

    [Fact]
    public void PlantedSecretIsFoundAtItsLineAndRedacted()
    {
        var root = Tree(("src/Adder.cs", Clean), ("src/Config/Settings.cs", "namespace Demo;\nstatic class Settings {\n    const string password = \"Hunter2Secret!\";\n}\n"));
        var a = SourceScanner.Folder(root);
        var secret = Assert.Single(a.Findings, f => f.Id == "secret");
        Assert.False(secret.Passed);
        Assert.Equal("src/Config/Settings.cs", secret.File);
        Assert.Equal(3, secret.Line);
        Assert.DoesNotContain("Hunter2Secret", secret.Evidence);
        Assert.Contains("password = \"<redacted>\"", secret.Evidence);
        // Five rules without a hit pass, the secret fails: 5 of 6.
        Assert.Equal(83, a.Score);
        Assert.Equal("Source Code", a.Module);
    }

    [Fact]
    public void CleanFolderPassesEveryRule()
    {
        var a = SourceScanner.Folder(Tree(("Adder.cs", Clean), ("bin/Leftover.cs", "var password = \"Hunter2Secret!\";")));
        Assert.Equal(6, a.Findings.Length);
        Assert.All(a.Findings, f => Assert.True(f.Passed));
        Assert.Equal("No candidate in 1 source files", a.Findings[0].Evidence);
        Assert.Equal(100, a.Score);
    }

    [Fact]
    public void MissingOrSourcelessFolderIsNotEvaluated()
    {
        var missing = SourceScanner.Folder(Path.Combine(Path.GetTempPath(), "vapt-none-" + Guid.NewGuid().ToString("N")));
        Assert.Empty(missing.Findings);
        Assert.Null(missing.Score);
        Assert.Contains(missing.Limitations, l => l.StartsWith("Folder not found"));
        var binary = SourceScanner.Folder(Tree(("blob.json", "\0\0\0")));
        Assert.Null(binary.Score);
        Assert.Contains("Links, binary files and files over 2 MiB were skipped.", binary.Limitations);
    }

    [Fact]
    public void RepositoryPresetPrefixesFilesAndMergesLimitations()
    {
        var root = Tree(("src/App.php", "<?php\n$rows = $db->query(\"SELECT * FROM users WHERE id=\" . $_GET['id']);\n"), ("installer/Setup.cs", Clean));
        var a = SourcePresets.Repository(root, false);
        var sql = Assert.Single(a.Findings, f => f.Id == "sql" && f.Passed == false);
        Assert.Equal("src/App.php", sql.File);
        Assert.Equal(2, sql.Line);
        // Rule passes carry no file, so they stay unprefixed; the banner and each message appear once.
        Assert.Contains(a.Findings, f => f.Passed == true && f.File is null);
        Assert.Equal(a.Limitations.Distinct().Count(), a.Limitations.Length);
        Assert.Equal(3, a.Limitations.Count(l => l.StartsWith("Folder not found")));
    }

    [Fact]
    public void RedactMasksSecretsProfilesAndMail()
    {
        Assert.Equal("Setup-1.0.3.exe", SourceScanner.Redact("Setup-1.0.3.exe"));
        Assert.Equal(@"C:\Users\<user>\Desktop\api_key=<redacted>", SourceScanner.Redact(@"C:\Users\alice\Desktop\api_key=abc123def"));
        Assert.Equal("contact <email>, key <redacted>", SourceScanner.Redact("contact alice@example.com, key AKIAABCDEFGHIJKLMNOP"));
    }
}
