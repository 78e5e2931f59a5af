using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using CyleTix.Vapt;

namespace CyleTix.Tests.Vapt;

public class ReportTests
{
    [Fact]
    public void JsonHtmlAndPdfReportsOfAnAssessment()
    {
        var source = SourceScanner.Folder(SourceScanTests.Tree(("Page.php", "<?php\n$sql = \"DELETE FROM t WHERE id=\" . $id;\n")));
        var odd = new Assessment("Installer", "<script>alert(1)</script> (x) \\ é", DateTimeOffset.UtcNow,
            [new Finding("long", "Long evidence", null, new string('a', 200), "Fix it.")], ["A limitation\r\nover two lines"]);
        Assessment[] reports = [source, odd];

        using (var json = JsonDocument.Parse(Reports.Json(reports)))
        {
            var first = json.RootElement[0];
            Assert.Equal("Source Code", first.GetProperty("Module").GetString());
            Assert.Equal(83, first.GetProperty("Score").GetInt32());
            Assert.Equal("B", first.GetProperty("Grade").GetString());
            Assert.Equal("Page.php", first.GetProperty("Findings").EnumerateArray().Single(f => f.GetProperty("Passed").ValueKind == JsonValueKind.False).GetProperty("File").GetString());
        }

        var html = Reports.Html(reports);
        Assert.Contains("Source Code: 83/100 · B", html);
        Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", html);
        Assert.DoesNotContain("<script>", html);

        var pdf = Reports.Pdf(reports);
        var dir = Path.Combine(Path.GetTempPath(), "vapt-report-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "assessments.pdf"), pdf);
        // pdftoppm (poppler-utils) must open and render every page without complaint.
        using var p = Process.Start(new ProcessStartInfo("pdftoppm", "-r 20 -png assessments.pdf page") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true })!;
        var errors = p.StandardError.ReadToEnd(); p.WaitForExit();
        Assert.Equal("", errors);
        Assert.Equal(0, p.ExitCode);
        Assert.Single(Directory.GetFiles(dir, "page*.png"));
        var text = System.Text.Encoding.ASCII.GetString(pdf);
        Assert.Contains("(Source Code: 83/100 Grade B \\(6/6\\)) Tj", text);
        // Parentheses and backslash are escaped and the non-ASCII letter becomes '?'.
        Assert.Contains("(<script>alert\\(1\\)</script> \\(x\\) \\\\ ?) Tj", text);
    }
}
