/*
 * Drives generated stages with simulated drivers, turns each frame list into a run, and checks
 * what the coach makes of it: Coach.Compare between two runs, CornerCauses.Judge on hand-built
 * corner facts, Habits.Choose on whether a cause could show at all, and SoloCoach.Review against a
 * profile history. The judge and habit tests start from the shared Clean facts and Plain context
 * and change one or two fields with with-expressions, so each case shows which field moves the
 * verdict.
 */
using JalriTix.Core.Analysis;
using JalriTix.Core.Simulation;
using JalriTix.Core.Telemetry;
using Xunit;

namespace JalriTix.Tests;

public class CoachTests
{
    // A simulated drive put straight into a run, so the coach is tested without a game recorder.
    private static Run Sim(SimDriver d, int seed = 3)
    {
        // The second argument is the stage length in metres (GamesTests reads 2500 back as
        // StageLength), and the seed fixes the layout, so every call with seed 3 drives the same
        // corners.
        var frames = Simulator.Drive(SimStage.Generate(seed, 3000), d);
        var rows = frames.Select(f =>
        {
            // One float per channel, indexed by the Ch enum; any channel not set below stays zero.
            var a = new float[Channels.Count];
            // Time and Clock both take the simulated time, so the run has one clock whichever
            // channel the analysis reads.
            a[(int)Ch.Time] = a[(int)Ch.Clock] = (float)f.Time;
            a[(int)Ch.Distance] = (float)f.Distance; a[(int)Ch.Speed] = (float)f.Speed;
            a[(int)Ch.Throttle] = (float)f.Throttle; a[(int)Ch.Brake] = (float)f.Brake;
            a[(int)Ch.Steering] = (float)f.Steering; a[(int)Ch.Handbrake] = (float)f.Handbrake;
            a[(int)Ch.Gear] = f.Gear; a[(int)Ch.Rpm] = (float)f.Rpm; a[(int)Ch.X] = (float)f.X; a[(int)Ch.Z] = (float)f.Z;
            a[(int)Ch.SlipAngle] = (float)f.SlipDeg;
            // The simulator gives one speed per axle, so both front wheels share it and both rear
            // wheels share the rear one.
            a[(int)Ch.WheelFL] = a[(int)Ch.WheelFR] = (float)f.Front;
            a[(int)Ch.WheelRL] = a[(int)Ch.WheelRR] = (float)f.RearWheelSpeed;
            // Lateral G is speed squared times path curvature over standard gravity; speed 20 on
            // curvature 0.01 gives 4 / 9.80665, about 0.41.
            a[(int)Ch.LatG] = (float)(f.Speed * f.Speed * f.Curvature / 9.80665);
            a[(int)Ch.LongG] = (float)(f.LongAccel / 9.80665);
            return a;
        }).ToList();
        // TimeSeconds comes from the same frames, which is what lets the first test hold
        // TotalDelta to the difference of the two metas.
        return Run.FromFrames(new RunMeta
        {
            Game = "wrc", Car = "Sim", StageKey = "sim", Driver = d.Name, Finished = true,
            TimeSeconds = Simulator.StageTime(frames),
        }, rows);
    }

    /// <summary>
    /// Picks the zone whose corner span contains the apex metre; Single throws when no zone or more
    /// than one covers it, so each lookup also checks that exactly one corner owns that apex.
    /// </summary>
    private static ZoneResult AtApex(Comparison c, int apex) =>
        c.Zones.Single(z => z.Zone.Corner is { } k && k.Start <= apex && apex <= k.End);

    [Fact]
    public void Compare_names_the_clubmans_slow_corners_and_totals_the_gap()
    {
        // Same seed and length as Sim's default stage, so these apex positions fall in the
        // compared runs' zones.
        var stage = SimStage.Generate(3, 3000);
        var club = Sim(SimDriver.Clubman);
        var ace = Sim(SimDriver.Ace);
        var c = Coach.Compare(club, ace);

        Assert.Equal(club.Meta.TimeSeconds - ace.Meta.TimeSeconds, c.TotalDelta, 0.1);
        Assert.Equal("overslow", AtApex(c, stage.Apexes[2]).Finding.Code);
        Assert.Equal("overslow", AtApex(c, stage.Apexes[6]).Finding.Code);
        Assert.Equal("incident", AtApex(c, stage.Apexes[4]).Finding.Code);
        // The causes total only the positive findings, the time lost, and must match their sum to
        // six decimal places.
        Assert.Equal(c.Findings.Where(f => f.Seconds > 0).Sum(f => f.Seconds), c.Causes.Sum(t => t.Seconds), 6);

        // The other way round every finding is a gain, which the totals leave out.
        var back = Coach.Compare(ace, club);
        Assert.All(back.Findings, f => Assert.True(f.Code == "gain" && f.Seconds < 0));
        Assert.Empty(back.Causes);
        // A run compared with itself has nothing to find.
        Assert.Empty(Coach.Compare(ace, ace).Findings);
    }

