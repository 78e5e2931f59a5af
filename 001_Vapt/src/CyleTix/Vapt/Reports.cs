/*
 * Renders a sequence of assessments as indented JSON, a self-contained HTML page, or a minimal
 * hand-built PDF. Html and Pdf walk the same assessment and finding fields; Html passes text
 * through E for HTML escaping, while Pdf passes each text line through Df, which keeps printable
 * ASCII only and escapes PDF string delimiters. Pdf wraps text at 92 characters, puts 53 lines on
 * each page, and writes the object list and cross-reference byte offsets itself.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace CyleTix.Vapt;

public static class Reports
{
    public static string Json(IEnumerable<Assessment> reports) => JsonSerializer.Serialize(reports, new JsonSerializerOptions { WriteIndented = true });
    public static string Html(IEnumerable<Assessment> reports)
    {
        var b = new StringBuilder("<!doctype html><html lang='en'><meta charset='utf-8'><title>CyleTix Security Audit</title><style>body{font:15px system-ui;max-width:1000px;margin:32px auto;color:#123}h1,h2{color:#064676}article{border:1px solid #ccd;padding:16px;margin:12px 0;break-inside:avoid}pre{white-space:pre-wrap} @media print{body{margin:0}}</style><h1>CyleTix Security Audit</h1><p>Independent module scores. Static candidates require review; CVSS vectors are indicative profiles, not confirmed exploitability.</p>");
        foreach (var r in reports)
        {
            b.Append($"<section><h2>{E(r.Module)}: {r.Score?.ToString() ?? "Unknown"}/100 · {E(r.Grade)}</h2><p>{E(r.Target)} · {r.At:u} · {r.Evaluated}/{r.Findings.Length} evaluated</p>");
            foreach (var l in r.Limitations) b.Append($"<p>{E(l)}</p>");
            // Passed is a nullable bool: false shows as Review, true as Pass, and null as Unknown.
            foreach (var f in r.Findings) b.Append($"<article><h3>{E(f.Check)} — {(f.Passed==false?"Review":f.Passed==true?"Pass":"Unknown")}</h3><p>{E(f.Evidence)}</p><p>{E(f.File)} {f.Line}</p><p>{E(f.Cwe)} · {E(f.Owasp)} · {E(f.CvssVector)} {f.Cvss}</p><p>{E(f.Remedy)}</p><pre>{E(f.Fix)}</pre></article>");
            b.Append("</section>");
        }
        return b.Append("</html>").ToString();
    }
    public static byte[] Pdf(IEnumerable<Assessment> reports)
    {
        var lines = new List<string>{ "CyleTix Security Audit", "Independent scores. Static candidates require review.", "CVSS profiles are indicative, not confirmed exploitability." };
        foreach (var r in reports) { lines.Add($"{r.Module}: {r.Score?.ToString() ?? "Unknown"}/100 Grade {r.Grade} ({r.Evaluated}/{r.Findings.Length})"); lines.Add(r.Target); lines.Add(r.At.ToString("u")); lines.AddRange(r.Limitations); foreach (var f in r.Findings) lines.AddRange([$"{f.Check}: {(f.Passed==false?"REVIEW":f.Passed==true?"PASS":"UNKNOWN")}", f.Evidence, $"{f.File}:{f.Line} {f.Cwe} {f.Owasp} {f.CvssVector} {f.Cvss}", f.Remedy, f.Fix, ""]); }
        // Line breaks become spaces first because the regex '.' does not match '\n'. Each line is
        // then cut into pieces of at most 92 characters. An empty line gives no match, so it adds
        // nothing to the output.
        var wrapped = lines.SelectMany(l => System.Text.RegularExpressions.Regex.Matches(l.Replace('\r',' ').Replace('\n',' '), ".{1,92}").Select(m=>m.Value)).ToArray();
        var pages = wrapped.Chunk(53).ToArray();
        // Object ids are the list index plus one, so the catalog is 1, the pages tree is 2 and the
        // font is 3. Slot 2 is held empty because its Kids list is only known after the page loop.
        var objects = new List<string>{"<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>"};
        var pageRefs = new List<string>();
        // Each page uses two consecutive ids, the page dictionary and then its content stream, so
        // the first page gets 4 and 5. /Length must be the ASCII byte count of the content.
        for (int i=0;i<pages.Length;i++){ int id=objects.Count+1; pageRefs.Add($"{id} 0 R"); objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {id+1} 0 R >>"); var content=$"BT /F1 9 Tf 35 755 Td 13 TL {string.Join(" ", pages[i].Select(s=>"("+Df(s)+") Tj T*"))} (Page {i+1}/{pages.Length}) Tj ET"; objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}\nendstream"); }
        objects[1]=$"<< /Type /Pages /Count {pages.Length} /Kids [{string.Join(" ", pageRefs)}] >>";
        // The leading 0 in xref stands for object 0, the free-list head written as the 65535 f
        // entry.
        using var o=new MemoryStream(); W("%PDF-1.4\n"); var xref=new List<long>{0};
        // Each offset is the stream position just before its object is written, formatted as a
        // 10-digit field. startxref points at the xref table itself.
        for(int i=0;i<objects.Count;i++){xref.Add(o.Position);W($"{i+1} 0 obj\n{objects[i]}\nendobj\n");} long start=o.Position; W($"xref\n0 {xref.Count}\n0000000000 65535 f \n"); foreach(var off in xref.Skip(1)) W($"{off:0000000000} 00000 n \n"); W($"trailer\n<< /Size {xref.Count} /Root 1 0 R >>\nstartxref\n{start}\n%%EOF\n"); return o.ToArray();
        void W(string s)=>o.Write(Encoding.ASCII.GetBytes(s));
    }
    internal static string E(string? s)=>WebUtility.HtmlEncode(s??"");
    /// <summary>
    /// Characters outside 32..126 become '?' so the ASCII byte counts stay exact. Backslashes are
    /// escaped before parentheses so the added backslashes are not doubled.
    /// </summary>
    internal static string Df(string s)=>new string(s.Select(c=>c>=32&&c<=126?c:'?').ToArray()).Replace("\\","\\\\").Replace("(","\\(").Replace(")","\\)");
}
