/*
 * Works out why a run's standing start was slow and what to try next, comparing the run's start
 * facts with the driver's learned best level. MeasureOf picks which time the run can report: to a
 * second speed, to a first speed, or over a short distance. ForRun gathers slip calibration, start
 * facts and an estimated slip loss, then hands them to Judge. Verdict names one cause by testing
 * causes in a fixed order where the first match wins. TryOf and VerdictWords map a verdict to
 * advice and a short phrase, and Words builds the title, detail sentences and headline for it.
 */
using System.Globalization;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
/// Explains what slowed a run's start and what to try instead.
/// </summary>
public static partial class LaunchCoach
{
    /// <summary>
    /// The measure we can genuinely tell from this run.
    /// </summary>
    public static (string Key, double Seconds, double? Best, double M)? MeasureOf(LaunchFacts f, LaunchLevel? level)
    {
        // The order is the preference order: the second-speed time first, then the first-speed
        // time, then the short distance, whose metres are fixed at 30.
        var candidates = new (string Key, double? Seconds, double? Best, double? M)[]
        {
            ("100", f.ToSecondSeconds, level?.BestToSecond, f.ToSecondMetres),
            ("50", f.ToFirstSeconds, level?.BestToFirst, f.ToFirstMetres),
            ("30m", f.ToShortSeconds, level?.BestToShort, 30),
        };

        // Prefer a shared-speed measure we can prove against the owned level.
        foreach (var c in candidates)
        {
            // When a level exists, a measure is accepted only if the level also has a best for it;
            // with no level, any measure with a time is accepted. For example, with a to-second
            // time but no best for it, plus both a to-first time and its best, this pass returns
            // "50".
            if (c.Seconds is { } seconds && (level is null || c.Best is not null))
            {
                // Unknown metres fall back to 30.
                return (c.Key, seconds, c.Best, c.M ?? 30);
            }
        }

        // Otherwise the first measure the run can tell, with no best to compare.
        foreach (var c in candidates)
        {
            // This pass is reached only when a level exists but none of the timed measures has a
            // best, so the result carries no best.
            if (c.Seconds is { } seconds)
            {
                return (c.Key, seconds, null, c.M ?? 30);
            }
        }

        // Null when the run has no time for any measure.
        return null;
    }

    /// <summary>Distance this car owns to a measure, read from this run only.</summary>
    public static double? OwnedMetres(LaunchFacts f, Learned<LaunchLevel> level)
    {
        // Distance is given only for a "start" run with no missing-green flag, a ready learned
        // level, and a chosen measure that has a best to compare against; every other case yields
        // null.
        if (f.Kind != "start" || f.GreenMissing is not null
            || level is not { Ready: true, Value: { } own }
            || MeasureOf(f, own) is not { Best: not null } measure)
        {
            return null;
        }

        return measure.M;
    }

    /// <summary>
    /// Launch analysis for a run: why it was slow and what to try instead.
    /// </summary>
    public static LaunchReading? ForRun(Run run, SlipProfile? profile, UnitSystem unit, WheelSlipReview? slip = null,
        double? firstCornerMetres = null)
    {
        // Calibration and start facts already in a slip review are reused; otherwise they are
        // computed from the run.
        var calibration = slip?.Calibration ?? WheelSlip.Calibrate(run);
        var f = slip?.Start ?? Launch.Start(run, calibration, firstCornerMetres);

        double? loss = null;
        // Any exception while estimating slip loss leaves it null, so the launch is still judged
        // without it.
        try
        {
            // Slip loss is estimated only when the calibration found slip and the start facts have
            // wheel data.
            loss = calibration.HasSlip && f.HasWheels ? SlipRunFacts.LaunchSlip(run, calibration, f) : null;
        }
        catch (Exception)
        {
            loss = null;
        }

        // With no profile the launch level is null.
        return Judge(f, loss, profile?.Launch, run.Meta.Game, SlipProfile.SurfaceOf(run.Meta), unit);
    }