    [Theory]
    [InlineData("brake-early")]
    [InlineData("coasting")]
    public void Compare_puts_one_fault_down_to_its_code(string code)
    {
        // Ace with one fault added, braking 30 metres early or holding off the throttle 25 metres,
        // so the cause counted most often must be that fault's code.
        var driver = code switch
        {
            "brake-early" => SimDriver.Ace with { BrakeEarlyMetres = 30 },
            _ => SimDriver.Ace with { ThrottleDelayMetres = 25 },
        };
        var c = Coach.Compare(Sim(driver), Sim(SimDriver.Ace));
        Assert.Equal(code, c.Causes.OrderByDescending(t => t.Count).First().Code);
    }

    /// <summary>
    /// Baseline corner facts; every judge case copies them and changes only the fields its fault
    /// needs.
    /// </summary>
    private static readonly CornerFacts Clean = new()
    {
        SlowestPct = 30, StrongestBrakeG = 0.5, SecondsToPower = 0.3, ExitKmh = 80,
        CorrectionsBefore = 0, LatGAtSlowest = 0.9, SlideBeforeDeg = 5,
    };

    /// <summary>
    /// Baseline context with slide, and the other two channels, marked as sent; the cases change it
    /// by the named fields CarriesSeconds, BelowStandard, LateThrottle, Linked, Coasted and Slip.
    /// </summary>
    private static readonly CornerCauses.Context Plain =
        new(false, 5, 80, 0.8, 1.0, false, false, false, true, new ChannelsSent(true, true, true));

    [Theory]
    [InlineData("no-seconds", null, "")]
    [InlineData("too-fast-power", CornerCauses.TooFast, "slow-to-power")]
    [InlineData("too-fast-exit", CornerCauses.TooFast, "slow-exit")]
    [InlineData("late-slowest-only", CornerCauses.Unclear, "slow-to-power")]
    [InlineData("lift-with-slide", CornerCauses.TooHard, "lift-with-slide")]
    [InlineData("too-slow", CornerCauses.TooSlow, "")]
    [InlineData("slow-but-unsettled", CornerCauses.Unclear, "")]
    [InlineData("late", CornerCauses.Late, "")]
    [InlineData("late-into-linked", CornerCauses.Unclear, "")]
    [InlineData("coasted", CornerCauses.Coasting, "")]
    public void Judge_reads_each_cause(string name, string? cause, string signs)
    {
        // The too-fast shape: slowest point late at 80 percent, braking raised from 0.5 to 0.8 G
        // and power a full second away.
        var tooFast = Clean with { SlowestPct = 80, StrongestBrakeG = 0.8, SecondsToPower = 1.0 };
        var slow = Plain with { BelowStandard = true };
        // Pairs read against each other: no-seconds keeps the too-fast facts but a context
        // carrying no seconds gives no cause at all; late-slowest-only drops the harder braking
        // and falls to Unclear; two corrections turn too-slow into Unclear, and a linked corner
        // turns late throttle into Unclear.
        var (f, x) = name switch
        {
            "no-seconds" => (tooFast, Plain with { CarriesSeconds = false }),
            "too-fast-power" => (tooFast, Plain),
            "too-fast-exit" => (Clean with { SlowestPct = 80, BrakePastMiddle = 0.5, ExitKmh = 60 }, Plain),
            "late-slowest-only" => (Clean with { SlowestPct = 80, SecondsToPower = 1.0 }, Plain),
            "lift-with-slide" => (Clean with { ThrottleLifts = 1, LiftsWithSlide = 1 }, Plain),
            "too-slow" => (Clean with { SlowestPct = 20, LatGAtSlowest = 0.5 }, slow),
            "slow-but-unsettled" => (Clean with { SlowestPct = 20, LatGAtSlowest = 0.5, CorrectionsBefore = 2 }, slow),
            "late" => (Clean, Plain with { LateThrottle = true }),
            "late-into-linked" => (Clean, Plain with { LateThrottle = true, Linked = true }),
            _ => (Clean, Plain with { Coasted = true }),
        };
        var judged = CornerCauses.Judge(f, x);
        Assert.Equal(cause, judged.Cause);
        // Signs are joined with commas, so a cause with no signs compares against the empty
        // string.
        Assert.Equal(signs, string.Join(",", judged.Signs));
    }

