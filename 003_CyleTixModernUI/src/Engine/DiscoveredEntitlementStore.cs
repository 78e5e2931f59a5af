/*
 * Keeps one subscription snapshot as JSON in the app's data directory so that a discovered
 * entitlement can be resumed later. Sign-in results go through SaveFromSignIn into Save, which
 * overwrites the single file. Load reads it back and rejects missing, invalid-purchase or week-old
 * entries, and HasPaidPending adds status and expiry checks on top of Load. File errors are
 * swallowed, so callers get a no-op or null instead of an exception.
 */
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

public static class DiscoveredEntitlementStore
{
    private static string Path_ => System.IO.Path.Combine(AppPaths.DataDir, "discovered-entitlement.json");

    public sealed record Snapshot(
        string Email,
        int PurchaseId,
        string Product,
        string Plan,
        string Status,
        string ExpiryYmd,
        int SeatsUsed,
        int SeatsTotal,
        string KeyMasked,
        bool CanProtect,
        bool ThisDeviceBound,
        DateTime SavedUtc);

    public static void Save(Snapshot snap)
    {
        try
        {
            // Snapshots without a positive purchase id are not written, which matches Load's
            // rejection of them.
            if (snap.PurchaseId <= 0) return;
            System.IO.Directory.CreateDirectory(AppPaths.DataDir);
            System.IO.File.WriteAllText(Path_, JsonSerializer.Serialize(snap));
        }
        catch
        {
            // fail silent
        }
    }

    public static void SaveFromSignIn(string email, AccountSignInActivationClient.SubscriptionOption sub, bool thisDeviceBound = false)
    {
        // A blank masked key is replaced with a placeholder so the display always has something to
        // show.
        Save(new Snapshot(
            email.Trim(),
            sub.PurchaseId,
            sub.Product,
            sub.Plan,
            sub.Status,
            sub.Expiry,
            sub.SeatsUsed,
            sub.SeatsTotal,
            string.IsNullOrWhiteSpace(sub.KeyMasked) ? "•••••" : sub.KeyMasked,
            sub.CanProtect,
            thisDeviceBound,
            DateTime.UtcNow));
    }

    public static Snapshot? Load()
    {
        try
        {
            if (!System.IO.File.Exists(Path_)) return null;
            // Malformed JSON throws here and falls into the catch, which yields null.
            var snap = JsonSerializer.Deserialize<Snapshot>(System.IO.File.ReadAllText(Path_));
            if (snap is null || snap.PurchaseId <= 0) return null;
            // Don't trust a cache that is very old (7 days → re-discover).
            if ((DateTime.UtcNow - snap.SavedUtc).TotalDays > 7) return null;
            return snap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>True when the cached snapshot represents a paid, non-expired subscription worth resuming.</summary>
    public static bool HasPaidPending(out Snapshot? snap)
    {
        snap = Load();
        if (snap is null) return false;
        if (!IsPaidStatus(snap.Status)) return false;
        // If the expiry can't be parsed, this check is skipped and the snapshot still counts as
        // pending. Expiry is compared by date, so a subscription that expires today still passes.
        if (TryParseExpiryUtc(snap.ExpiryYmd, out var exp) && exp < DateTime.UtcNow.Date) return false;
        return true;
    }

    public static void Clear()
    {
        try { if (System.IO.File.Exists(Path_)) System.IO.File.Delete(Path_); } catch { }
    }

    public static bool IsPaidStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return true; // unknown ⇒ assume fine
        var s = status.Trim().ToLowerInvariant();
        // The match ignores case and surrounding whitespace, so " Active " becomes "active" and
        // matches.
        return s is "active" or "assigned" or "paid" or "ok";
    }

    public static bool TryParseExpiryUtc(string? ymd, out DateTime utcDate)
    {
        utcDate = default;
        if (string.IsNullOrWhiteSpace(ymd)) return false;
        if (DateTime.TryParse(ymd, out var d))
        {
            // The time of day is dropped, and the value is labeled UTC without any time-zone
            // conversion.
            utcDate = DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            return true;
        }
        return false;
    }
}