    /// <summary>*What slowed this run* — one start, against its own level.</summary>
    private static string Verdict(LaunchFacts f, LaunchEvidence e, double lost, string game)
    {
        // A jump start outranks every other cause, even a quick time.
        if (f.JumpStart)
        {
            return "jump-start";
        }

        // Lost time falling short of the threshold is about right; the 1e-9 margin keeps a value
        // equal to the threshold, despite rounding error, going on to the cause tests.
        if (lost < CauseTuning.LaunchAboutRightSeconds - 1e-9)
        {
            return "about-right";
        }

        // True when either slip value is missing or this run's slip is no worse than the best, so
        // a bog is not reported when the wheels also spun more.
        var slipSame = e.Slip is not { } slip || e.BestSlip is not { } best || slip <= best + 1e-9;
        // A bog needs the rev drop to reach the best drop plus LaunchBogRpm.
        if (e.RpmFall is { } fall && e.BestRpmFall is { } bestFall && fall >= bestFall + CauseTuning.LaunchBogRpm - 1e-9 && slipSame)
        {
            return "bogged-down";
        }

        // With wheel data, spin is judged by slip share or excess wheel speed, and only counts
        // when the spin link says more spin was slower; without wheel data, revs held higher than
        // the best stand in for spin.
        if (f.HasWheels)
        {
            if (((e.Slip is { } s && e.BestSlip is { } b && s >= b + CauseTuning.LaunchSpinPoints - 1e-9)
                || (e.ExcessKmh is { } exc && e.BestExcessKmh is { } bexc && exc >= bexc + CauseTuning.LaunchExcessKmh - 1e-9))
                && e.SpinLink == "more-spin-slower")
            {
                return "too-much-wheelspin";
            }
        }
        else if (e.LowRpm is { } hold && e.BestLowRpm is { } bestHold && hold >= bestHold + CauseTuning.LaunchRevsHighRpm - 1e-9)
        {
            return "revs-held-high";
        }
        // The reaction test is skipped for the game "dr2".
        if (game != "dr2" && e.Reaction is { } reaction && e.UsualReaction is { } usual &&
            reaction >= usual + CauseTuning.LaunchReactionSeconds - 1e-9)
        {
            return "slow-off-the-line";
        }

        // A shift speed that differs from the best in either direction counts.
        if (e.ShiftKmh is { } shift && e.BestShiftKmh is { } bestShift && Math.Abs(shift - bestShift) >= CauseTuning.LaunchShiftKmh - 1e-9)
        {
            return "shifted-early-or-late";
        }

        // Reached when time was lost but no cause matched.
        return "slower-reason-unclear";
    }

    /// <summary>The one thing to try, whatever the car's drive is.</summary>
    public static string? TryOf(string verdict, LaunchEvidence? e = null, string surface = "", UnitSystem unit = UnitSystem.Metric) => verdict switch
    {
        "jump-start" => "Wait for the green light, then go.",
        "bogged-down" => "Hold the revs higher before green, and let the clutch out quicker.",
        "too-much-wheelspin" when e?.Limiter == true && Loose(surface) => "Try starting in second gear.",
        "too-much-wheelspin" or "revs-held-high" => "Use less throttle off the line, then squeeze to full as the car grips.",
        "slow-off-the-line" => "Have the revs set before the last light, and go on green.",
        "shifted-early-or-late" => e?.BestShiftKmh is { } best
            ? $"Change up at about {Units.WriteSpeed(best, unit)}, as in your best starts."
            : "Change up where you did in your best starts.",
        "slower-reason-unclear" => "Launch the same way again, and compare the two starts on Telemetry.",
        "about-right" => "Keep the same routine at the next start.",
        _ => null,
    };

    /// <summary>The reason's own words, for sentences that already name a measurement.</summary>
    public static string VerdictWords(string verdict) => verdict switch
    {
        "jump-start" => "a jump start",
        "bogged-down" => "the engine bogging down",
        "too-much-wheelspin" => "too much wheelspin",
        "revs-held-high" => "the revs held high",
        "slow-off-the-line" => "a slow getaway",
        "shifted-early-or-late" => "the first gear change",
        "about-right" => "about right",
        _ => "a slow start with no clear reason",
    };

