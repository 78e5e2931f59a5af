/*
 * Tests matching files against a hash rule file in an engine folder. Samples and rule files are
 * written under a temp folder that Dispose removes. A file whose SHA-256 is listed gets the rule's
 * name as its verdict. Unlisted or missing files, and any rule file that is malformed or lacks its
 * header, give no match.
 */
extern alias service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using service::BrinoZo;

namespace CyleTix.Tests.Net48.Service;

public class HashRulesTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "hashrules-" + Guid.NewGuid().ToString("N"));

    public HashRulesTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    private static string Sha(string text)
    {
        using var sha = SHA256.Create();
        // Lower-case hex with the dashes removed, the form written into the rule files here.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    private string Sample(string name, string text)
    {
        string p = Path.Combine(dir, name);
        File.WriteAllText(p, text);
        return p;
    }

    private string RuleFile(string subdir, string body)
    {
        string d = Path.Combine(dir, subdir);
        Directory.CreateDirectory(d);
        // Writes the required header line first and the rule lines after it, under the file name
        // the matcher reads.
        File.WriteAllText(Path.Combine(d, CyleTixHashRules.FileName), CyleTixHashRules.Header + "\n" + body);
        return d;
    }

    [Fact]
    public void FileWhoseHashIsListedGetsTheRuleVerdict()
    {
        string bad = Sample("bad.bin", "bad content");
        string good = Sample("good.bin", "good content");
        // The hash is written upper-case after a comment line, so matching must ignore case and
        // skip lines starting with #; hash and name are tab-separated.
        string engine = RuleFile("ok", "# comment\n" + Sha("bad content").ToUpperInvariant() + "\tCyleTix.Hash.Bad_1\n");
        var log = new List<string>();
        Assert.Equal("CyleTix.Hash.Bad_1", CyleTixHashRules.MatchFile(bad, engine, log.Add));
        Assert.True(CyleTixHashRules.IsHashRuleVerdict("CyleTix.Hash.Bad_1"));
        // Neither an unlisted file nor a path that does not exist matches; the missing file yields
        // null rather than an exception.
        Assert.Null(CyleTixHashRules.MatchFile(good, engine, log.Add));
        Assert.Null(CyleTixHashRules.MatchFile(Path.Combine(dir, "absent"), engine, log.Add));
        // A match is reported through the log callback along with its detection source.
        Assert.Contains(log, l => l.Contains("DetectionSource=CYLETIX_HASH_RULE"));
    }

    [Fact]
    public void AnyBadLineRejectsTheWholeRuleFile()
    {
        string bad = Sample("bad.bin", "bad content");
        string h = Sha("bad content");
        // Each case holds one bad part: a name without the expected prefix, a name with a space, a
        // hash one character short, the same hash twice in different case, or an unparseable line
        // after a good one.
        var cases = new Dictionary<string, string>
        {
            ["name without prefix"] = h + "\tTrojan.X\n",
            ["name with space"] = h + "\tCyleTix.Hash.A B\n",
            ["short hash"] = h.Substring(1) + "\tCyleTix.Hash.A\n",
            ["duplicate"] = h + "\tCyleTix.Hash.A\n" + h.ToUpperInvariant() + "\tCyleTix.Hash.B\n",
            ["good then bad"] = h + "\tCyleTix.Hash.A\nnonsense\n",
        };
        int i = 0;
        foreach (var c in cases)
        {
            string engine = RuleFile("case" + i++, c.Value);
            Assert.False(CyleTixHashRules.TryParse(Path.Combine(engine, CyleTixHashRules.FileName), out var rules, out var error), c.Key);
            Assert.Empty(rules);
            Assert.NotEqual("", error);
            // With the file rejected, even the listed hash finds nothing, and a null log callback
            // is accepted.
            Assert.Null(CyleTixHashRules.MatchFile(bad, engine, null));
        }
        string noHeader = Path.Combine(dir, "noheader");
        Directory.CreateDirectory(noHeader);
        File.WriteAllText(Path.Combine(noHeader, CyleTixHashRules.FileName), h + "\tCyleTix.Hash.A\n");
        // A file without the header line is ignored in the same way.
        Assert.Null(CyleTixHashRules.MatchFile(bad, noHeader, null));
    }
}
