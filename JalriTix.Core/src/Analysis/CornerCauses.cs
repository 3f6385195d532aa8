/*
 * Reduces one corner of a telemetry trace to measured facts, checks exit wheelspin and braking
 * lock-up against what has been learned about the car, and words a reading's cause as a sentence
 * for the driver. Measure walks the trace's per-sample channel arrays between the zone's clamped
 * bounds and fills a CornerFacts. SpinCheck and LockedHow take those facts plus a slip context and
 * decide whether slip cost time. LockOf, ArticleOf and EvidenceOf read back from a finished
 * CornerReading's cause and signs, and Wording turns that reading into text. ByGrade, Median and
 * Percentile summarise per-corner values across corners grouped by grade.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalriTix.Core.Telemetry;
using Ch = JalriTix.Core.Telemetry.Ch;

namespace JalriTix.Core.Analysis;

/// <summary>
/// Turns a corner of the trace into the facts measured there, checks the
/// wheelspin and lock-up readings, and words the cause for the driver.
/// </summary>
public static partial class CornerCauses
{
    // ── The causes ─────────────────────────────────────────────────────
    public const string TooFast = "entry-too-fast";
    public const string BrakeLocked = "brake-locked";
    public const string TooSlow = "entry-too-slow";
    public const string TooHard = "power-too-hard";
    public const string Late = "power-late";
    public const string Coasting = "coasting";
    public const string Unclear = "unclear";

    /// <summary>
    /// Evidence values for a power-too-hard reading, as chosen by EvidenceOf: a throttle lift,
    /// wheelspin, or both.
    /// </summary>
    public const string EvidenceLift = "lift";
    public const string EvidenceSlip = "slip";
    public const string EvidenceBoth = "both";

    /// <summary>
    /// Where a lock-up happened, as returned by LockedHow and read back by LockOf.
    /// </summary>
    public const string LockedAtTurnIn = "turn-in";
    public const string LockedStraight = "straight-line";

    /// <summary>Every cause a corner can be read as, for code that has to
    /// partition over the set rather than ask one corner.</summary>
    public static readonly string[] Ids =
    [
        TooFast, BrakeLocked, TooSlow, TooHard, Late, Coasting, Unclear,
    ];

    /// <summary>Every cause except <see cref="Unclear"/>.</summary>
    public static readonly string[] Habitual =
        [.. Ids.Where(id => id != CornerCauses.Unclear)];

    /// <summary>The row a cause is counted under. Most causes are their own
    /// row; a late throttle counts as "late-throttle", and anything else as
    /// "below-own-best".</summary>
    public static string RowOf(string cause) => cause switch
    {
        TooFast     => CornerCauses.TooFast,
        BrakeLocked => CornerCauses.BrakeLocked,
        TooSlow     => CornerCauses.TooSlow,
        TooHard     => CornerCauses.TooHard,
        Late        => "late-throttle",
        Coasting    => CornerCauses.Coasting,
        _           => "below-own-best",
    };

    /// <summary>
    /// Compares the exit's wheelspin with the driver's usual exit and the
    /// acceleration with the best the car managed in the same gear and speed.
    /// Null when there is no slip channel or not enough learned to compare.
    /// </summary>
    public static ExitSpin? SpinCheck(CornerFacts f, SlipContext? slip)
    {
        // Returns null unless the calibration reports a slip channel and the facts carry an exit
        // slip measurement.
        if (slip?.Calibration is not { HasSlip: true } || f.ExitSlip is not { } exit)
            return null;
        var axle = slip.Calibration.DrivenAxle;
        if (axle is null)
            return null;
        // Both the learned usual exit and the learned power map must be ready, and the power map
        // must have FallsBeyond set, before any comparison is made.
        if (slip.UsualExit is not { Ready: true, Value: { } usual })
            return null;
        if (slip.Power is not { Ready: true, Value: { FallsBeyond: true } power })
            return null;

        // Accumulates sample-weighted sums of achieved and best acceleration, over only the exit
        // cells for which the power map knows a best value.
        int samples = 0;
        double bestAccel = 0, accel = 0;
        foreach (var cell in exit.Cells ?? [])
        {
            // Looks the best up at the middle of the speed cell, treating cells as ten units wide:
            // cell 3 is asked at (3 + 0.5) * 10 = 35.
            if (power.BestAt(cell.Gear, (cell.SpeedCell + 0.5) * 10) is not { } best)
                continue;
            samples += cell.Samples;
            bestAccel += best * cell.Samples;
            accel += cell.AccelG * cell.Samples;
        }
        int total = (exit.Cells ?? []).Sum(c => c.Samples);
        // Gives up unless the covered cells hold at least half of all exit samples: 40 covered out
        // of 100 returns null, 50 of 100 goes on.
        if (samples == 0 || samples < 0.5 * total)
            return null;

        // Turns the weighted sums into averages; samples is known to be non-zero here.
        bestAccel /= samples;
        accel /= samples;
        double secondsAbove = exit.SecondsAboveLearned ?? 0;
        // All three tests must hold for a spin: slip above usual by the margin, enough seconds
        // above the learned slip, and acceleration short of the best by the margin. The 1e-9 terms
        // let a value landing exactly on a threshold pass despite rounding.
        bool spun = exit.MedianSlip - usual.Slip >= CauseTuning.SpinAboveUsual - 1e-9
            && secondsAbove >= CauseTuning.SpinMinSeconds - 1e-9
            && accel <= bestAccel - CauseTuning.SpinAccelBelowG + 1e-9;
        return new ExitSpin(
            axle,
            usual.Slip,
            exit.MedianSlip,
            secondsAbove,
            Math.Round(accel, 3),
            Math.Round(bestAccel, 3),
            spun);
    }

    /// <summary>How the wheels locked braking for this corner, or null when
    /// they did not lock in a way that cost time.</summary>
    public static string? LockedHow(CornerFacts f, CornerCauses.Context x)
    {
        var slip = x.Slip;
        if (slip?.Calibration is not { HasSlip: true } || f.BrakingSlip is not { } braking)
            return null;
        // A corner where the handbrake was used, or one the context says does not carry seconds,
        // is never blamed on lock-up.
        if (f.Handbrake == true || !x.CarriesSeconds)
            return null;
        // A front lock at turn-in is reported before the learned locking data is consulted, so it
        // needs no ready learning.
        if (braking.FrontLockedAtTurnIn)
            return LockedAtTurnIn;
        if (slip.Locking is not { Ready: true, Value: { } usual })
            return null;

        // The front counts only if it stayed locked for the minimum distance and the learned front
        // finding says locked wheels slowed this car less.
        bool front = braking.Front is { } frontAxle
            && frontAxle.LockedMetres >= CauseTuning.LockedMinMetres - 1e-9
            && usual.Front?.Finding == "locked-slowed-less";
        // The rear additionally requires that neither this braking nor the learned rear carries a
        // Mark.
        bool rear = braking.Rear is { Mark: null } rearAxle
            && rearAxle.LockedMetres >= CauseTuning.LockedMinMetres - 1e-9
            && usual.RearMark == null
            && usual.Rear?.Finding == "locked-slowed-less";
        return front || rear ? LockedStraight : null;
    }

    public static string? LockOf(CornerReading r)
    {
        // Reads the lock type back from a finished reading's signs; any brake-locked reading
        // without the turn-in sign counts as straight-line.
        if (r.Cause != BrakeLocked)
            return null;
        return r.Signs.Contains("front-locked-at-turn-in") ? LockedAtTurnIn : LockedStraight;
    }

    public static string? ArticleOf(CornerReading r)
    {
        // Wheelspin-only power readings and straight-line lock-ups share one article; every other
        // reading, lift-based power readings and turn-in lock-ups included, gets null.
        if (r.Cause == TooHard && r.Evidence == EvidenceSlip)
            return "wheelspin-and-lockup";
        if (r.Cause == BrakeLocked && LockOf(r) == LockedStraight)
            return "wheelspin-and-lockup";
        return null;
    }

    public static string? EvidenceOf(string cause, IReadOnlyList<string> signs)
    {
        // Only power-too-hard readings carry evidence; with neither sign present the evidence
        // defaults to a lift.
        if (cause != TooHard)
            return null;
        bool spin = signs.Contains("spin-above-usual");
        if (spin && signs.Contains("lift-with-slide"))
            return EvidenceBoth;
        return spin ? EvidenceSlip : EvidenceLift;
    }

    /// <summary>
    /// A slide must beat the usual both by the ratio and by the absolute degree margin; with a
    /// usual of zero the ratio test only needs a positive slide, so the degree margin decides.
    /// </summary>
    public static bool ClearlyAbove(double slide, double usual) =>
        slide > CauseTuning.SlideAboveUsualFactor * usual && slide - usual >= CauseTuning.SlideAboveUsualDeg;

    /// <summary>Measures one corner of the trace.</summary>
    public static CornerFacts Measure(
        Trace t,
        Zone zone,
        ZoneStats you,
        double? nextBrakeMetres,
        ChannelsSent channels)
    {
        // Only zones with a Corner can be measured; any other zone throws.
        var corner = zone.Corner ?? throw new ArgumentException("not a corner", nameof(zone));
        int last = t.Count - 1;
        float step = t.Step;
        // Converts a distance into a sample index, step being metres per sample: with a step of
        // 0.5, 12.3 m gives round(24.6) = 25, clamped into the trace.
        int At(double metres) => Math.Clamp((int)Math.Round(metres / step), 0, last);

        int zoneStart = Math.Clamp(zone.Start, 0, last);
        int zoneEnd = Math.Clamp(zone.End, 0, last);
        int cornerStart = Math.Clamp(corner.Start, 0, last);
        int cornerEnd = Math.Clamp(corner.End, 0, last);
        int slowest = At(you.MinAt);
        // The entry window reaches back by the lookback distance but never before the zone's
        // start; after mirrors this on the exit side.
        int before = Math.Max(zoneStart, cornerStart - (int)(CauseTuning.EntryLookbackMetres / step));
        int after = Math.Min(zoneEnd, cornerEnd + (int)(CauseTuning.ExitLookaheadMetres / step));

        // All channel arrays are read here, and the ChannelsSent flags decide below which ones are
        // actually used.
        float[] time = t[Ch.Time];
        float[] speed = t[Ch.Speed];
        float[] throttle = t[Ch.Throttle];
        float[] brake = t[Ch.Brake];
        float[] steering = t[Ch.Steering];
        float[] slip = t[Ch.SlipAngle];
        float[] lat = t[Ch.LatG];
        float[] handbrake = t[Ch.Handbrake];

        // Fastest point before the slowest one.
        int fastest = zoneStart;
        // Uses >= so that among equal top speeds the one latest before the slowest point wins.
        for (int i = zoneStart; i <= slowest; i++)
            if (speed[i] >= speed[fastest])
                fastest = i;

        // Strongest braking over any half second.
        double strongest = 0;
        // A forward pointer finds for each sample the first one at least half a second later; it
        // never moves back, so the scan stays linear. Spans under 0.45 s, as at the zone end, are
        // ignored. Speed is in m/s, so a 10 m/s drop over 0.5 s gives 20 / 9.80665 ≈ 2.04 g.
        int ahead = zoneStart;
        for (int i = zoneStart; i < slowest; i++)
        {
            ahead = Math.Max(ahead, i);
            while (ahead < zoneEnd && time[ahead] - time[i] < 0.5)
                ahead++;
            double span = time[ahead] - time[i];
            if (span >= 0.45)
                strongest = Math.Max(strongest, (speed[i] - speed[ahead]) / span / 9.80665);
        }

        double? averageBrake = null;
        if (you.BrakePoint is { } brakeMetres)
        {
            // The average is taken only when the brake point lies before the slowest point and
            // more than 0.1 s before it, and a negative result is clamped to zero.
            int brakeAt = At(brakeMetres);
            double seconds = time[slowest] - time[brakeAt];
            if (brakeAt < slowest && seconds > 0.1)
                averageBrake = Math.Max(0, (speed[brakeAt] - speed[slowest]) / seconds / 9.80665);
        }

        // Counts presses with hysteresis: a press starts above 0.15 and ends only below 0.05, so
        // brake pressure wavering between the two is not counted twice.
        int presses = 0;
        bool pressed = false;
        for (int i = zoneStart; i <= slowest; i++)
        {
            if (!pressed && brake[i] > 0.15f)
            {
                pressed = true;
                presses++;
            }
            else if (pressed && brake[i] < 0.05f)
            {
                pressed = false;
            }
        }

        double coast = 0;
        bool bothPedals = false;
        for (int i = zoneStart; i <= zoneEnd; i++)
        {
            // Each coasting sample adds the time taken to cover one step at its speed: a 0.5 m
            // step at 20 m/s adds 0.025 s. Samples at 5 m/s or less are skipped.
            if (throttle[i] < 0.08f && brake[i] < 0.05f && speed[i] > 5f)
                coast += step / Math.Max(speed[i], 0.5f);
            if (BothPedals(throttle[i], brake[i]))
                bothPedals = true;
        }

        double brakePastMiddle = 0;
        // Takes the deepest brake in the second half of the corner, ignoring samples where the
        // throttle is at 0.2 or more.
        for (int i = (cornerStart + cornerEnd) / 2; i <= cornerEnd; i++)
            if (throttle[i] < 0.2)
                brakePastMiddle = Math.Max(brakePastMiddle, brake[i]);

        // The power search ends at the search distance or at the next braking point, whichever
        // comes first, but never before the slowest point.
        int horizon = Math.Min(last, slowest + (int)(CauseTuning.PowerSearchMetres / step));
        if (nextBrakeMetres is { } nextBrake)
            horizon = Math.Min(horizon, Math.Max(slowest, At(nextBrake)));

        double? toPower = null;
        // Power counts as on only once the throttle has held the threshold for about 3 m of track:
        // 6 samples at a 0.5 m step. The time is taken from the start of that run, not its end.
        int powerRun = Math.Max(1, (int)(3f / step));
        int run = 0;
        for (int i = slowest; i <= horizon; i++)
        {
            run = throttle[i] >= CauseTuning.PowerThrottle ? run + 1 : 0;
            if (run >= powerRun)
            {
                toPower = time[i - run + 1] - time[slowest];
                break;
            }
        }

        double? toFull = null;
        int fullRun = Math.Max(1, (int)(5f / step));
        run = 0;
        // Full throttle must hold 0.9 for about 5 m. The search runs a fixed 150 m past the
        // slowest point and ignores the next braking point.
        for (int i = slowest; i <= Math.Min(last, slowest + (int)(150f / step)); i++)
        {
            run = throttle[i] >= 0.9f ? run + 1 : 0;
            if (run >= fullRun)
            {
                toFull = time[i - run + 1] - time[slowest];
                break;
            }
        }

        // Multiplying steering by the corner's direction makes turning into the corner positive,
        // whichever way the corner goes.
        int dir = corner.Direction;
        int turnIn = cornerStart;
        int? correctionsBefore = null;
        int? correctionsAfter = null;
        bool? oppositeLock = null;
        if (channels.Steering)
        {
            // Turn-in is the first sample from the entry window onward that reaches the turn-in
            // steer; if none does, it stays at the corner start.
            for (int i = before; i <= cornerEnd; i++)
            {
                if (steering[i] * dir >= CauseTuning.TurnInSteer)
                {
                    turnIn = i;
                    break;
                }
            }
            // Before the slowest point only unwinding legs are counted, and after it only legs
            // turning further in.
            correctionsBefore = turnIn < slowest ? Legs(steering, dir, turnIn, slowest, false) : 0;
            correctionsAfter = Legs(steering, dir, Math.Max(slowest, turnIn), after, true);
            // Opposite lock needs both steering and slide channels; without them it stays null
            // rather than false.
            if (channels.Slide)
            {
                bool found = false;
                for (int i = turnIn; i <= cornerEnd && !found; i++)
                    found = OppositeLockAt(steering, slip, speed, dir, i);
                oppositeLock = found;
            }
        }

        double? slideBefore = null;
        double? slideAfter = null;
        if (channels.Slide)
        {
            // Slide readings stay null when no slide channel was sent, rather than reading as
            // zero.
            slideBefore = MaxSlide(slip, speed, before, slowest);
            slideAfter = MaxSlide(slip, speed, slowest, after);
        }

        // Throttle lifts after the power first went on.
        int lifts = 0, liftsWithSlide = 0, liftsWithOppositeLock = 0;
        int powerEnd = Math.Min(zoneEnd, horizon);
        int powerOn = -1;
        // The first sample at the power-on throttle marks where lift searching begins; without one
        // no lifts are counted.
        for (int i = slowest; i <= powerEnd; i++)
        {
            if (throttle[i] >= CauseTuning.PowerOnThrottle)
            {
                powerOn = i;
                break;
            }
        }
        if (powerOn >= 0)
        {
            for (int i = powerOn + 1; i <= powerEnd; i++)
            {
                // Finds the highest throttle within LiftSeconds before this sample, never before
                // power-on; a fall of 0.4 or more from it is a lift. The 0.3999 lets an exact 0.4
                // drop count, so 0.9 falling to 0.5 qualifies.
                int peak = i;
                for (int back = i; back >= powerOn && time[i] - time[back] <= CauseTuning.LiftSeconds; back--)
                    if (throttle[back] >= throttle[peak])
                        peak = back;
                if (throttle[peak] - throttle[i] < 0.3999)
                    continue;

                bool braked = false;
                for (int k = peak; k <= i; k++)
                    braked |= brake[k] >= 0.1;
                // Any brake of 0.1 or more between the peak and now makes this a brake application
                // rather than a lift, but the dip is still skipped below.
                if (!braked)
                {
                    lifts++;
                    int liftStart = peak;
                    int liftEnd = i;
                    // Widens the window back from the peak by LiftSlideSeconds, so a slide that
                    // began just before the lift is seen. The rise is measured against the slip at
                    // the window's start.
                    while (liftStart > zoneStart && time[peak] - time[liftStart - 1] <= CauseTuning.LiftSlideSeconds)
                        liftStart--;
                    if (channels.Slide
                        && MaxSlide(slip, speed, liftStart, liftEnd) - Math.Abs(slip[liftStart]) >= CauseTuning.SlideRiseDeg)
                        liftsWithSlide++;
                    if (channels.Steering && channels.Slide)
                    {
                        bool countered = false;
                        for (int k = liftStart; k <= liftEnd && !countered; k++)
                            countered = OppositeLockAt(steering, slip, speed, dir, k);
                        if (countered)
                            liftsWithOppositeLock++;
                    }
                }

                // Skip the rest of this dip before looking for the next lift.
                double low = throttle[i];
                // Moves past the rest of this dip while the throttle stays within 0.2 of its
                // lowest point, so one dip is counted once; the loop's own increment then moves
                // on.
                while (i < powerEnd && throttle[i + 1] < low + 0.2)
                {
                    i++;
                    low = Math.Min(low, throttle[i]);
                }
            }
        }

        bool? usedHandbrake = null;
        if (channels.Handbrake)
        {
            // With a handbrake channel the answer starts false and turns true on any sample above
            // the threshold from entry window to exit window.
            usedHandbrake = false;
            for (int i = before; i <= after; i++)
            {
                if (handbrake[i] > CauseTuning.HandbrakeUsed)
                {
                    usedHandbrake = true;
                    break;
                }
            }
        }

        // Speeds are converted from m/s to km/h by 3.6. SlowestPct places the slowest point along
        // the corner and can fall outside 0–100, since the slowest point may lie outside the
        // corner: a corner from 100 to 200 with its slowest at 150 gives 50%.
        return new CornerFacts
        {
            SlowingKmh = Math.Round(speed[fastest] * 3.6, 1),
            SlowingMetres = Math.Round(t.Metres(fastest)),
            BrakeMetres = you.BrakePoint,
            StrongestBrakeG = Math.Round(strongest, 3),
            AverageBrakeG = averageBrake.HasValue ? Math.Round(averageBrake.Value, 3) : null,
            BrakePresses = presses,
            SlowestPct = Math.Round(100.0 * (slowest - cornerStart) / Math.Max(1, cornerEnd - cornerStart), 1),
            SlowestMetres = Math.Round(t.Metres(slowest)),
            SlowestKmh = Math.Round(speed[slowest] * 3.6, 1),
            LatGAtSlowest = Math.Round(HalfSecondLat(lat, speed, step, slowest, zoneStart, zoneEnd), 3),
            CoastSeconds = Math.Round(coast, 2),
            SecondsToPower = toPower.HasValue ? Math.Round(toPower.Value, 2) : null,
            SecondsToFullThrottle = toFull.HasValue ? Math.Round(toFull.Value, 2) : null,
            ThrottleLifts = lifts,
            LiftsWithSlide = liftsWithSlide,
            LiftsWithOppositeLock = liftsWithOppositeLock,
            SlideBeforeDeg = slideBefore.HasValue ? Math.Round(slideBefore.Value, 1) : null,
            SlideAfterDeg = slideAfter.HasValue ? Math.Round(slideAfter.Value, 1) : null,
            CorrectionsBefore = correctionsBefore,
            CorrectionsAfter = correctionsAfter,
            OppositeLock = oppositeLock,
            ExitKmh = Math.Round(speed[cornerEnd] * 3.6, 1),
            GearAtSlowest = you.GearAtMin,
            Handbrake = usedHandbrake,
            BothPedals = bothPedals,
            BrakePastMiddle = Math.Round(brakePastMiddle, 3),
        };
    }

    private static bool BothPedals(float throttle, float brake) =>
        brake >= CauseTuning.BothPedalsBrake && throttle >= CauseTuning.BothPedalsThrottle;

    /// <summary>
    /// Opposite lock means moving faster than 8 m/s, steering against the corner's direction by at
    /// least the threshold, and sliding at least the threshold angle.
    /// </summary>
    private static bool OppositeLockAt(float[] steering, float[] slip, float[] speed, int dir, int i) =>
        speed[i] > 8f && steering[i] * dir <= -CauseTuning.OppositeLockSteer && Math.Abs(slip[i]) >= CauseTuning.OppositeLockSlideDeg;

    /// <summary>
    /// Returns 0 when no sample in the range is above 8 m/s, so slow running never shows as a
    /// slide.
    /// </summary>
    private static double MaxSlide(float[] slip, float[] speed, int from, int to)
    {
        double most = 0;
        for (int i = from; i <= to; i++)
            if (speed[i] > 8f)
                most = Math.Max(most, Math.Abs(slip[i]));
        return most;
    }

    /// <summary>Counts the steering reversals of at least a tenth of lock,
    /// either those turning further in or those unwinding.</summary>
    private static int Legs(float[] steering, int dir, int from, int to, bool countUp)
    {
        // Follows direction-adjusted steering as a small state machine. Until a first move it
        // tracks the running low and high; a rise of Threshold from the low starts an upward leg,
        // and a fall from the high a downward one. Afterwards it follows the extreme of the
        // current leg, and a move back by Threshold from that extreme reverses. Only legs in the
        // chosen direction are counted: with a threshold of 0.1, a move from 0.2 to 0.35 and back
        // to 0.22 counts one up leg and one down leg.
        const double Threshold = CauseTuning.CorrectionSteer;
        double start = steering[from] * dir;
        double low = start;
        double high = start;
        double extreme = start;
        int heading = 0;
        int legs = 0;
        for (int i = from; i <= to; i++)
        {
            double value = steering[i] * dir;
            if (heading == 0)
            {
                low = Math.Min(low, value);
                high = Math.Max(high, value);
                if (value - low >= Threshold)
                {
                    heading = 1;
                    extreme = value;
                    if (countUp)
                        legs++;
                }
                else if (high - value >= Threshold)
                {
                    heading = -1;
                    extreme = value;
                    if (!countUp)
                        legs++;
                }
            }
            else if (heading > 0)
            {
                if (value > extreme)
                {
                    extreme = value;
                }
                else if (extreme - value >= Threshold)
                {
                    heading = -1;
                    extreme = value;
                    if (!countUp)
                        legs++;
                }
            }
            else if (value < extreme)
            {
                extreme = value;
            }
            else if (value - extreme >= Threshold)
            {
                heading = 1;
                extreme = value;
                if (countUp)
                    legs++;
            }
        }
        return legs;
    }

    private static double HalfSecondLat(float[] lat, float[] speed, float step, int at, int from, int to)
    {
        // The half-window is the distance covered in a quarter second, in samples, so the average
        // spans about half a second: 20 m/s at a 0.5 m step gives 10 samples each side. It is
        // never fewer than 2, and it is cut at the zone's bounds.
        int half = Math.Max(2, (int)(speed[at] * 0.25 / step));
        int first = Math.Max(from, at - half);
        int end = Math.Min(to, at + half);
        double sum = 0;
        for (int i = first; i <= end; i++)
            sum += Math.Abs(lat[i]);
        return sum / (end - first + 1);
    }

    /// <summary>Summarises the values per grade; a grade with fewer than six
    /// corners borrows those of its neighbouring grades.</summary>
    public static Dictionary<string, double> ByGrade(
        IEnumerable<(string Grade, double Value)> corners,
        Func<List<double>, double> summary)
    {
        // Grades are taken in SeverityOrder, so neighbours are the grades one place either side. A
        // grade with no corners gets no entry at all.
        var order = DriverProfiler.SeverityOrder;
        var byGrade = corners.ToLookup(c => c.Grade, c => c.Value);
        var result = new Dictionary<string, double>();
        for (int i = 0; i < order.Length; i++)
        {
            var values = byGrade[order[i]].ToList();
            if (values.Count == 0)
                continue;
            // Borrowing takes the whole lists of both neighbours, once: 4 corners plus 3 from a
            // neighbour give 7 and are summarised. A grade still under six after borrowing is left
            // out.
            if (values.Count < 6)
            {
                if (i > 0)
                    values.AddRange(byGrade[order[i - 1]]);
                if (i + 1 < order.Length)
                    values.AddRange(byGrade[order[i + 1]]);
            }
            if (values.Count >= 6)
                result[order[i]] = summary(values);
        }
        return result;
    }

    public static double Median(List<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        // For an even count this takes the upper middle value, so [1, 2, 3, 4] gives 3; an empty
        // list gives 0.
        return sorted.Count != 0 ? sorted[sorted.Count / 2] : 0;
    }

    public static double Percentile(List<double> values, double fraction)
    {
        var sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0)
            return 0;
        // Truncates to an index without interpolating: 0.9 of 11 sorted values picks index 9. The
        // clamp keeps fractions outside 0–1 in range, and an empty list gives 0.
        return sorted[Math.Clamp((int)(fraction * (sorted.Count - 1)), 0, sorted.Count - 1)];
    }

    /// <summary>The cause of a corner in words for the driver.</summary>
    public static string? Wording(CornerReading r, UnitSystem unit)
    {
        var facts = r.Facts;
        string grade = r.Severity == "hairpin" ? "a hairpin" : "a grade " + r.Severity;
        switch (r.Cause)
        {
            case TooFast:
            {
                // The percentage is clamped to 0–100 for wording, since SlowestPct can fall
                // outside that range.
                string pct = Math.Round(Math.Clamp(facts.SlowestPct, 0, 100))
                    .ToString(CultureInfo.InvariantCulture);
                string start = "You arrived too fast. The car was still slowing " + pct
                    + "% of the way through the corner, and ";
                // Late power is preferred over a slow exit, and the generic ending is used when
                // neither sign has its number.
                if (r.Signs.Contains("slow-to-power") && facts.SecondsToPower is { } toPower)
                    return start + "it took " + Sec(toPower) + " to get back on the power.";
                if (r.Signs.Contains("slow-exit") && r.StandardExitKmh is { } standard)
                    return start
                        + $"you left it {Units.WriteSpeed(standard - facts.ExitKmh, unit)} slower than your own standard for {grade}.";
                return start + "you were not back on the power before the next one.";
            }
            case TooSlow:
                // The speed gap is only quoted when it is 5 km/h or more; otherwise the grip
                // wording is used.
                if (r.UsualSlowestKmh is { } usual && usual - facts.SlowestKmh >= 5)
                    return $"You slowed down more than you needed to. The car was settled, and you were {Units.WriteSpeed(usual - facts.SlowestKmh, unit)} under your usual speed for {grade}.";
                return "You slowed down more than you needed to. The car was settled, and it had more grip to give here than you used.";
            case BrakeLocked:
            {
                if (LockOf(r) == LockedAtTurnIn)
                    return "Your front wheels were still locked as you turned in, so the car could not turn.";
                if (facts.BrakingSlip is not { } braking)
                    return null;
                // The rear is described only when it has no Mark and stayed locked for longer than
                // the front; otherwise the front's distance is used, or 0 if there is none.
                bool rear = braking.Rear is { Mark: null } rearAxle
                    && rearAxle.LockedMetres > (braking.Front?.LockedMetres ?? 0);
                double metres = rear ? braking.Rear!.LockedMetres : braking.Front?.LockedMetres ?? 0;
                return $"Your {(rear ? "rear" : "front")} wheels locked for {Units.WriteShort(metres, unit)} braking for this corner. "
                    + "In this car on this surface, locked wheels slow you less than wheels that keep turning.";
            }
            case TooHard:
                // Slip wording needs the spin result as well as slip evidence; without it this
                // falls through to the plain lift wording.
                if (r.Evidence == EvidenceSlip && r.Spin is { } spin)
                    return $"Your {AxleWords(spin.Axle)} spun more than usual on the way out, about {Pct(spin.MedianSlip)} against your usual {Pct(spin.UsualSlip)}, "
                        + "and the car picked up speed more slowly than in your best exits.";
                if (r.Evidence == EvidenceBoth)
                    return "You got on the power hard, the wheels spun more than usual, the rear stepped out, and you had to lift.";
                return "You got on the power hard, the rear stepped out, and you had to lift.";
            case Late:
                // A late-throttle reading has no wording when full throttle was never reached
                // within the search.
                if (facts.SecondsToFullThrottle is not { } waited)
                    return null;
                return "The entry was fine, but you waited " + Sec(waited)
                    + " after the slowest point before going back to the throttle.";
            // Coasting, unclear and any other cause have no wording and return null.
            default:
                return null;
        }
    }

    /// <summary>
    /// Always one decimal and a dot separator, whatever the culture: 2.04 becomes "2.0 s".
    /// </summary>
    private static string Sec(double s) =>
        s.ToString("0.0", CultureInfo.InvariantCulture) + " s";

    /// <summary>
    /// Turns a fraction into a whole percentage: 0.137 becomes "14%".
    /// </summary>
    private static string Pct(double fraction) =>
        Math.Round(fraction * 100).ToString(CultureInfo.InvariantCulture) + "%";

    public static string AxleWords(string axle) => axle switch
    {
        "front" => "front wheels",
        "rear"  => "rear wheels",
        _       => "wheels",
    };

    /// <summary>What the run around a corner says about it.</summary>
    public sealed record Context(
        bool BelowStandard,
        double? UsualSlideDeg,
        double? StandardExitKmh,
        double RunStrongestBrakeG,
        double RunMostLatG,
        bool Linked,
        bool LateThrottle,
        bool Coasted,
        bool CarriesSeconds,
        ChannelsSent Channels,
        SlipContext? Slip = null);
}
