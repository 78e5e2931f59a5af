using System;
using System.Linq;

namespace CyleTix.Vapt;

/// <summary>One discrete security check result — the unit every CVSS-scored finding is.</summary>
/// <param name="Passed"><c>null</c> = NOT EVALUATED, which is distinct from failed.</param>
/// <param name="CvssVector">Empty when passed or not yet vector-scored.</param>
/// <param name="Fix">The exact command or config that remediates it.</param>
public sealed record Finding(
    string Id,
    string Check,
    bool? Passed,
    string Evidence,
    string Remedy,
    string Cwe = "CWE-693",
    string Owasp = "A05:2021",
    string CvssVector = "",
    double? Cvss = null,
    string Fix = "",
    string? File = null,
    int? Line = null);

/// <summary>One run of a module, with its honesty contract enforced by construction.</summary>
public sealed record Assessment(string Module, string Target, DateTimeOffset At,
                                Finding[] Findings, string[] Limitations)
{
    /// <summary>0–100, or <c>null</c> when nothing was evaluated — never a fake score.</summary>
    public int? Score
    {
        get
        {
            // Not-evaluated findings stay in the denominator, so 3 passed, 1 failed and 1 not
            // evaluated gives 60. Math.Round rounds halves to even, so 62.5 becomes 62.
            return Findings.Length > 0 && Findings.Any(f => f.Passed is not null)
                ? (int) Math.Round(100.0 * Findings.Count(f => f.Passed == true) / Findings.Length)
                : null;
        }
    }

    /// <summary>
    /// A null score maps to "Unknown"; otherwise the first threshold met wins, so 96 is A and 49 is
    /// F.
    /// </summary>
    public string Grade => Score is not { } s ? "Unknown"
        : s >= 97 ? "A+" : s >= 90 ? "A" : s >= 80 ? "B" : s >= 70 ? "C" : s >= 60 ? "D"
        : s >= 50 ? "E" : "F";

    public int Evaluated => Findings.Count(f => f.Passed is not null);
}
