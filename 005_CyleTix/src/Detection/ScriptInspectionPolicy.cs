namespace CyleTix.Detection;

using System.Text.RegularExpressions;

public static class ScriptInspectionPolicy
{
    /// <summary>
    /// Folder names of source trees and build output, where scripts and fresh binaries are the
    /// developer's own work.
    /// </summary>
    static readonly string[] DevelopmentFolders = [".git", ".svn", ".hg", ".vs", "node_modules"];

    /// <summary>
    /// True for a path inside a version-control or package folder, or under the user's
    /// source\repos folder.
    /// </summary>
    public static bool IsDevelopmentPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        var parts = full.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => DevelopmentFolders.Contains(p, StringComparer.OrdinalIgnoreCase))) return true;
        string repos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "source", "repos") + Path.DirectorySeparatorChar;
        return full.StartsWith(repos, StringComparison.OrdinalIgnoreCase);
    }

    static readonly Regex Download = new(@"DownloadString|DownloadData|DownloadFile|Net\.WebClient|Invoke-WebRequest|\biwr\b|Invoke-RestMethod|\birm\b|Start-BitsTransfer|MSXML2\.XMLHTTP|WinHttp\.WinHttpRequest|\bcertutil\b[^\r\n]*-urlcache|\bbitsadmin\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Execute = new(@"Invoke-Expression|\bIEX\b|\.Invoke\(|Start-Process|\bExecute(Global)?\b|\bEval\s*\(|\bWScript\.Shell\b|\bShell\.Application\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Obfuscation = new(@"FromBase64String|-e(nc|ncodedcommand)?\s+[A-Za-z0-9+/=]{40,}|\[char\]\s*\d+\s*\+|-join\s*\(|\bChrW?\(\s*\d+\s*\)\s*&|String\.fromCharCode|-replace\s*'[^']*'\s*,\s*''|\[array\]::Reverse|`[a-z]`[a-z]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A download cradle fetches code and runs it. It counts as obfuscated when the text both
    /// downloads and executes and also hides what it runs (encoding, character arithmetic,
    /// joins or reversal).
    /// </summary>
    public static bool IsObfuscatedDownloadCradle(string text)
    {
        return !string.IsNullOrEmpty(text) && Download.IsMatch(text) && Execute.IsMatch(text) && Obfuscation.IsMatch(text);
    }
}
