/*
 * Holds the family policy saved as JSON: a PBKDF2-hashed four-digit parent PIN, blocked domains
 * and categories, listed applications, and a daily study window in minutes since midnight. Load
 * checks what it reads, and Save writes through a temporary file. ParentalAppGuard uses
 * IsStudyTime and Applications. Blocks checks a domain against explicit domains plus the category
 * lists.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CyleTix.ModernUI.Engine;

namespace CyleTix.ModernUI.Engine;

internal sealed class ParentalControlPolicy
{
    public const int Iterations=600_000;
    public string Salt { get; set; } = "";
    public string PinHash { get; set; } = "";
    /// <summary>
    /// Stored with the hash so that verification uses the count the hash was made with, even if
    /// Iterations changes.
    /// </summary>
    public int PinIterations { get; set; } = Iterations;
    public string[] Categories { get; set; } = [];
    public string[] Domains { get; set; } = [];
    public string[] Applications { get; set; } = [];
    public bool StudyMode { get; set; }
    public int StartMinute { get; set; } = 16 * 60;
    public int EndMinute { get; set; } = 18 * 60;

    internal static readonly Dictionary<string,string[]> CategoryDomains=new() {
        ["adult"]=["pornhub.com","xvideos.com","bet365.com","stake.com"],
        ["social"]=["facebook.com","instagram.com","tiktok.com"],
        ["gaming"]=["store.steampowered.com","epicgames.com","roblox.com"],
        ["dating"]=["tinder.com","bumble.com","omegle.com"],
    };

    public static string PolicyPath => Path.Combine(AppPaths.DataDir,"parental-control.json");
    public bool HasPin => Salt.Length!=0 && PinHash.Length!=0;

    public static ParentalControlPolicy Load(string? path=null)
    {
        var file=path??PolicyPath; if (!File.Exists(file)) return new();
        // Files over 1 MiB, null JSON, null arrays, or minutes outside 0 to 1439 throw
        // IOException. A missing file yields the defaults.
        if (new FileInfo(file).Length > 1_048_576) throw new IOException("Family settings are too large. Review the saved policy.");
        var value=JsonSerializer.Deserialize<ParentalControlPolicy>(File.ReadAllText(file)) ?? throw new IOException("Family settings could not be read.");
        if (value.Categories is null || value.Domains is null || value.Applications is null || value.StartMinute is < 0 or >= 1440 || value.EndMinute is < 0 or >= 1440)
            throw new IOException("Family settings are invalid.");
        return value;
    }

    public bool VerifyPin(string pin)
    {
        // Counts outside 100,000 to 2,000,000 are refused, which bounds the cost of one check.
        // Malformed Base64 also returns false rather than throwing.
        if (!HasPin || PinIterations is < 100_000 or > 2_000_000) return false;
        try
        {
            var expected=Convert.FromBase64String(PinHash);
            var actual=Rfc2898DeriveBytes.Pbkdf2(pin,Convert.FromBase64String(Salt),PinIterations,HashAlgorithmName.SHA256,32);
            return CryptographicOperations.FixedTimeEquals(expected,actual);
        } catch (FormatException) { return false; }
    }

    public void SetPin(string next,string current="")
    {
        if (HasPin && !VerifyPin(current)) throw new UnauthorizedAccessException("Enter the current parent PIN.");
        if (next.Length!=4 || next.Any(c=>c<'0'||c>'9')) throw new ArgumentException("Choose exactly four digits.");
        // A fresh 32-byte salt is drawn on every PIN change, and the iteration count resets to
        // Iterations.
        var salt=RandomNumberGenerator.GetBytes(32); Salt=Convert.ToBase64String(salt); PinIterations=Iterations;
        PinHash=Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(next,salt,PinIterations,HashAlgorithmName.SHA256,32));
    }

    public void Save(string? path=null)
    {
        var file=path??PolicyPath; Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Writes the whole file under a unique temporary name and then moves it over the target,
        // so a failed write leaves the old file in place. The finally block removes the temporary
        // file if the move did not happen.
        try { File.WriteAllText(tmp,JsonSerializer.Serialize(this,new JsonSerializerOptions { WriteIndented=true })); File.Move(tmp,file,true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    public static string NormalizeDomain(string input)
    {
        // For example " Example.COM. " becomes example.com. Each label must be 1 to 63 characters
        // with no leading or trailing hyphen.
        var d=input.Trim().TrimEnd('.').ToLowerInvariant();
        if (d.Length is < 3 or > 253 || !d.Contains('.') || Uri.CheckHostName(d)!=UriHostNameType.Dns || d.Contains('/') || d.Contains(':') || d.Split('.').Any(s=>s.Length is < 1 or > 63 || s.StartsWith('-') || s.EndsWith('-')))
            throw new ArgumentException("Enter a domain such as example.com, without a web address or path.");
        return d;
    }

    public bool IsStudyTime(DateTime now)
    {
        var m=now.Hour*60+now.Minute; if (!StudyMode) return false; if (StartMinute==EndMinute) return true;
        // A window may cross midnight. With start 1320 (22:00) and end 420 (07:00), 23:30 gives
        // 1410 and is inside, while 12:00 gives 720 and is outside. Equal start and end means all
        // day.
        return StartMinute<EndMinute ? m>=StartMinute && m<EndMinute : m>=StartMinute || m<EndMinute;
    }

    /// <summary>
    /// Unknown category names are ignored, and duplicates are removed ignoring case.
    /// </summary>
    public IEnumerable<string> BlockedDomains() => Domains.Concat(Categories.Where(CategoryDomains.ContainsKey).SelectMany(c=>CategoryDomains[c])).Distinct(StringComparer.OrdinalIgnoreCase);
    public bool Blocks(string domain) => BlockedDomains().Any(d=>NetworkProtectionStatusProvider.DomainMatches(domain,d));
}
