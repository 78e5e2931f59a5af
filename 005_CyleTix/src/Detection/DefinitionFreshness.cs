namespace CyleTix.Detection;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// Freshness of the installed first-party definitions, and its one-line wire form. The wire form
/// travels as the last field of the service's status message and inside one pipe reply, so it is
/// plain ASCII JSON with no line break and no field separator.
/// </summary>
public static class DefinitionFreshness
{
    /// <summary>
    /// Days after release at which the age warning turns amber, then red.
    /// </summary>
    public const int AmberDays = 7, RedDays = 14;

    /// <summary>
    /// The default encoder escapes every non-ASCII character, so a source name holding the status
    /// separator cannot split the message.
    /// </summary>
    public static string ToWire(FreshnessSnapshot snapshot) => JsonSerializer.Serialize(snapshot);

    /// <summary>
    /// An empty or unreadable value gives the default snapshot, state Unavailable.
    /// </summary>
    public static FreshnessSnapshot FromWire(string wire)
    {
        if (string.IsNullOrWhiteSpace(wire)) return new FreshnessSnapshot();
        try { return JsonSerializer.Deserialize<FreshnessSnapshot>(wire) ?? new FreshnessSnapshot(); }
        catch (JsonException) { return new FreshnessSnapshot(); }
    }

    /// <summary>
    /// Whole days since release, never negative; a release time in the future counts as age 0.
    /// </summary>
    public static int AgeDays(DateTimeOffset released, DateTimeOffset now) => now <= released ? 0 : (int)Math.Floor((now - released).TotalDays);

    /// <summary>
    /// Definitions that are not available carry no times. Available ones are Fresh until their
    /// expiry and Stale from then on.
    /// </summary>
    public static FreshnessSnapshot Evaluate(bool available, DateTimeOffset released, string source, DateTimeOffset expiry, DateTimeOffset now)
    {
        if (!available) return new FreshnessSnapshot();
        return new FreshnessSnapshot
        {
            State = now < expiry ? "Fresh" : "Stale",
            ReleaseTime = released.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            Source = source,
            Expiry = expiry.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// 0 for no warning, 1 for amber (older than AmberDays), 2 for red (older than RedDays).
    /// </summary>
    public static int AgeLevel(int days) => days > RedDays ? 2 : days > AmberDays ? 1 : 0;
}
