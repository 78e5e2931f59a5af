/*
 * Walks the folder tree and keeps only files whose extension is in Extensions or whose name starts
 * with .env. It reads each kept file's lines and tests every line against each regex in Rules,
 * keeping up to a capped number of hits per rule. It then builds one Assessment: the hits as
 * failed findings, one passed finding for each rule without a hit, and limitation notes for
 * whatever was skipped or capped. Redact masks both the folder name and every evidence line before
 * they leave the scanner.
 */
using System.Text.RegularExpressions;

namespace CyleTix.Vapt;

/// <summary>
/// Read-only heuristic scan of a source tree. Each rule is matched line by line; every hit is a Review
/// candidate with its file (relative to the scanned folder, '/'-separated) and line, and a rule without a hit
/// yields one passed finding. Evidence goes through Redact, so a secret found in the source never reaches a
/// report.
/// </summary>
public static class SourceScanner
{
    /// <summary>
    /// Every field except Pattern is copied unchanged into each Finding the rule produces.
    /// </summary>
    sealed record Rule(string Id, string Check, Regex Pattern, string Remedy, string Cwe, string Owasp);

    /// <summary>
    /// A rule's index here is also its index in the hits array, and findings come out in this
    /// order.
    /// </summary>
    static readonly Rule[] Rules =
    {
        new("secret", "Hard-coded secret", new(@"-----BEGIN (?:RSA |EC |DSA |OPENSSH |ENCRYPTED )?PRIVATE KEY-----|\bAKIA[0-9A-Z]{16}\b|\b(?:gh[pousr]_[A-Za-z0-9]{36}|xox[abps]-[A-Za-z0-9-]{10,}|sk_live_[A-Za-z0-9]{16,})|(?i:\b(?:password|passwd|pwd|secret|api[_-]?key|access[_-]?token|client[_-]?secret)[""']?\s*[:=]\s*[""'][^""'\s]{6,}[""'])"), "Move the secret to a protected store, rotate it, and keep it out of source control.", "CWE-798", "A07:2021"),
        new("sql", "SQL built from strings", new(@"(?i)\b(?:select\b.*\bfrom|insert\s+into|update\b.*\bset|delete\s+from)\b.*(?:[""']\s*[+.]\s*\$?\w|\{\w[^}]*\})"), "Use parameterised queries; never concatenate or interpolate input into SQL.", "CWE-89", "A03:2021"),
        new("command", "Shell or expression execution", new(@"(?i)\bUseShellExecute\s*=\s*true\b|\bInvoke-Expression\b|\biex\s*[\(\$]|\b(?:shell_exec|passthru|proc_open|popen|eval)\s*\(|\bcmd(?:\.exe)?\s+/c\b"), "Start fixed executables with argument lists; never pass input to a shell or evaluator.", "CWE-78", "A03:2021"),
        new("tls", "TLS certificate validation disabled", new(@"ServerCertificate(?:Custom)?ValidationCallback\s*[+]?=.*=>\s*true\b|DangerousAcceptAnyServerCertificateValidator|(?i:CURLOPT_SSL_VERIFY(?:PEER|HOST)\s*,\s*(?:false|0)\b|\bverify\s*=\s*False\b|rejectUnauthorized\s*:\s*false)"), "Keep platform certificate validation; pin the expected certificate where needed.", "CWE-295", "A02:2021"),
        new("deserialization", "Unsafe deserialization", new(@"\b(?:BinaryFormatter|NetDataContractSerializer|LosFormatter|SoapFormatter|ObjectStateFormatter)\b|TypeNameHandling\.(?:All|Auto|Objects|Arrays)\b|\bunserialize\s*\(|\bpickle\.loads?\s*\("), "Deserialize only fixed data types with a safe serializer.", "CWE-502", "A08:2021"),
        new("crypto", "Weak hash or cipher", new(@"\b(?:MD5|SHA1|DES|TripleDES|RC2)\.(?:Create|HashData)\b|\bnew\s+(?:MD5|SHA1|DES|TripleDES|RC2)CryptoServiceProvider\b|\bCipherMode\.ECB\b|\b(?:md5|sha1)\s*\("), "Use SHA-256 or stronger and authenticated encryption (AES-GCM).", "CWE-327", "A02:2021"),
    };