    [Fact]
    public void Judge_reads_the_wheels_locked_at_turn_in_and_spin_above_usual()
    {
        // A settled learned slip level and power band, each from five runs, give the slip signs a
        // baseline to be measured against.
        var slip = new SlipContext(
            new SlipCalibration("available", "", "rear", null, new double[4], new string[4], null, null),
            new Learned<SlipLevel>("settled", new SlipLevel(0.05), new ProfileBasis(5), 0, "runs"),
            new Learned<PowerBand>("settled", new PowerBand(0, 1, true, [new SlipBand(30, 40, 100, 0)],
                [new PowerCell(2, 3, 100, 0.4)]), new ProfileBasis(5), 0, "runs"));
        var x = Plain with { Slip = slip };

        // The last BrakingSlip flag set makes the front lock at turn-in the cause; the same
        // reading with it clear, as in the next test, only makes the cause possible.
        var locked = CornerCauses.Judge(Clean with { BrakingSlip = new BrakingSlip(10, 20, null, null, "front", 0.8, true) }, x);
        Assert.Equal(CornerCauses.BrakeLocked, locked.Cause);
        Assert.Equal(["front-locked-at-turn-in"], locked.Signs);

        // Half a second of exit slip above the learned level reads as too hard on the power, and
        // EvidenceOf files that verdict under slip evidence.
        var exit = new ExitSlip(50, 30, 1, 0.3, 0.2, null, null, [], 0.2, 2, SecondsAboveLearned: 0.5,
            Cells: [new ExitCell(2, 3, 50, 0.2)]);
        var spun = CornerCauses.Judge(Clean with { ExitSlip = exit }, x);
        Assert.Equal(CornerCauses.TooHard, spun.Cause);
        Assert.Equal(CornerCauses.EvidenceSlip, CornerCauses.EvidenceOf(spun.Cause!, spun.Signs));
    }

    [Theory]
    [InlineData(CornerCauses.BrakeLocked, "plain", true, 0)]
    [InlineData(CornerCauses.BrakeLocked, "braking-slip", true, 1)]
    [InlineData(CornerCauses.BrakeLocked, "braking-slip-handbrake", true, 0)]
    [InlineData(CornerCauses.TooHard, "plain", false, 0)]
    [InlineData(CornerCauses.TooHard, "plain", true, 1)]
    [InlineData(CornerCauses.TooHard, "spin", false, 1)]
    [InlineData(CornerCauses.TooSlow, "no-standard", true, 0)]
    [InlineData(CornerCauses.Late, "linked", true, 0)]
    [InlineData(CornerCauses.Coasting, "linked", false, 1)]
    public void Possible_counts_a_corner_only_where_the_cause_could_show(string cause, string variant, bool slide, int possible)
    {
        var braking = new BrakingSlip(10, 20, null, null, "front", 0.8, false);
        var facts = variant switch
        {
            "braking-slip" => Clean with { BrakingSlip = braking },
            "braking-slip-handbrake" => Clean with { BrakingSlip = braking, Handbrake = true },
            _ => Clean,
        };
        // Only the linked flag, the standard (null for no-standard) and the exit spin follow the
        // variant; every other field is fixed.
        var corner = new CornerReading(1, "Left 3", "3", -1, 100, facts, null, null, variant == "linked", 0, [], 0.9,
            variant == "no-standard" ? null : 1.0, Spin: variant == "spin" ? new ExitSpin("rear", 0.05, 0.2, 0.5, 0.2, 0.4, true) : null);
        // The first ChannelsSent value is the slide flag, so the table reads: a locked brake is
        // possible only with braking slip and no handbrake, too hard needs the slide channel or a
        // spin, too slow needs a standard, and a linked corner can show coasting but not late
        // throttle.
        var focus = Habits.Choose([corner], [], new ChannelsSent(slide, true, true), 0);
        Assert.Equal(possible, focus.Causes.Single(c => c.Cause == cause).Possible);
    }

    [Fact]
    public void Review_stands_when_the_slide_angle_was_never_sent()
    {
        var stage = SimStage.Generate(3, 3000);
        var run = Sim(SimDriver.Clubman);
        // Zeroing the slide channel makes the run look as if the game never sent it.
        Array.Clear(run[Ch.SlipAngle]);
        // The history is two Ace drives on stages seeded 1 and 2, each with its own driver seed,
        // observed into profile entries.
        var history = new[] { 1, 2 }.SelectMany(s => DriverProfiler.Observe(Sim(SimDriver.Ace with { Seed = s }, s))).ToList();

        // Comparing the run with itself leaves no findings, so the review has only the profile
        // history to judge by.
        var review = SoloCoach.Review(run, Coach.Compare(run, run), history);

        Assert.All(review.Corners, c => Assert.Null(c.Facts.SlideBeforeDeg));
        // The corner within 30 metres of the third apex, the one Compare called overslow against
        // Ace.
        var timid = review.Corners.Single(c => c.Metres > stage.Apexes[2] - 30 && c.Metres < stage.Apexes[2] + 30);
        Assert.Equal(CornerCauses.TooSlow, timid.Cause);
    }
}
