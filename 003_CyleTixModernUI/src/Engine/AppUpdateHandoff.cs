using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Builds the elevated start info that hands a verified setup over to the local updater helper.
/// Only forward updates between dotted four-part versions with an HTTPS manifest are accepted.
/// </summary>
internal static class AppUpdateHandoff
{
    /// <summary>
    /// Returns null unless every check passes. The helper is started elevated through the "runas"
    /// verb.
    /// </summary>
    internal static ProcessStartInfo? CreateForwardUpdateStartInfo(
        string helper, string setupPath, string current, string target, string manifest)
    {
        if (!IsDottedQuadVersion(current) || !IsDottedQuadVersion(target)
            || !Version.TryParse(current, out var currentVersion)
            || !Version.TryParse(target, out var targetVersion)
            || targetVersion <= currentVersion
            || !Uri.TryCreate(manifest, UriKind.Absolute, out var manifestUri)
            || manifestUri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(manifestUri.UserInfo))
            return null;

        // Absolute paths keep the helper independent of its working directory. ArgumentList quotes
        // each element separately.
        return new ProcessStartInfo(Path.GetFullPath(helper))
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(helper)),
            ArgumentList = { "--manual-stage", Path.GetFullPath(setupPath), target, manifest }
        };
    }

    /// <summary>
    /// \z rather than $, so a trailing newline fails the match.
    /// </summary>
    internal static bool IsDottedQuadVersion(string value) =>
        Regex.IsMatch(value, @"^\d+\.\d+\.\d+\.\d+\z");
}
