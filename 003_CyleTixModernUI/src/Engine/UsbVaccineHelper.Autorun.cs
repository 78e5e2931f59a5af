namespace CyleTix.ModernUI.Engine;

internal static partial class UsbVaccineHelper
{
    /// <summary>
    /// Read a drive's <c>autorun.inf</c> (a file, not the vaccination directory, at most 64 KiB, never
    /// through a reparse point). Any <c>open</c>, <c>shellexecute</c> or <c>shell\…\command</c> entry makes
    /// it suspicious; the files those entries name that exist on the drive itself are the targets.
    /// </summary>
    internal static Inspection InspectAutorun(string rootPath)
    {
        var targets = new List<string>();
        bool suspicious = false;
        try
        {
            string root = Path.GetFullPath(rootPath);
            string path = Path.Combine(root, "autorun.inf");
            if (!File.Exists(path) || !SafePath(path) || new FileInfo(path).Length > 64 * 1024)
                return new Inspection(false, targets);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.StartsWith(";", StringComparison.Ordinal)) continue;
                string key = line.Substring(0, eq).Trim();
                bool command = key.Equals("open", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("shellexecute", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("shell\\", StringComparison.OrdinalIgnoreCase) && key.EndsWith("\\command", StringComparison.OrdinalIgnoreCase);
                if (!command) continue;
                suspicious = true;
                string value = line.Substring(eq + 1).Trim();
                // The program is the first token: a quoted path, or everything up to the first space.
                string program = value.StartsWith("\"", StringComparison.Ordinal)
                    ? value.Substring(1, Math.Max(0, value.IndexOf('"', 1) - 1))
                    : value.Split(' ')[0];
                if (program.Length == 0 || program.IndexOfAny(Path.GetInvalidPathChars()) >= 0) continue;
                string target = Path.GetFullPath(Path.Combine(root, program.TrimStart('\\', '/')));
                // Only files on this drive are queued; a target outside the root is never followed.
                if (target.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(target) && SafePath(target)
                    && !targets.Contains(target, StringComparer.OrdinalIgnoreCase))
                    targets.Add(target);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A drive removed mid-read is treated like one without an autorun.
        }
        return new Inspection(suspicious, targets);
    }
}
