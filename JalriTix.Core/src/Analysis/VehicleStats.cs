using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
///   The vehicle as one run's logging shows it: time share, top speed, RPM per road speed and
///   upshift points per gear, suspension travel and brake heat per corner, shifts and handbrake pulls.
/// </summary>
/// <param name="Gears">Time share, top speed, RPM per km/h and upshift points per gear.</param>
/// <param name="Wheels">Suspension travel and brake heat per corner.</param>
/// <param name="TopKmh">Highest road speed in the run.</param>
/// <param name="MaxRpm">Highest engine speed in the run.</param>
/// <param name="FrontBrakeHeatPct">Front pair's share of the summed average brake temperatures, 0 to 100.</param>
/// <param name="HandbrakePulls">Times the handbrake was picked up.</param>
/// <param name="Upshifts">Gears gained.</param>
/// <param name="Downshifts">Gears lost.</param>
public sealed record VehicleStats(
    List<GearStat> Gears,
    List<WheelStat> Wheels,
    double TopKmh,
    double MaxRpm,
    double FrontBrakeHeatPct,
    int HandbrakePulls,
    int Upshifts,
    int Downshifts)
{
    /// <summary>Reads the vehicle off one run.</summary>
    public static VehicleStats Compute(Run run)
    {
        int n = run.Count;
        var gears = new List<GearStat>();
        var wheels = new List<WheelStat>();
        if (n < 10)
            return new VehicleStats(gears, wheels, 0, 0, 0, 0, 0, 0);

        var time = run[Ch.Time];
        var speed = run[Ch.Speed];
        var rpm = run[Ch.Rpm];
        var gear = run[Ch.Gear];
        var throttle = run[Ch.Throttle];
        var clutch = run[Ch.Clutch];
        var handbrake = run[Ch.Handbrake];
        double span = Math.Max(time[n - 1] - time[0], 1e-6);

        int maxGear = (int)Math.Clamp(gear.Max(), 0, 10);
        int upshifts = 0, downshifts = 0, pulls = 0;
        var shifted = new Dictionary<int, List<double>>();
        var shiftedKmh = new Dictionary<int, List<double>>();
        for (int i = 1; i < n; i++)
        {
            int before = (int)Math.Round(gear[i - 1]), after = (int)Math.Round(gear[i]);
            if (before >= 1 && after > before)
            {
                upshifts++;
                if (!shifted.TryGetValue(before, out var shiftRpms))
                    shifted[before] = shiftRpms = [];
                shiftRpms.Add(rpm[i - 1]);
                if (!shiftedKmh.TryGetValue(before, out var shiftKmh))
                    shiftedKmh[before] = shiftKmh = [];
                shiftKmh.Add(speed[i - 1] * 3.6);
            }
            else if (after >= 1 && after < before)
                downshifts++;

            if (handbrake[i] > 0.3f && handbrake[i - 1] <= 0.3f)
                pulls++;
        }

        for (int g = 1; g <= maxGear; g++)
        {
            double dt = 0, topSpeed = 0;
            var rpms = new List<double>();
            for (int i = 1; i < n; i++)
            {
                if ((int)Math.Round(gear[i]) != g) continue;
                dt += time[i] - time[i - 1];
                topSpeed = Math.Max(topSpeed, speed[i]);
                if (throttle[i] > 0.5f && clutch[i] < 0.1f && speed[i] > 5 && rpm[i] > 500)
                    rpms.Add(rpm[i] / (speed[i] * 3.6));
            }
            if (dt <= 0) continue;

            gears.Add(new GearStat(g, 100.0 * dt / span, topSpeed * 3.6, Median(rpms),
                shifted.TryGetValue(g, out var up) ? Median(up) : null,
                shiftedKmh.TryGetValue(g, out var upKmh) ? Median(upKmh) : null,
                shifted.TryGetValue(g, out var upshiftRpms) ? upshiftRpms.Count : 0));
        }

        // Suspension: each sample on the channel scale times 1000. Travel is the span of the
        // run's own 1st..99th percentiles; brake heat is the average of the run's temperature samples.
        double fPair = 0, rPair = 0;
        foreach (var (corner, sCh, tCh, front) in new[] {
            ("Front left",  Ch.SuspFL, Ch.BrakeTempFL, true),
            ("Front right", Ch.SuspFR, Ch.BrakeTempFR, true),
            ("Rear left",   Ch.SuspRL, Ch.BrakeTempRL, false),
            ("Rear right",  Ch.SuspRR, Ch.BrakeTempRR, false)})
        {
            var travel = run[sCh].Select(v => v * 1000.0).OrderBy(v => v).ToArray();
            double lo = travel[(int)(0.01 * (n - 1))], hi = travel[(int)(0.99 * (n - 1))];
            var temps = run[tCh];
            double avgTemp = temps.Average();
            if (front) fPair += avgTemp; else rPair += avgTemp;
            wheels.Add(new WheelStat(corner, hi - lo, hi, lo, temps.Max(), avgTemp));
        }
        double totalTemp = fPair + rPair;

        return new VehicleStats(gears, wheels, speed.Max() * 3.6, rpm.Max(),
            totalTemp > 0 ? 100.0 * fPair / totalTemp : 0, pulls, upshifts, downshifts);
    }

    /// <summary>
    ///   The largest revs drop at an upshift, from the RPM per km/h of neighbouring gears; gaps
    ///   seen at least twice are preferred.
    /// </summary>
    public UpshiftGap? WidestGap()
    {
        var gaps = new List<UpshiftGap>();
        foreach (var low in Gears)
        {
            var high = Gears.FirstOrDefault(g => g.Gear == low.Gear + 1);
            if (high is null || low.RpmPerKmh <= 0 || high.RpmPerKmh <= 0 || low.UpshiftCount == 0)
                continue;
            double drop = 100.0 * (1.0 - high.RpmPerKmh / low.RpmPerKmh);
            if (drop > 0)
                gaps.Add(new UpshiftGap(low.Gear, high.Gear, drop, low.UpshiftCount));
        }
        var repeated = gaps.Where(g => g.Count >= 2).ToList();
        return (repeated.Count > 0 ? repeated : gaps).OrderByDescending(g => g.DropPct).ThenBy(g => g.From).FirstOrDefault();
    }

    /// <summary>Median of a list; 0 when empty.</summary>
    static double Median(List<double> values)
    {
        if (values.Count == 0) return 0;
        values.Sort();
        return values[values.Count / 2];
    }
}

