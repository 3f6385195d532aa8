namespace JalriTix.Core.Analysis;

public static partial class LaunchCoach
{
    /// <summary>
    /// One start against the learned launch level: the measure the run can tell, the time lost
    /// against the best start at it, the verdict and its words. The verdict is "not-enough-starts"
    /// while the level is still being learned or holds no best for the measure. Counts only for a
    /// start with a green light. Null when the run tells no measure yet.
    /// </summary>
    public static LaunchReading? Judge(LaunchFacts f, double? slipLoss, Learned<LaunchLevel>? level, string game,
        string surface, UnitSystem unit)
    {
        var own = level is { Ready: true } ? level.Value : null;
        if (MeasureOf(f, own) is not { } m) return null;
        var e = new LaunchEvidence(f.HasWheels ? slipLoss : null, own?.BestStartSlip,
            f.MaxExcessKmh, own?.BestStartExcessKmh, f.RpmFall, own?.BestStartRpmFall,
            f.LowestRpm, own?.BestStartLowRpm, f.FirstShiftKmh, own?.BestStartShiftKmh,
            f.ReactionMove, own?.UsualReaction, own?.SpinLink, f.LimiterHit);
        double lost = m.Best is { } best ? Math.Round(Math.Max(0, m.Seconds - best), 3) : 0;
        var verdict = m.Best is null ? LaunchVerdicts.NotEnough : Verdict(f, e, lost, game);
        int still = level is { Ready: false } ? level.StillNeeded : 0;
        var (title, says, tryThis, headline) = Words(verdict, m.Key, m.Seconds, m.Best, lost, e, still, game, surface, unit);
        return new LaunchReading(verdict, m.Key, m.Seconds, m.Best, lost, f.Kind == "start" && f.GreenMissing is null,
            f.ReactionMove, still, m.M, title, says, tryThis, headline, e);
    }
}
