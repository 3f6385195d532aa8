using JalriTix.Core.Analysis;
using JalriTix.Core.Simulation;
using JalriTix.Core.Telemetry;
using Xunit;

namespace JalriTix.Tests;

public class SlipLaunchTests
{
    private static Run Start(SimLaunch l) => Simulator.RecordWrcLaunch(l)!;

    private static void Times(Run run, Ch ch, double by)
    {
        for (int i = 0; i < run.Count; i++) run[ch][i] *= (float)by;
    }

    [Theory]
    [InlineData("short", SlipIds.NoWheelSpeeds)]
    [InlineData("zero", SlipIds.WheelsAllZero)]
    [InlineData("rbr", SlipIds.WheelsEqualSpeed)]
    [InlineData("acr-launch", SlipIds.CalibrationFailed)]
    public void CalibrateNotAvailable(string which, string reason)
    {
        var run = Start(new SimLaunch());
        switch (which)
        {
            case "short":
                run = new Run(run.Meta, run.Data.Select(c => c[..5]).ToArray());
                break;
            case "zero":
                foreach (var ch in new[] { Ch.WheelFL, Ch.WheelFR, Ch.WheelRL, Ch.WheelRR }) Times(run, ch, 0);
                break;
            case "rbr":
                run.Meta.Game = "rbr";
                GroundSpeed.Apply(run);
                break;
            case "acr-launch":
                // Rear-driven, never coasting nor on the clutch: the driven wheels have no scale.
                run = AcrSimulator.Record(run, "t", "c", "car", "d")!;
                break;
        }
        var cal = WheelSlip.Calibrate(run);
        Assert.False(cal.HasSlip);
        Assert.Equal(reason, cal.Reason);
        Assert.Null(cal.DrivenAxle);
    }

    [Theory]
    [InlineData("rear", "rear")]
    [InlineData("both", "both")]
    public void CalibrateReadsTheDrivenAxle(string driven, string axle)
    {
        var cal = WheelSlip.Calibrate(Start(new SimLaunch { Driven = driven }));
        Assert.Equal(SlipIds.LessExact, cal.Availability);
        Assert.Equal(SlipIds.NoSlideAngle, cal.Reason);   // a straight launch never slides
        Assert.Equal(axle, cal.DrivenAxle);
        Assert.All(cal.ScaleFrom, s => Assert.Equal(SlipIds.ScaleAsSent, s));
        Assert.Equal(axle == "rear" ? 0 : (double?)null, cal.FreeWheelMedian);
    }

    [Fact]
    public void CalibrateFlagsFreeWheelsOff()
    {
        var run = Start(new SimLaunch());
        Times(run, Ch.WheelFL, 0.95);
        Times(run, Ch.WheelFR, 0.95);
        var cal = WheelSlip.Calibrate(run);
        Assert.Equal((SlipIds.LessExact, SlipIds.FreeWheelsOff, "rear"), (cal.Availability, cal.Reason, cal.DrivenAxle));
        Assert.Equal(-0.05, cal.FreeWheelMedian!.Value, 3);
    }

    [Fact]
    public void CalibrateOnAStageFindsTheTrack()
    {
        // Left wheels outside, right inside: 0.8 m either side of the car's centre.
        var run = Simulator.Record(SimStage.Generate(1, 3000), SimDriver.Clubman)!;
        for (int i = 0; i < run.Count; i++)
        {
            float speed = run[Ch.Speed][i];
            if (speed < 1) continue;
            float gap = (float)(0.8 * run[Ch.LatG][i] * 9.80665 / speed);
            run[Ch.WheelFL][i] += gap; run[Ch.WheelRL][i] += gap;
            run[Ch.WheelFR][i] -= gap; run[Ch.WheelRR][i] -= gap;
        }
        var cal = WheelSlip.Calibrate(run);
        Assert.Equal((SlipIds.Available, null, "both"), (cal.Availability, cal.Reason, cal.DrivenAxle));
        Assert.InRange(cal.Track!.Value, 1.4, 1.8);
        // With the track, each front wheel is read against its own ground speed: the
        // left-to-right gap is gone from the per-wheel differences.
        var s = WheelSlip.Series(run, cal);
        var corners = Enumerable.Range(0, run.Count).Where(i => Math.Abs(run[Ch.LatG][i]) > 0.5
            && !float.IsNaN(s.WheelDiff[0][i]) && !float.IsNaN(s.WheelDiff[1][i])).ToList();
        double Median(Func<int, double> v) => corners.Select(v).Order().ElementAt(corners.Count / 2);
        Assert.True(corners.Count > 100);
        Assert.True(Median(i => Math.Abs(s.WheelDiff[0][i] - s.WheelDiff[1][i]))
                    < 0.2 * Median(i => Math.Abs(run[Ch.WheelFL][i] - run[Ch.WheelFR][i])));
    }

