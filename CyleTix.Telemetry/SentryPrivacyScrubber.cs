using System.Text.RegularExpressions;

namespace CyleTix.Telemetry;

/// <summary>Removes what identifies the user from text before it is stored or sent.</summary>
public static class SentryPrivacyScrubber
{
    private static readonly Regex WindowsProfile = new(@"(?i)([a-z]:\\(?:users|documents and settings)\\)[^\\/\r\n""']+", RegexOptions.Compiled);
    private static readonly Regex UnixProfile = new(@"(/(?:home|Users)/)[^/\s""']+", RegexOptions.Compiled);
    private static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);

    public static string ScrubUserPii(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        string s = WindowsProfile.Replace(text, "$1<user>");
        s = UnixProfile.Replace(s, "$1<user>");
        s = Email.Replace(s, "<email>");
        s = ReplaceWord(s, Environment.UserName, "<user>");
        s = ReplaceWord(s, Environment.MachineName, "<machine>");
        return s;
    }

    // Names shorter than three characters would also hit ordinary words, so they stay.
    private static string ReplaceWord(string text, string? word, string replacement) =>
        string.IsNullOrEmpty(word) || word!.Length < 3 ? text
            : Regex.Replace(text, @"(?<![A-Za-z0-9])" + Regex.Escape(word) + @"(?![A-Za-z0-9])", replacement, RegexOptions.IgnoreCase);
}
