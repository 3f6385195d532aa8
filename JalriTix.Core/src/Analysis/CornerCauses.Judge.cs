namespace JalriTix.Core.Analysis;

public static partial class CornerCauses
{
    /// <summary>
    /// What cost a judged corner its time, with the signs its words and evidence are read from.
    /// Read in driving order: locked wheels, then an entry too fast for the corner, then the power
    /// overdone, then an entry slower than needed, the throttle late, and coasting. A corner that
    /// cost nothing has no cause; one that cost time for none of these is <see cref="Unclear"/>.
    /// </summary>
    public static (string? Cause, IReadOnlyList<string> Signs) Judge(CornerFacts f, Context x)
    {
        var signs = new List<string>();
        if (!x.CarriesSeconds)
            return (null, signs);

        if (LockedHow(f, x) is { } how)
        {
            if (how == LockedAtTurnIn)
                signs.Add("front-locked-at-turn-in");
            return (BrakeLocked, signs);
        }

        // What the exit paid: slow to get back on the power, or out slower than your own standard.
        if (f.SecondsToPower >= CauseTuning.SlowToPowerSeconds)
            signs.Add("slow-to-power");
        if (x.StandardExitKmh is { } standard && f.ExitKmh < CauseTuning.SlowExitShare * standard)
            signs.Add("slow-exit");

        // Too fast: still slowing late into the corner, after braking as hard as the run's hardest,
        // braking past the middle, or with the car unsettled; and the exit paid for it (or the power
        // never came though the road ran on).
        bool slide = f.SlideBeforeDeg is { } before && x.UsualSlideDeg is { } usual && ClearlyAbove(before, usual);
        bool hard = x.RunStrongestBrakeG > 0 && f.StrongestBrakeG >= CauseTuning.HardBrakingShare * x.RunStrongestBrakeG;
        bool unsettled = f.CorrectionsBefore >= CauseTuning.UnsettledCorrections || slide;
        bool exitPaid = signs.Count > 0 || f.SecondsToPower is null && !x.Linked;
        if (f.SlowestPct >= CauseTuning.LateSlowestPct && f.Handbrake != true && exitPaid
            && (hard || f.BrakePastMiddle >= CauseTuning.BrakePastMiddle || unsettled))
            return (TooFast, signs);

        // Too hard on the power: the driven wheels spun beyond your usual and cost drive, or a lift
        // had to catch a slide.
        if (SpinCheck(f, x.Slip) is { Costs: true })
            signs.Add("spin-above-usual");
        if (f.LiftsWithSlide > 0)
            signs.Add("lift-with-slide");
        if (signs.Contains("spin-above-usual") || signs.Contains("lift-with-slide"))
            return (TooHard, signs);

        // Too slow: held below your own standard with the slowest point early, the car settled and
        // well short of the grip the run showed.
        bool settled = (f.CorrectionsBefore ?? 0) <= CauseTuning.SettledCorrections && !slide;
        if (x.BelowStandard && settled && f.SlowestPct <= CauseTuning.EarlySlowestPct
            && f.LatGAtSlowest < CauseTuning.SlowCorneringShare * x.RunMostLatG)
            return (TooSlow, signs);

        // A late throttle counts only where the road let you use it, not into a linked corner.
        if (x.LateThrottle && !x.Linked)
            return (Late, signs);
        if (x.Coasted)
            return (Coasting, signs);
        return (Unclear, signs);
    }
}
