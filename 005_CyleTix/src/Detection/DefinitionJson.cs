namespace CyleTix.Detection;

using System.Text.Json;

/// <summary>
/// The one JSON form of definition packages, envelopes and headers. Signatures cover the bytes
/// Write produces, so every reader and writer goes through the same options.
/// </summary>
public static class DefinitionJson
{
    /// <summary>
    /// Upper bound for a definition file read from disk, the same as the feed transport limit.
    /// </summary>
    public const long MaximumFileBytes = 256L * 1024 * 1024;
    static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, MaxDepth = 16 };

    /// <summary>
    /// Malformed JSON and a null document both become InvalidDataException, the error loaders
    /// already treat as a rejected definition set.
    /// </summary>
    public static T Read<T>(byte[] json)
    {
        try { return JsonSerializer.Deserialize<T>(json, Options) ?? throw new InvalidDataException("Empty definition document"); }
        catch (JsonException e) { throw new InvalidDataException("Malformed definition document", e); }
        catch (NotSupportedException e) { throw new InvalidDataException("Malformed definition document", e); }
    }

    public static byte[] Write<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <summary>
    /// Reads a definition input file with the checks every input gets: it must be a regular file,
    /// not a link, and within the size limit.
    /// </summary>
    public static byte[] ReadFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Definition input missing", path);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked definition input");
        if (info.Length > MaximumFileBytes) throw new InvalidDataException("Definition input size limit");
        return File.ReadAllBytes(path);
    }
}

public sealed record SignedEnvelope(string Algorithm, string Payload, string Signature);

public sealed record Indicator(string Id, string Sha256, string Source, string Licence, DateTimeOffset FirstSeen, DateTimeOffset Expires, string Review, string RightsEvidence);

/// <summary>
/// One signed first-party definition package. Lists default to empty so a package that leaves
/// one out still validates on counts rather than failing on null.
/// </summary>
public sealed class DefinitionPackage
{
    public int Schema { get; set; }
    public long Sequence { get; set; }
    public long RollbackTarget { get; set; }
    public string Ring { get; set; } = "";
    public string Source { get; set; } = "";
    public string Licence { get; set; } = "";
    public string MinimumEngineVersion { get; set; } = "";
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset Expires { get; set; }
    public List<Indicator> Hashes { get; set; } = new();
    public List<SourceRule> Rules { get; set; } = new();
    public List<string> RevokedHashes { get; set; } = new();
}
