/*
 * Turns one zone's figures for the driver and for the reference into at most one Finding. A
 * difference under the worth-mentioning threshold gives null, a quicker zone gives a gain, and an
 * incident, or a stop or impact the reference did not have, is charged as an incident. Otherwise
 * each driving check that fires is added to a list in a fixed order. The first entry names the
 * finding and its cause, and the later codes are carried as other codes. When no check fires, the
 * time is put down to the line.
 */
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public static partial class Coach
{
    // A braking, throttle or coasting difference worth naming, in metres; a full-throttle difference,
    // in points of the zone.
    private const double PointMetres = 10;
    /// <summary>
    /// Both thresholds are compared with &gt;=, so a brake point exactly 10 m later counts and one
    /// 9.9 m later does not.
    /// </summary>
    private const double FullThrottlePoints = 10;

    /// <summary>
    /// The one finding of a zone: its measured time against the reference, put down to the first
    /// difference in driving order that accounts for it (an incident, then entry, corner and exit),
    /// with every other difference seen there in <see cref="Finding.OtherCodes"/>. A zone driven
    /// quicker is a "gain" (negative seconds). Null when the zone is within
    /// <see cref="SoloCoach.WorthMentioning"/> of the reference.
    /// </summary>
    private static Finding? Diagnose(Zone zone, double dt, ZoneStats you, ZoneStats reference, List<Incident> incidents,
        UnitSystem unit, ZoneSlip? slip)
    {
        if (Math.Abs(dt) < SoloCoach.WorthMentioning)
            return null;
        string Sp(double kmh) => Units.WriteSpeed(kmh, unit);
        string M(double metres) => Units.WriteShort(metres, unit);
        // Make takes the zone index and dt from the enclosing call and looks the article up in
        // Causes by code, so every code used below needs an entry there.
        Finding Make(string code, string title, string detail, string[] others, string? cause = null) =>
            new(zone.Index, code, dt, title, detail, others, Causes[code].Article!, Cause: cause);

        // Gains are checked before incidents, so a quicker zone is reported as a gain even if an
        // incident happened in it.
        if (dt < 0)
            return Make("gain", zone.Name, $"You were {Sec(-dt)} quicker than the reference here, "
                + $"{Sp(you.MinKmh)} at the slowest point against {Sp(reference.MinKmh)}.", []);

        // Punctures are warnings rather than driving, and are not charged here.
        var hit = incidents.FirstOrDefault(e => e.Kind != "puncture");
        // Because && binds tighter than ||, this fires for any non-puncture incident, or for a
        // stop or impact the reference did not share. The incident's own title and detail are used
        // when there is one.
        if (hit != null || you.Stopped && !reference.Stopped || you.Impact && !reference.Impact)
            return Make("incident", hit?.Title ?? zone.Name, (hit?.Detail ?? (you.Stopped
                    ? $"You were down to {Sp(you.MinKmh)} here."
                    : "You hit something here.")) + $" It cost {Sec(dt)} against the reference.", []);

        var seen = new List<(string Code, string Detail, string? Cause)>();
        double slower = CauseTuning.SlowerWorthSayingKmh;
        // Both locked lengths must be present, and yours must reach the minimum on its own and
        // also beat the reference's by that same minimum.
        if (slip is { YouLockedMetres: { } locked, RefLockedMetres: { } refLocked }
            && locked >= CauseTuning.LockedMinMetres && locked - refLocked >= CauseTuning.LockedMinMetres)
            seen.Add(("brake-locked", $"Your wheels locked for {M(locked)} braking here, the reference's for {M(refLocked)}.",
                CornerCauses.BrakeLocked));
        if (zone.Corner is { } corner && Habits.GradeKind(corner.Severity) == "tight"
            && reference.HandbrakeMetres > 0 && you.HandbrakeMetres == 0 && you.MinKmh < reference.MinKmh)
            seen.Add(("rotation", $"The reference turned the car on the handbrake here and you did not: {Sp(you.MinKmh)} "
                + $"at the slowest point against {Sp(reference.MinKmh)}.", null));
        if (CornerCauses.ClearlyAbove(you.MaxSlipDeg, reference.MaxSlipDeg))
            seen.Add(("too-sideways", $"You had up to {Deg(you.MaxSlipDeg)} of angle here, the reference {Deg(reference.MaxSlipDeg)}. "
                + "Angle beyond what turns the car scrubs speed.", null));
        // Brake points increase along the zone, so yb - rb is how much later you braked: yours at
        // 412 m against 400 m gives 12, which is enough. The check also needs you slower at the
        // slowest point or at the exit.
        if (you.BrakePoint is { } yb && reference.BrakePoint is { } rb && yb - rb >= PointMetres
            && (reference.MinKmh - you.MinKmh >= slower || reference.ExitKmh - you.ExitKmh >= slower))
            seen.Add(("entry-too-fast", $"You braked {M(yb - rb)} later than the reference but were slower through: "
                + $"{Sp(you.MinKmh)} at the slowest point against {Sp(reference.MinKmh)}.", CornerCauses.TooFast));
        if (zone.Corner != null && reference.MinKmh - you.MinKmh >= slower)
            seen.Add(("overslow", $"Your slowest point was {Sp(you.MinKmh)}, the reference's {Sp(reference.MinKmh)}.", null));
        if (you.BrakePoint != null && reference.BrakePoint == null)
            seen.Add(("brake-unneeded", "You braked here; the reference only lifted.", null));
        // This is the mirror of the entry check: the reference's point minus yours, at 10 m or
        // more, means you started braking earlier.
        if (you.BrakePoint is { } ye && reference.BrakePoint is { } re && re - ye >= PointMetres)
            seen.Add(("brake-early", $"You started braking {M(re - ye)} before the reference.", null));
        if (slip is { YouExit: { } exit, RefExit: { } refExit }
            && exit.MedianSlip - refExit.MedianSlip >= CauseTuning.SpinCompareAbove
            && exit.AccelG <= refExit.AccelG - CauseTuning.SpinCompareAccelG)
            seen.Add(("wheelspin", $"Your {CornerCauses.AxleWords(slip.Axle ?? "")} spun more on the way out, {P(exit.MedianSlip)} "
                + $"against the reference's {P(refExit.MedianSlip)}, and the car picked up speed more slowly.", null));
        // Fires when the reference got back on the throttle and you either never did in this zone
        // or did so at least 10 m later.
        if (reference.ThrottlePoint is { } rt && (you.ThrottlePoint is not { } yt || yt - rt >= PointMetres))
            seen.Add(("late-throttle", you.ThrottlePoint is { } at
                ? $"You were back on the throttle {M(at - rt)} after the reference."
                : "The reference was back on the throttle in this zone; you were not.", null));
        if (you.CoastMetres - reference.CoastMetres >= PointMetres)
            seen.Add(("coasting", $"{M(you.CoastMetres)} with neither pedal pressed, the reference {M(reference.CoastMetres)}.", null));
        // Checked only on a straight or where the reference did not brake. For example, the
        // reference at 95 against your 84 is 11 points, which is enough.
        if ((zone.Corner == null || reference.BrakePoint == null)
            && reference.FullThrottlePct - you.FullThrottlePct >= FullThrottlePoints)
            seen.Add(("lift", $"Full throttle for {Pct(you.FullThrottlePct)} of this stretch, the reference {Pct(reference.FullThrottlePct)}.", null));
        if (reference.EntryKmh - you.EntryKmh >= slower)
            seen.Add(("slow-entry", $"You arrived {Sp(reference.EntryKmh - you.EntryKmh)} slower than the reference, "
                + "so part of this was lost before the zone.", null));
        if (seen.Count == 0)
            seen.Add(("line", "Braking, throttle and speeds all match the reference's within a few metres: "
                + "the time went on the line and commitment.", null));

        // The first entry, in the order the checks run, names the finding and supplies its cause;
        // the remaining codes go to OtherCodes in that same order.
        var (code, detail, cause) = seen[0];
        return Make(code, zone.Name, detail, [.. seen.Skip(1).Select(s => s.Code).Distinct()], cause);
    }
}
