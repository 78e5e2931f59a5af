// net48 members that 001 CyleTix.Vapt calls and .NET Framework (with Polyfill) lacks. Math.Log2 comes from
// DetectionCompat.cs.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

internal static class VaptCompat
{
    // MatchCollection is only a non-generic ICollection on .NET Framework (Reports.Pdf line wrapping).
    public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
}