    [Fact]
    public void CalibrateMeasuresTheScale()
    {
        // ACR's wheel speeds come from the tyre radius, so the scale is read from the run.
        var run = AcrSimulator.Record(Simulator.Record(SimStage.Generate(1, 3000), SimDriver.Clubman)!, "t", "c", "car", "d")!;
        foreach (var ch in new[] { Ch.WheelFL, Ch.WheelFR, Ch.WheelRL, Ch.WheelRR }) Times(run, ch, 1.05);
        var cal = WheelSlip.Calibrate(run);
        Assert.Equal((SlipIds.LessExact, SlipIds.ScaleFromCoasting), (cal.Availability, cal.Reason));
        Assert.All(cal.ScaleFrom, s => Assert.Equal(SlipIds.ScaleCoasting, s));
        Assert.All(cal.Scale, v => Assert.InRange(v, 1.04, 1.06));
    }

    // A level learned from five good starts like the default one.
    private static Learned<LaunchLevel> Level(string state = "early", int still = 5)
    {
        var run = Start(new SimLaunch());
        var cal = WheelSlip.Calibrate(run);
        var b = Launch.Start(run, cal);
        double? slip = SlipRunFacts.LaunchSlip(run, cal, b);
        var level = new LaunchLevel(b.ReactionMove, b.ReactionMove, b.ToFirstSeconds, b.ToFirstSeconds,
            b.ToSecondSeconds, b.ToSecondSeconds, slip, b.MaxExcessKmh, b.RpmFall, b.FirstShiftKmh, b.FirstShiftAt,
            slip, "more-spin-slower", null, b.ToShortSeconds, b.LowestRpm);
        return new Learned<LaunchLevel>(state, state == "learning" ? null : level, new ProfileBasis(5, 0, 5), still, "starts");
    }

    private static LaunchReading? Judge(SimLaunch l, Learned<LaunchLevel>? level)
    {
        var run = Start(l);
        var cal = WheelSlip.Calibrate(run);
        var f = Launch.Start(run, cal);
        return LaunchCoach.Judge(f, SlipRunFacts.LaunchSlip(run, cal, f), level, "wrc", "gravel", UnitSystem.Metric);
    }

    [Theory]
    [InlineData(LaunchVerdicts.AboutRight, 0, 0, 0, 0, 0)]
    [InlineData(LaunchVerdicts.TooMuchSpin, 60, 5, 0, 0, 0)]
    [InlineData(LaunchVerdicts.JumpStart, 0, 0, 0.3, 0, 0)]
    [InlineData(LaunchVerdicts.SlowOffLine, 0, 0, 0, 0.6, 0)]
    [InlineData(LaunchVerdicts.Shift, 0, 5.5, 0, 0, 40)]
    [InlineData(LaunchVerdicts.Bogged, 0, 5.5, 0, 0, -2000)]
    public void JudgeAgainstTheLevel(string verdict, double excess, double accel, double jump, double reaction, double shift)
    {
        var l = new SimLaunch { JumpSeconds = jump, JumpPenalty = jump > 0 ? 2 : 0 };
        if (excess > 0) l = l with { ExcessKmh = excess };
        if (accel > 0) l = l with { Accel = accel };
        if (reaction > 0) l = l with { ReactionSeconds = reaction };
        if (shift > 0) l = l with { ShiftKmh = shift };
        if (shift < 0) l = l with { BogRpm = -shift };
        var r = Judge(l, Level())!;
        Assert.Equal(verdict, r.Verdict);
        Assert.Equal("100", r.Measure);
        Assert.True(r.Counts);
        Assert.Equal(0, r.StillNeeded);
        Assert.Equal(r.BestSeconds, Level().Value!.BestToSecond);
        Assert.Equal(Math.Max(0, Math.Round(r.Seconds - r.BestSeconds!.Value, 3)), r.Lost);
        Assert.NotNull(r.Try);
    }

    [Fact]
    public void JudgeWithoutAReadyLevel()
    {
        var none = Judge(new SimLaunch(), null)!;
        var learning = Judge(new SimLaunch(), Level("learning", 3))!;
        foreach (var r in new[] { none, learning })
        {
            Assert.Equal(LaunchVerdicts.NotEnough, r.Verdict);
            Assert.True(r.Counts);
            Assert.Null(r.BestSeconds);
            Assert.Equal(0, r.Lost);
            Assert.Null(r.Evidence.BestExcessKmh);
        }
        Assert.Equal(3, learning.StillNeeded);
        Assert.Contains("Not enough starts in this car here yet: 3 more.", learning.Says);
        Assert.Contains("Not enough of your starts in this car here yet to compare with.", none.Says);
    }

    [Fact]
    public void JudgeWithoutAStart()
    {
        var level = Level();
        Assert.Null(LaunchCoach.Judge(new LaunchFacts { GreenMissing = "no-stage-clock" }, null, level, "wrc", "", UnitSystem.Metric));
        var restart = LaunchCoach.Judge(new LaunchFacts { Kind = "restart", ToShortSeconds = 4 }, null, level, "wrc", "", UnitSystem.Metric)!;
        Assert.False(restart.Counts);
        Assert.Equal(("30m", 30.0), (restart.Measure, restart.ToMetres));
    }
}
