using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public static partial class WheelSlip {
    /// <summary>
    /// How one run's wheel speeds read against the car's own ground speed: each
    /// wheel's scale (as sent, or the median wheel to ground ratio of the wheel
    /// rolling free, with the clutch in, or coasting, on the straights), the driven
    /// axle the run shows, the free wheels' median slip, the track width from the
    /// left-to-right gap in the corners, and where each wheel is in the air. Not
    /// available for very short runs, wheel speeds all zero, wheel speeds that copy
    /// the car's speed (RBR) and wheels no scale could be read for; less exact when
    /// the free wheels run off the ground speed, a scale came from coasting, or the
    /// game sends no slide angle.
    /// </summary>
    public static SlipCalibration Calibrate(Run run) {
        int n = run.Count;
        string? known = KnownDrive(run.Meta);
        var (droopEnd, droopLow) = DroopEnds(run);
        var scale = new double[] { 1, 1, 1, 1 };
        var from = Enumerable.Repeat(SlipIds.ScaleAsSent, 4).ToArray();
        SlipCalibration Not(string reason) => new(SlipIds.NotAvailable, reason, null, known,
            [1, 1, 1, 1], [.. Enumerable.Repeat(SlipIds.ScaleAsSent, 4)], null, null, droopEnd, droopLow);
        if (n < 10) return Not(SlipIds.NoWheelSpeeds);
        var speed = run[Ch.Speed];
        var w = Wheels.Select(c => run[c]).ToArray();
        if (w.All(col => col.All(v => Math.Abs(v) < 0.0001f))) return Not(SlipIds.WheelsAllZero);
        var moving = Enumerable.Range(0, n).Where(i => speed[i] * 3.6 >= CauseTuning.SlipLowSpeedKmh).ToList();
        if (moving.Count > 0 && moving.Count(i => w.All(col => col[i] == speed[i]))
                >= CauseTuning.SlipCopiedShare * moving.Count)
            return Not(SlipIds.WheelsEqualSpeed);

        var ctx = Context.Of(run);
        var grade = Grades(run);
        var slide = run[Ch.SlipAngle];
        bool Air(int wheel, int i) => !double.IsNaN(droopEnd[wheel])
            && (droopLow[wheel] ? run[Susp[wheel]][i] <= droopEnd[wheel] : run[Susp[wheel]][i] >= droopEnd[wheel]);
        double Ground(int i) => speed[i] * Math.Cos(slide[i] * Math.PI / 180);
        // Rolling at speed, off the brakes, kept in and in gear; straight adds the
        // straights with no lateral load and no slide.
        var rolling = Enumerable.Range(0, n).Select(i => speed[i] * 3.6 >= CauseTuning.SlipScaleMinKmh
            && run[Ch.Brake][i] < CauseTuning.SlipBrakePedal && run[Ch.Handbrake][i] < CauseTuning.SlipBrakePedal
            && !ctx.Out[i] && !ctx.GearChange[i]).ToArray();
        var straight = Enumerable.Range(0, n).Select(i => rolling[i] && grade[i] == "straight"
            && Math.Abs(run[Ch.LatG][i]) < CauseTuning.SlipScaleStraightG
            && Math.Abs(slide[i]) < CauseTuning.SlipScaleSlideDeg).ToArray();

        // Each wheel's scale, from the first source with enough samples: the
        // wheel rolling free (off the driven axle), the clutch in, or coasting.
        if (!ScaleSent.Contains(run.Meta.Game)) {
            var free = Undriven(known ?? ReadDrive(run).Axle);
            for (int wheel = 0; wheel < 4; wheel++) {
                int k = wheel;
                (string Id, Func<int, bool> When)[] sources = [
                    (SlipIds.ScaleFree, _ => free.Contains(k)),
                    (SlipIds.ScaleClutch, i => run[Ch.Clutch][i] > CauseTuning.SlipClutchIn),
                    (SlipIds.ScaleCoasting, i => run[Ch.Throttle][i] < CauseTuning.SlipBrakePedal)];
                var found = sources.Select(s => (s.Id, Ratios: Enumerable.Range(0, n)
                        .Where(i => straight[i] && !Air(k, i) && s.When(i)).Select(i => w[k][i] / Ground(i)).ToList()))
                    .FirstOrDefault(s => s.Ratios.Count >= CauseTuning.SlipScaleMinSamples);
                if (found.Id is null) return Not(SlipIds.CalibrationFailed);
                double m = Median(found.Ratios);
                scale[k] = Math.Abs(m - 1) < CauseTuning.SlipScaleUse ? 1 : Math.Round(m, 4);
                from[k] = found.Id;
            }
        }

        string? driven = ReadDrive(run, ctx, Air, i => straight[i], (k, i) => w[k][i] / scale[k] / Ground(i)).Axle;
        var offs = Enumerable.Range(0, n).Where(i => straight[i])
            .SelectMany(i => Undriven(driven).Where(k => !Air(k, i)).Select(k => (w[k][i] / scale[k] - Ground(i)) / Ground(i)))
            .ToList();
        double? freeMedian = offs.Count >= CauseTuning.SlipScaleMinSamples ? Math.Round(Median(offs), 4) : null;

        // The track: the left-minus-right wheel speed over the rate of turn, on the
        // free axle where there is one, fitted through zero over the corners.
        int[] axles = driven switch { "front" => [1], "rear" => [0], _ => [0, 1] };
        double sxy = 0, sxx = 0, syy = 0;
        int count = 0;
        for (int i = 0; i < n; i++) {
            if (!rolling[i] || grade[i] == "straight") continue;
            foreach (int a in axles) {
                if (Air(a * 2, i) || Air(a * 2 + 1, i)) continue;
                double gap = w[a * 2][i] / scale[a * 2] - w[a * 2 + 1][i] / scale[a * 2 + 1];
                double yaw = ctx.YawRate[i];
                sxy += gap * yaw; sxx += yaw * yaw; syy += gap * gap; count++;
            }
        }
        double? track = count >= CauseTuning.SlipTrackMinSamples && sxx > 0 && syy > 0
            && sxy / Math.Sqrt(sxx * syy) >= CauseTuning.SlipTrackMinCorrelation
            ? Math.Round(sxy / sxx, 3) : null;

        string? reason = freeMedian is { } fm && Math.Abs(fm) > CauseTuning.SlipFreeTolerance ? SlipIds.FreeWheelsOff
            : from.Contains(SlipIds.ScaleCoasting) ? SlipIds.ScaleFromCoasting
            : !ChannelsSent.HasData(slide) ? SlipIds.NoSlideAngle
            : null;
        return new SlipCalibration(reason is null ? SlipIds.Available : SlipIds.LessExact, reason, driven, known,
            scale, from, track, freeMedian, droopEnd, droopLow);
    }

    // The wheels off the driven axle: none when all four drive or the drive is unknown.
    private static int[] Undriven(string? axle) => axle switch {
        "front" => [2, 3],
        "rear" => [0, 1],
        _ => []
    };
}
