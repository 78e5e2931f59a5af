/*
 * Scores free text offline for scam signs: each word list is one category that adds at most one
 * reason key, and the number of keys sets the level. Input is lowercased once, so all matching is
 * case-insensitive.
 */
using System.Text.RegularExpressions;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Advisory, offline heuristic (never auto-blocks). Returns a risk level + a small set of
/// reason keys (resolved to localized strings by the UI).
/// </summary>
public static class LocalScamHeuristics
{
    public sealed record Result(ScamLevel Level, IReadOnlyList<string> ReasonKeys);

    private static readonly string[] UrgencyWords =
        { "urgent", "verify", "suspend", "act now", "immediately", "within 24 hours", "account locked", "your account has been", "final notice" };
    private static readonly string[] MoneyWords =
        { "won", "prize", "lottery", "gift card", "claim", "reward", "cash", "winner", "refund" };
    private static readonly string[] CredentialWords =
        { "password", "log in", "login", "confirm your identity", "verify your account", "ssn", "otp", "cvv", "bank details", "card number" };
    private static readonly string[] Lookalikes =
        { "paypa1", "g00gle", "micros0ft", "amaz0n", "faceb00k", "app1e", "netf1ix", "1nstagram", "0ffice365" };
    private static readonly string[] SuspiciousTlds =
        { ".help", ".xyz", ".top", ".zip", ".review", ".country", ".click", ".support", ".rest" };
    private static readonly string[] Shorteners =
        { "bit.ly", "tinyurl.com", "t.co/", "goo.gl", "is.gd", "cutt.ly", "rebrand.ly" };

    /// <summary>
    /// Example: "URGENT: claim your prize at bit.ly/x" hits urgency, money and shortener, giving
    /// three keys and ScamLevel.Scam. Empty or whitespace input returns Safe with no reasons.
    /// </summary>
    public static Result Analyze(string input)
    {
        var reasons = new List<string>();
        if (string.IsNullOrWhiteSpace(input)) return new Result(ScamLevel.Safe, reasons);

        var text = input.ToLowerInvariant();

        // Matches a literal dotted-quad host after http or https; octet values are not
        // range-checked.
        if (Regex.IsMatch(text, @"https?://\d{1,3}(\.\d{1,3}){3}")) reasons.Add("ai.reason.ip_url");
        if (Lookalikes.Any(text.Contains)) reasons.Add("ai.reason.lookalike");
        if (UrgencyWords.Any(text.Contains)) reasons.Add("ai.reason.urgency");
        // Money words need word boundaries, so "won" does not fire on "wonder"; the other lists
        // match plain substrings, so "login" also fires inside "loginpage".
        if (MoneyWords.Any(w => Regex.IsMatch(text, @"\b" + Regex.Escape(w) + @"\b"))) reasons.Add("ai.reason.money");
        if (CredentialWords.Any(text.Contains)) reasons.Add("ai.reason.credential");
        if (SuspiciousTlds.Any(text.Contains)) reasons.Add("ai.reason.tld");
        if (Shorteners.Any(text.Contains)) reasons.Add("ai.reason.shortener");

        // Three or more distinct reason categories mean Scam, one or two Suspicious.
        var level = reasons.Count switch { >= 3 => ScamLevel.Scam, >= 1 => ScamLevel.Suspicious, _ => ScamLevel.Safe };
        return new Result(level, reasons);
    }
}
