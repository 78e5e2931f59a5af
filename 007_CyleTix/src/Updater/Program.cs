using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace CyleTix.Updater;

/// <summary>
/// CyleTixUpdater.exe. "--manual-stage setup target manifest-url" (started elevated by the GUI's
/// AppUpdateHandoff) stages an update and starts the staged copy of this program with the job file;
/// "--background" (started by the service) checks, stages and installs per policy.json (BackgroundUpdate);
/// a single job file path carries out a staged job.
/// </summary>
internal static class Program
{
    /// <summary>The publisher the signed manifest and the job file name.</summary>
    internal const string Publisher = "CyleTix Private Limited";

    internal sealed record VerifyResult(bool Ok, string Reason, string? Publisher);

    internal static async Task<int> Main(string[] args)
    {
        if (args.Length == 4 && args[0] == "--manual-stage")
        {
            DateTimeOffset startedAt = DateTimeOffset.UtcNow; int code;
            try { code = await ManualUpdate.StageAsync(args[1], args[2], args[3]); }
            catch (Exception ex) { Console.Error.WriteLine("manual-stage: " + ex.Message); code = 1; }
            // The GUI shows this file (BackgroundApplicationUpdateStatus); 0 means the job started.
            WriteResult("manual-stage-result.json", new { ok = code == 0, code, at = DateTimeOffset.UtcNow.ToString("o"), startedAt = startedAt.ToString("o") });
            return code;
        }
        if (args.Length == 1 && args[0] == "--background") return await BackgroundUpdate.RunAsync();
        if (args.Length == 1 && File.Exists(args[0])) return UpdateJob.Run(args[0]);
        Console.Error.WriteLine("usage: CyleTixUpdater --manual-stage <setup> <target-version> <manifest-url> | CyleTixUpdater --background | CyleTixUpdater <update-job.json>");
        return 2;
    }

    /// <summary>
    /// A valid Authenticode signature (Windows only) whose signer's common name is the publisher.
    /// </summary>
    internal static VerifyResult VerifyPublisher(string path)
    {
        try
        {
            if (!File.Exists(path)) return new(false, "file_missing", null);
            if (!AuthenticodeTrust.IsValid(path)) return new(false, "authenticode_invalid", null);
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            string subject = cert.Subject ?? "";
            string publisherName = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            return string.Equals(publisherName, Publisher, StringComparison.OrdinalIgnoreCase) ? new(true, "ok", subject) : new(false, "wrong_publisher", subject);
        }
        catch { return new(false, "unsigned_or_unreadable", null); }
    }

    internal static void WriteResult(string name, object result)
    {
        try { BackgroundUpdate.SecureRoot(); File.WriteAllText(Path.Combine(BackgroundUpdate.Root, name), JsonSerializer.Serialize(result)); }
        catch (Exception ex) { Console.Error.WriteLine(name + ": " + ex.Message); }
    }
}
