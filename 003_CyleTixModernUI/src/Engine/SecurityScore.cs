namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Pure, unit-testable security score.
/// </summary>
public static class SecurityScore
{
    public static (int Score, ProtectionState State) Evaluate(
        bool engineReady, bool definitionsLoaded, int liveThreats,
        IReadOnlyList<ProtectionModule> modules, bool userModeShieldActive = false)
    {
        int score = 100;
        if (!engineReady) score -= 55;
        if (!definitionsLoaded) score -= 15;
        // Each live threat costs 10 points, capped at 30, so 5 threats cost the same 30 as 3.
        if (liveThreats > 0) score -= Math.Min(30, liveThreats * 10);

        // The real-time shield counts as active if either the caller reports it active or the
        // "rtshield" module is enabled; only otherwise are shield and module coverage penalised.
        var rt = modules?.FirstOrDefault(m => m.Id == "rtshield");
        // When the shield is active, missing modules cost nothing at all.
        if (!(userModeShieldActive || (rt is not null && rt.Enabled)))
        {
            if (rt is null || !rt.Enabled) score -= 10;
            int total = modules?.Count ?? 0;
            if (total > 0)
            {
                int on = modules!.Count(m => m.Enabled);
                double miss = 1.0 - on / (double)total;
                // Module coverage costs up to 10 points, rounded. For example, 3 of 8 modules
                // enabled gives 0.625 missing and 6 points off. .NET rounds to even, so 0.5 × 10 =
                // 5 exactly.
                score -= (int)Math.Round(miss * 10);
            }
        }

        // The worst case is 55 + 15 + 30 + 10 + 10 = 120 off, so the score is clamped at 0.
        score = Math.Max(0, Math.Min(100, score));

        ProtectionState state;
        // Threats, an engine that is not ready, or missing definitions always mean AtRisk,
        // whatever the score; otherwise the score must reach 85 or more for Protected.
        if (liveThreats > 0) state = ProtectionState.AtRisk;
        else if (!engineReady || !definitionsLoaded) state = ProtectionState.AtRisk;
        else if (score >= 85) state = ProtectionState.Protected;
        else state = ProtectionState.AtRisk;

        return (score, state);
    }
}
