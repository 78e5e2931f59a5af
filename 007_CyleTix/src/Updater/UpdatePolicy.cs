using System.Text.RegularExpressions;

namespace CyleTix.Updater;

internal static class UpdatePolicy
{
    /// <summary>
    /// Four dotted decimal parts, as the GUI hands a target over ("1.0.4.1"), that Version.Parse
    /// accepts. \z rather than $, so a trailing newline fails.
    /// </summary>
    internal static bool IsExactNumericVersion(string? value) => value is not null && Regex.IsMatch(value, @"^\d+\.\d+\.\d+\.\d+\z") && Version.TryParse(value, out _);
}
