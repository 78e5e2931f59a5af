using CyleTix.Detection;

namespace CyleTix.Tests.Detection;

public class DefinitionFreshnessTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 6, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Wire_form_round_trips_and_stays_one_field()
    {
        // The source carries the status separator and a line break; neither may reach the wire.
        var snapshot = DefinitionFreshness.Evaluate(true, Now.AddDays(-2), "Feed ¤ one\nline", Now.AddDays(6), Now);
        snapshot.Ring = "canary";
        snapshot.RecoveryState = "RolledBack";
        snapshot.RollbackReason = "bad_signature";
        snapshot.RollbackTime = Now.ToString("O");
        string wire = DefinitionFreshness.ToWire(snapshot);
        Assert.DoesNotContain("¤", wire);
        Assert.DoesNotContain("\n", wire);
        var back = DefinitionFreshness.FromWire(wire);
        Assert.Equal(("Fresh", snapshot.ReleaseTime, "Feed ¤ one\nline", snapshot.Expiry, "canary", "RolledBack", "bad_signature", snapshot.RollbackTime),
            (back.State, back.ReleaseTime, back.Source, back.Expiry, back.Ring, back.RecoveryState, back.RollbackReason, back.RollbackTime));
        Assert.Equal("Unavailable", DefinitionFreshness.FromWire("").State);
        Assert.Equal("Unavailable", DefinitionFreshness.FromWire("not a snapshot").State);
    }

    [Fact]
    public void State_follows_expiry_and_age_levels_follow_days()
    {
        Assert.Equal("Fresh", DefinitionFreshness.Evaluate(true, Now.AddDays(-7), "s", Now.AddTicks(1), Now).State);
        Assert.Equal("Stale", DefinitionFreshness.Evaluate(true, Now.AddDays(-8), "s", Now, Now).State);
        var unavailable = DefinitionFreshness.Evaluate(false, Now, "s", Now.AddDays(8), Now);
        Assert.Equal(("Unavailable", ""), (unavailable.State, unavailable.ReleaseTime));
        Assert.Equal(0, DefinitionFreshness.AgeDays(Now.AddHours(5), Now));
        Assert.Equal(7, DefinitionFreshness.AgeDays(Now.AddDays(-7).AddHours(-23), Now));
        Assert.Equal(new[] { 0, 1, 1, 2 }, new[] { 7, 8, 14, 15 }.Select(DefinitionFreshness.AgeLevel));
    }
}