/// <summary>One wheel-drive reading.</summary>
/// <param name="Axle">The axle the reading belongs to.</param>
/// <param name="Front">Front wheel speed.</param>
/// <param name="Rear">Rear wheel speed, same units.</param>
/// <param name="Seconds">How long the reading lasted, in seconds.</param>
public sealed record DriveReading(string Axle, double Front, double Rear, double Seconds)
{
    /// <summary>No reading: no axle, both speeds NaN.</summary>
    public static readonly DriveReading None = new(null, double.NaN, double.NaN, 0);

    /// <summary>Rear minus front; positive when the rear ran faster.</summary>
    public double Gap => Rear - Front;
}

/// <summary>
///   Whether a run's wheel speeds can be read as slip, and the calibration read from the run to do it.
/// </summary>
/// <param name="Availability">"available", "less-exact" or "not-available" (<see cref="SlipIds"/>).</param>
/// <param name="Reason">Why it is less exact or not available, a <see cref="SlipIds"/> reason; null when available.</param>
/// <param name="DrivenAxle">"front", "rear" or "both", as the run shows it; null when not established.</param>
/// <param name="KnownDrive">
///   The car's declared drive mapped to front / rear / both; null when nothing was declared. When both this
///   and <see cref="DrivenAxle"/> are set and they differ, <see cref="DrivetrainMismatch"/> is true.
/// </param>
/// <param name="Scale">Per wheel (FL, FR, RL, RR), the divisor that turns its wheel speed into ground speed.</param>
/// <param name="ScaleFrom">Where each wheel's scale came from: "free-rolling", "clutch-in", "coasting" or "as-sent".</param>
/// <param name="Track">The track width in metres; null when not established.</param>
/// <param name="FreeWheelMedian">Median of (wheel speed minus road speed) over road speed on the free-rolling wheels; null when not established.</param>
/// <param name="DroopEnd">Per wheel, the suspension travel at which it hangs in the air; NaN where the run does not say; optional.</param>
/// <param name="DroopIsLow">Per wheel, whether that end is the low end of the travel; optional.</param>
public sealed record SlipCalibration(
    string Availability,
    string? Reason,
    string? DrivenAxle,
    string? KnownDrive,
    double[] Scale,
    string[] ScaleFrom,
    double? Track,
    double? FreeWheelMedian,
    double[]? DroopEnd = null,
    bool[]? DroopIsLow = null)
{
    /// <summary>True when the wheel speeds can be read as slip, exactly or less so.</summary>
    public bool HasSlip => Availability != "not-available";

    /// <summary>True when the session declared a drivetrain and it differs from the detected driven axle.</summary>
    public bool DrivetrainMismatch => KnownDrive is not null && DrivenAxle is not null && KnownDrive != DrivenAxle;
}