    /// <summary>
    /// Case-insensitive substring match, so an empty surface is never loose and the second-gear
    /// advice also needs the limiter to have been hit.
    /// </summary>
    static bool Loose(string surface) =>
        surface.Contains("gravel", StringComparison.OrdinalIgnoreCase) ||
        surface.Contains("snow", StringComparison.OrdinalIgnoreCase) ||
        surface.Contains("dirt", StringComparison.OrdinalIgnoreCase);

    /// <summary>A verdict's sentences over the measure the run could tell.</summary>
    private static (string Title, IReadOnlyList<string> Detail, string? Try, string Headline) Words(
        string verdict, string measure, double seconds, double? best, double lost, LaunchEvidence e,
        int still, string game, string surface, UnitSystem unit)
    {
        // Any measure key other than "100" or "50" is described as the short distance.
        var phrase = measure switch
        {
            "100" => $"to {Units.WriteSpeed(CauseTuning.LaunchSecondKmh, unit)}",
            "50" => $"to {Units.WriteSpeed(CauseTuning.LaunchFirstKmh, unit)}",
            _ => $"over the first {Units.WriteShort(CauseTuning.LaunchShortMetres, unit)}",
        };
        // Empty when there is no best; the empty string is dropped when detail is built.
        string Slower() => best is { } b ? $"That was {Sec(lost)} slower {phrase} than your best start, which took {Sec(b)}." : "";
        string Lost() => $"{Sec(lost)} slower than your best start";
        // Reaction sentence, added to the detail after the other lines.
        var lead = e.Reaction is { } r ? $"You got moving {Sec(r)} after green." : null;

        string title;
        string first;
        string? fact = null;
        string headline;
        switch (verdict)
        {
            // Returns at once with no time comparison.
            case "jump-start":
                return ("Launch: jump start",
                    ["You jumped the start, and the game gave you a penalty for it."],
                    TryOf(verdict), "Launch: you jumped the start. Wait for the green light.");

            case "bogged-down":
                title = "Launch: bogged down";
                first = "The engine bogged down off the line.";
                if (e.RpmFall is { } rpmFall && e.BestRpmFall is { } bestRpmFall)
                {
                    // The extra drop is rounded to tens of rpm.
                    fact = $"The revs dropped {Rpm(rpmFall - bestRpmFall)} rpm further than in your best starts.";
                }

                headline = $"Launch: the engine bogged down, {Lost()}. Hold the revs higher before green.";
                break;

            case "too-much-wheelspin":
                title = "Launch: too much wheelspin";
                first = "The wheels spun hard off the line.";
                // Repeats the slip test from Verdict; when the verdict came from excess wheel
                // speed instead, that is what gets described.
                fact = e.Slip is { } s && e.BestSlip is { } b && s >= b + CauseTuning.LaunchSpinPoints - 1e-9
                    ? $"Your driven wheels spun {Pct(s)} faster than the car, against {Pct(b)} in your best starts."
                    : e.ExcessKmh is { } excess && e.BestExcessKmh is { } bestExcess
                        ? $"Pulling away, your driven wheels ran {Units.WriteSpeed(excess, unit)} faster than the car, against {Units.WriteSpeed(bestExcess, unit)} in your best starts."
                        : null;
                headline = $"Launch: too much wheelspin, {Lost()}. Use less throttle off the line.";
                break;

            case "revs-held-high":
                title = "Launch: revs held high, slow to pick up speed";
                first = "The revs stayed high and the car was slow to pick up speed.";
                fact = e.LowRpm is { } low && e.BestLowRpm is { } bestLow
                    ? $"They held {Rpm(low - bestLow)} rpm above your best starts, so the wheels were likely spinning."
                    : "The wheels were likely spinning.";
                headline = $"Launch: revs held high, likely wheelspin, {Lost()}. Use less throttle off the line.";
                break;

            case "slow-off-the-line":
                title = "Launch: slow off the line";
                first = "You were slow to get going after green.";
                if (e.Reaction is { } rx && e.UsualReaction is { } usual)
                {
                    fact = $"You got moving {Sec(rx)} after green, against your usual {Sec(usual)}.";
                    // Cleared so the reaction time is not stated twice.
                    lead = null;
                }

                headline = $"Launch: slow off the line, {Lost()}. Go on green.";
                break;

            case "shifted-early-or-late":
                // A lifted comparison: if either speed is null it is false and the text reads as
                // late.
                var early = e.ShiftKmh < e.BestShiftKmh;
                title = early ? "Launch: changed up early" : "Launch: changed up late";
                first = early ? "You changed out of first gear early." : "You held first gear too long.";
                if (e.ShiftKmh is { } shift && e.BestShiftKmh is { } bestShift)
                {
                    fact = $"You changed up at {Units.WriteSpeed(shift, unit)}, against {Units.WriteSpeed(bestShift, unit)} in your best starts.";
                }

                headline = e.BestShiftKmh is { } best2
                    ? $"Launch: you changed up {(early ? "early" : "late")}, {Lost()}. Change up at about {Units.WriteSpeed(best2, unit)}."
                    : $"Launch: you changed up {(early ? "early" : "late")}, {Lost()}.";
                break;

            case "slower-reason-unclear":
                title = "Launch: slower than your best";
                first = "Your start was slower than your best, with no clear reason in the data.";
                headline = $"Launch: {Lost()}, with no clear reason.";
                break;

            case "about-right":
                title = "Launch: about right";
                // Says quicker when under the best, otherwise within the about-right margin.
                first = best is { } b0 && seconds < b0
                    ? $"You took {Sec(seconds)} {phrase}, quicker than your best start."
                    : $"You took {Sec(seconds)} {phrase}, within {Sec(CauseTuning.LaunchAboutRightSeconds)} of your best start.";
                // Returns early, with no comparison or fact line.
                return (title, lead is null ? [first] : [first, lead], TryOf(verdict),
                    $"Launch: about right, {Sec(seconds)} {phrase}.");

            // Any other verdict string is reported without a cause, with how many more starts are
            // needed when that count is positive.
            default:
                title = "Launch";
                var fallback = new List<string> { $"You took {Sec(seconds)} {phrase}." };
                if (lead is not null)
                    fallback.Add(lead);
                fallback.Add(still > 0
                    ? $"Not enough starts in this car here yet: {still} more."
                    : "Not enough of your starts in this car here yet to compare with.");
                return (title, fallback, null, $"Launch: {Sec(seconds)} {phrase}.");
        }

        // Detail order: cause, time comparison, measured fact, then the reaction sentence.
        var detail = new List<string> { first };
        var comparison = Slower();
        if (comparison is { Length: > 0 })
            detail.Add(comparison);
        if (fact is not null)
            detail.Add(fact);
        // Skipped for slow-off-the-line even when no usual reaction was known, since that verdict
        // is already about reaction.
        if (lead is not null && verdict != "slow-off-the-line")
            detail.Add(lead);
        // Only this path passes evidence, surface and units to TryOf, so the shift speed and
        // second-gear advice can appear.
        return (title, detail, TryOf(verdict, e, surface, unit), headline);
    }

    /// <summary>
    /// One decimal in invariant culture, so 1.26 becomes "1.3 s".
    /// </summary>
    static string Sec(double s) => s.ToString("0.0", CultureInfo.InvariantCulture) + " s";
    /// <summary>
    /// A fraction of 0.184 becomes "18%".
    /// </summary>
    static string Pct(double fraction) => Math.Round(fraction * 100).ToString(CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Rounded to the nearest ten with thousands separators: 347 becomes "350", 1234 becomes
    /// "1,230".
    /// </summary>
    static string Rpm(double rpm) => (Math.Round(rpm / 10) * 10).ToString("#,0", CultureInfo.InvariantCulture);
}