    /// <summary>
    /// Names like .env.local have the extension .local, so they are admitted by the .env prefix
    /// check instead of by this list.
    /// </summary>
    static readonly string[] Extensions = { ".cs", ".ps1", ".psm1", ".php", ".js", ".ts", ".py", ".sh", ".c", ".cpp", ".h", ".sql", ".json", ".config", ".xml", ".yml", ".yaml", ".ini", ".env" };
    static readonly string[] SkippedFolders = { ".git", ".vs", "bin", "obj", "node_modules" };
    /// <summary>
    /// The limitation texts near the end repeat these values as literals, so changing a constant
    /// means changing its message too.
    /// </summary>
    const long MaxFileBytes = 2 * 1024 * 1024; const int MaxFiles = 20000, MaxLine = 4096, MaxHitsPerRule = 200;

    public static Assessment Folder(string root, CancellationToken ct = default)
    {
        // The path is made absolute so root.Length can later cut the root off each file path to
        // give its relative form.
        root = Path.GetFullPath(root);
        // Trailing separators are trimmed first because GetFileName of a path ending in a
        // separator returns an empty string.
        var name = Redact(Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        var limits = new List<string> { "Read-only heuristic pattern scan of source text. Candidates require manual data-flow validation; no candidate is not proof of absence." };
        // A missing folder gives no findings at all, so no rule can show as passed.
        if (!Directory.Exists(root)) { limits.Add("Folder not found, nothing evaluated: " + name); return new("Source Code", name, DateTimeOffset.UtcNow, [], limits.ToArray()); }
        // One list per rule, matched to Rules by index.
        var hits = Rules.Select(_ => new List<Finding>()).ToArray(); int files = 0;
        bool skipped = false, unreadable = false, longLines = false, fileCap = false, hitCap = false;
        // Folders are walked with an explicit stack in ordinal order so results are stable; links are
        // never followed, so the scan stays inside the selected tree.
        var pending = new Stack<string>(); pending.Push(root);
        // Once the file cap is hit, the walk stops and any folders still on the stack are never
        // opened.
        while (pending.Count > 0 && !fileCap)
        {
            var dir = pending.Pop();
            string[] entries;
            // A folder that cannot be listed is noted as unreadable and skipped; the walk carries
            // on with the next folder.
            try { entries = Directory.GetFileSystemEntries(dir); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unreadable = true; continue; }
            Array.Sort(entries, StringComparer.Ordinal);
            // Subfolders are pushed in reverse ordinal order so they pop in ascending order: for
            // entries a and b, b is pushed first and a is scanned next. A folder's own files are
            // scanned before any of its subfolders.
            foreach (var path in entries.Where(Directory.Exists).Reverse())
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) skipped = true;
                else if (!SkippedFolders.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)) pending.Push(path);
            foreach (var path in entries.Where(File.Exists))
            {
                ct.ThrowIfCancellationRequested();
                // Checked before the cap, so files of other types never count toward MaxFiles.
                if (!Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) && !Path.GetFileName(path).StartsWith(".env", StringComparison.OrdinalIgnoreCase)) continue;
                // The cap is only reached when another eligible file turns up after 20000 have
                // been scanned, so fileCap means some files were left out.
                if (files >= MaxFiles) { fileCap = true; break; }
                var info = new FileInfo(path);
                // Link files and files over 2 MiB are skipped without being read.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > MaxFileBytes) { skipped = true; continue; }
                string[] lines;
                try { lines = File.ReadAllLines(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unreadable = true; continue; }
                // A NUL character marks a binary file, which the text rules cannot judge.
                if (lines.Any(l => l.IndexOf('\0') >= 0)) { skipped = true; continue; }
                // Counts only files actually scanned; this count decides whether any pass may be
                // reported and is shown in the pass evidence.
                files++;
                // With root /src and file /src/a/b.cs this gives a/b.cs; backslashes become '/' on
                // any platform.
                var rel = path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                for (int n = 0; n < lines.Length; n++)
                {
                    var line = lines[n];
                    // Only the matched text is cut; the line number still refers to the whole
                    // line.
                    if (line.Length > MaxLine) { line = line.Substring(0, MaxLine); longLines = true; }
                    for (int r = 0; r < Rules.Length; r++)
                    {
                        if (!Rules[r].Pattern.IsMatch(line)) continue;
                        // A full rule only records that it was capped, while the other rules keep
                        // testing the same line; one line can produce a finding for several rules.
                        if (hits[r].Count >= MaxHitsPerRule) { hitCap = true; continue; }
                        // Masking happens before the cut to 200 characters, so the cut cannot
                        // split a secret before Redact sees it whole.
                        var evidence = Redact(line.Trim());
                        hits[r].Add(new(Rules[r].Id, Rules[r].Check, false, evidence.Length > 200 ? evidence.Substring(0, 200) + "…" : evidence, Rules[r].Remedy, Rules[r].Cwe, Rules[r].Owasp, File: rel, Line: n + 1));
                    }
                }
            }
        }
        // With no source file read, nothing was evaluated, so no rule may report a pass.
        var findings = new List<Finding>();
        // A rule with hits reports only its hits; a rule without hits reports one pass that names
        // the number of files scanned.
        if (files > 0)
            for (int r = 0; r < Rules.Length; r++)
                findings.AddRange(hits[r].Count > 0 ? hits[r] : [new Finding(Rules[r].Id, Rules[r].Check, true, $"No candidate in {files} source files", Rules[r].Remedy, Rules[r].Cwe, Rules[r].Owasp)]);
        else limits.Add("No source files found, nothing evaluated: " + name);
        if (skipped) limits.Add("Links, binary files and files over 2 MiB were skipped.");
        if (unreadable) limits.Add("Unreadable files or folders were skipped.");
        if (longLines) limits.Add("Lines over 4096 characters were checked only in their first 4096.");
        if (fileCap) limits.Add("The scan stopped after 20000 source files.");
        if (hitCap) limits.Add("Only the first 200 candidates of a rule are listed.");
        return new("Source Code", name, DateTimeOffset.UtcNow, findings.ToArray(), limits.ToArray());
    }

    /// <summary>
    /// Group 1 holds a secret name and its separator, so only the value after it is replaced. The
    /// last alternative masks any run of 32 or more characters from the base64 or URL-safe alphabet
    /// that has at least one digit and one letter.
    /// </summary>
    static readonly Regex Secrets = new(@"(?i)(\b(?:password|passwd|pwd|secret|token|api[_-]?key|access[_-]?token|client[_-]?secret)[""']?\s*[:=]\s*[""']?)[^""'\s;,&]+|\bAKIA[0-9A-Z]{16}\b|\b(?:gh[pousr]_|xox[abps]-|sk_live_)[A-Za-z0-9_-]+|\b(?=[A-Za-z0-9+/_-]*\d)(?=[A-Za-z0-9+/_-]*[A-Za-z])[A-Za-z0-9+/_-]{32,}={0,2}");
    /// <summary>
    /// Keeps the Users or home segment in group 1 and replaces the next segment: /home/name/src
    /// becomes /home/&lt;user&gt;/src.
    /// </summary>
    static readonly Regex Profiles = new(@"(?i)([\\/](?:Users|home)[\\/])[^\\/\s""']+");
    static readonly Regex Mail = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");

    /// <summary>
    /// Masks what a report must not carry: the value of a secret assignment (the name stays), known token
    /// formats and long mixed letter-digit runs, the user name in a profile path, and e-mail addresses.
    /// </summary>
    public static string Redact(string value)
    {
        // For password = "abcdef12", group 1 is `password = "` and the result is password =
        // "<redacted>". Token and long-run matches have no group 1, so the whole match is
        // replaced.
        value = Secrets.Replace(value, m => m.Groups[1].Success ? m.Groups[1].Value + "<redacted>" : "<redacted>");
        value = Profiles.Replace(value, "$1<user>");
        // E-mail addresses are replaced last, after secrets and profile names.
        return Mail.Replace(value, "<email>");
    }
}
