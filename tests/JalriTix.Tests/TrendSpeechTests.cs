/*
 * Checks how shown text is turned into speech and how trends are drawn from a driver's runs on one
 * stage. SpokenText turns clocks, units, percent and degree signs and car names into words.
 * StageTrend.Facts takes TrendRun records oldest first, the last being the run now looked at, and
 * compares them over two zones. TrendCoach.Write turns those facts into paragraphs, which Text
 * flattens for string checks. Build does the same from full runs of two simulated drivers.
 */
using JalriTix.Core.Analysis;
using JalriTix.Core.Simulation;
using JalriTix.Core.Speech;
using JalriTix.Core.Telemetry;
using Xunit;

namespace JalriTix.Tests;

public class TrendSpeechTests
{
    /// <summary>
    /// Clocks become minutes and seconds, and a count of 1 takes the singular: "1 s" becomes "1
    /// second".
    /// </summary>
    [Theory]
    [InlineData("You finished in 3:12.4.", "You finished in 3 minutes 12.4 seconds.")]
    [InlineData("About 0.4 s quicker, 1 s lost.", "About 0.4 seconds quicker, 1 second lost.")]
    [InlineData("Down to 85 km/h at 275m, 5 mph and 40 ft.", "Down to 85 kilometers an hour at 275 meters, 5 miles per hour and 40 feet.")]
    [InlineData("30% of corners, 12° of slide, 1 °.", "30 percent of corners, 12 degrees of slide, 1 degree.")]
    [InlineData("12 minutes in 2 stages", "12 minutes in 2 stages")]
    public void SaySpeaksClocksAndUnits(string shown, string said) => Assert.Equal(said, SpokenText.Say(shown));

    /// <summary>
    /// Accents are dropped, letters and digits are spaced apart, and "Mk II" is said as "Mark 2".
    /// </summary>
    [Theory]
    [InlineData("Škoda Fabia R5", "Skoda Fabia R 5")]
    [InlineData("Porsche Cayman GT4", "Porsche Cayman G T 4")]
    [InlineData("Ford Escort Mk II", "Ford Escort Mark 2")]
    public void SayNameMakesNamesPlain(string name, string said) => Assert.Equal(said, SpokenText.SayName(name));

    /// <summary>
    /// 59.96 rounds to 60.0 and is said as "1 minute"; 45.25 is said as 45.3, so halves round up.
    /// </summary>
    [Theory]
    [InlineData(192.44, "3 minutes 12.4 seconds")]
    [InlineData(59.96, "1 minute")]
    [InlineData(45.25, "45.3 seconds")]
    public void TimesAreSpoken(double seconds, string said) => Assert.Equal(said, SpokenText.Time(seconds));

    [Fact]
    public void SameStageRunsKeepsOnlyTheViewsStageCarAndDriver()
    {
        // M builds one run's meta with stage s1, car c, game wrc, recorded, finished by default;
        // an unfinished run covers 100 m and a finished one 9000 m.
        RunMeta M(string id, int day, string stage = "s1", string car = "c", string game = "wrc",
            string source = "recorded", bool finished = true) => new()
        {
            Id = id, Game = game, StageKey = stage, Car = car, Source = source, Driver = "other",
            RecordedUtc = new DateTime(2024, 1, day), Finished = finished, DistanceCovered = finished ? 9000 : 100,
        };
        // "view" on day 6 is the run being looked at; each other run differs from it in at most
        // one field, or only in date.
        var all = new[]
        {
            M("late", 5), M("early", 2), M("view", 6), M("car", 3, car: "d"), M("stage", 3, stage: "s2"),
            M("game", 3, game: "dr2"), M("imported", 3, source: "imported"), M("left", 4, finished: false),
        };
        // Index gets all runs and a test picking the unfinished ones.
        var attempts = Attempts.Index(all, m => !m.Finished);
        // Only early and late match the view on stage, car, game and recorded source, and they
        // come back by date, day 2 before day 5; the view itself is left out, and every run shares
        // the driver "other".
        Assert.Equal(new[] { "early", "late" }, StageTrend.SameStageRuns(all, all[2], attempts).Select(m => m.Id));
    }

    // Zone 1 is a corner at 200-300 m; zone 0 a straight.
    static readonly TrendZone[] Zones =
    [
        new(0, "Straight", 0, 200, 100, false),
        new(1, "Hairpin left", 200, 300, 250, true, "hairpin"),
    ];

    /// <summary>
    /// R builds a TrendRun from a stage time; the two-entry list gives zone 0 a fixed 30 s and zone
    /// 1 the corner value.
    /// </summary>
    static TrendRun R(double time, bool finished = true, int incidents = 0, double[]? at = null, string?[]? leadUps = null,
        CauseCount[]? causes = null, double? corner = 20, double? launch = null, string? verdict = null) =>
        new("r", DateTime.UnixEpoch, finished, time, incidents, at ?? [], [], causes ?? [], null,
            [30, corner], 9000, leadUps, launch, verdict);

    /// <summary>
    /// Cause counts corners arrived at too fast, out of those possible, with an optional habit
    /// flag.
    /// </summary>
    static CauseCount Cause(int counted, int possible = 10, bool habit = false) =>
        new(CornerCauses.TooFast, counted, possible, 0, habit);

    /// <summary>
    /// One earlier 100 then 98 is quicker; 100 and 101 then 99 beats every earlier run, so best;
    /// 0.3 s over is still steady; 1 s over is slower; an unfinished run gets no change.
    /// </summary>
    [Theory]
    [InlineData(new[] { 100.0 }, 98.0, true, "quicker")]
    [InlineData(new[] { 100.0, 101.0 }, 99.0, true, "best")]
    [InlineData(new[] { 100.0, 100.0 }, 100.3, true, "steady")]
    [InlineData(new[] { 100.0, 100.0 }, 101.0, true, "slower")]
    [InlineData(new[] { 100.0 }, 90.0, false, null)]
    public void TimeChangeAgainstTheEarlierFinishedRuns(double[] before, double now, bool finished, string? change)
    {
        var f = StageTrend.Facts([.. before.Select(t => R(t)), R(now, finished)], Zones);
        Assert.Equal(change, f.TimeChange);
    }

    [Fact]
    public void PairWithFewerIncidentsIsSaidAgainstLastTime()
    {
        // Two incidents, at 50 m and 120 m, then a clean 98 s run gives a 2.0 s gain and the
        // incidents as the single Better item.
        var f = StageTrend.Facts([R(100, incidents: 2, at: [50, 120]), R(98)], Zones);
        var text = Text(f);
        Assert.Contains("about 2.0 s quicker than last time", text);
        Assert.Contains("You cut the incidents out: 2 last time", text);
        Assert.Equal("incidents", Assert.Single(f.Better).Kind);
    }

    /// <summary>
    /// A drop of 3 in 10 counts, 3 in 40 does not, and a drop of one corner never does.
    /// </summary>
    [Theory]
    [InlineData(5, 10, 2, 10, true, "You arrive too fast in fewer corners, down from 5 to 2.")]
    [InlineData(2, 10, 5, 10, false, "You're arriving too fast in more corners, up from 2 to 5.")]
    [InlineData(5, 40, 2, 40, null, null)]   // three corners fewer, but under the share
    [InlineData(5, 10, 4, 10, null, null)]   // one corner fewer
    public void HabitMovesPastCornersAndShare(int before, int ofBefore, int now, int ofNow, bool? better, string? said)
    {
        var f = StageTrend.Facts([R(100, causes: [Cause(before, ofBefore)]), R(100, causes: [Cause(now, ofNow)])], Zones);
        var items = f.Better.Concat(f.Worse).Where(i => i.Kind == "cause").ToList();
        // When no move is expected, no cause item may appear in either list.
        if (better is null) { Assert.Empty(items); return; }
        Assert.Contains(items[0], better.Value ? f.Better : f.Worse);
        Assert.Contains(said!, Text(f));
    }

    /// <summary>
    /// 0.5 s off an 8 s corner counts, 0.15 s does not, and 0.5 s of a 20 s corner is too small a
    /// share.
    /// </summary>
    [Theory]
    [InlineData(8.0, 7.5, false, true)]
    [InlineData(8.0, 8.6, false, false)]
    [InlineData(8.0, 7.5, true, null)]      // an incident in the corner spoils the pass
    [InlineData(8.0, 7.85, false, null)]    // under the seconds
    [InlineData(20.0, 19.5, false, null)]   // under the share of the section
    public void CornerMovesOnCleanPasses(double before, double now, bool incident, bool? better)
    {
        // An incident at 260 m lies inside the hairpin's 200–300 m, so it falls on the corner
        // being compared.
        var f = StageTrend.Facts([R(100, corner: before), R(100, corner: now, incidents: incident ? 1 : 0, at: incident ? [260] : null)], Zones);
        var item = f.Better.Concat(f.Worse).SingleOrDefault(i => i.Kind == "corner");
        if (better is null) { Assert.Null(item); return; }
        // The corner item's Id is the zone index as text.
        Assert.Equal("1", item!.Id);
        Assert.Contains(item, better.Value ? f.Better : f.Worse);
        Assert.Contains(better.Value ? "Hairpin left at 0.25 km was about 0.5 s quicker" : "Hairpin left at 0.25 km was about 0.6 s slower", Text(f));
    }

    [Fact]
    public void CornerWithIncidentsInSeveralRunsIsATroubleSpotWithItsLeadUpGroup()
    {
        // Zone 1 has incidents in the first and third runs, at 240 m and 260 m; the 150 m one is
        // on the straight, so its null lead-up does not count.
        var f = StageTrend.Facts([
            R(100, incidents: 1, at: [240], leadUps: ["incident-no-brake"]), R(100),
            R(100, incidents: 2, at: [150, 260], leadUps: [null, "incident-braked-late"])], Zones);
        var spot = Assert.Single(f.Trouble);
        // Both lead-ups, no-brake and braked-late, group as "speed".
        Assert.Equal((1, 2, "speed"), (spot.Zone.Index, spot.Runs, spot.LeadUp));
        Assert.Contains("There you keep arriving too fast.", Text(f));
        var shown = Assert.Single(StageTrend.Spots(f, UnitSystem.Metric));
        // Under metric units the hairpin's 250 m point is shown as "0.25 km".
        Assert.Equal(("0.25 km", "speed"), (shown.Where, shown.Shares));
        // One run with an incident in the corner is not enough for a trouble spot.
        Assert.Empty(StageTrend.Facts([R(100, incidents: 1, at: [240]), R(100)], Zones).Trouble);
    }

    /// <summary>
    /// Two of three earlier runs with the habit, plus the current one, make 3 runs; one of three is
    /// under half, so nothing is kept.
    /// </summary>
    [Theory]
    [InlineData(new[] { true, true, false }, "entry-too-fast", 3)]
    [InlineData(new[] { true, false, false }, null, 0)]
    public void HabitKeepsComingUpInHalfTheEarlierRuns(bool[] earlier, string? keeps, int runs)
    {
        var f = StageTrend.Facts([.. earlier.Select(h => R(100, causes: [Cause(4, habit: h)])), R(100, causes: [Cause(4, habit: true)])], Zones);
        Assert.Equal((keeps, runs), (f.KeepsCause, f.KeepsRuns));
        Assert.Equal(keeps is not null, Text(f).Contains("One habit keeps coming back"));
    }

    [Fact]
    public void LaunchLossMovesAndAVerdictKeepsComingUp()
    {
        // The last launch loses 0.3 s against the earlier 0.6 s and 0.2 s, and is counted as
        // better; bogged-down comes up in two runs.
        var f = StageTrend.Facts([R(100, launch: 0.6, verdict: "bogged-down"), R(100, launch: 0.2), R(100, launch: 0.3, verdict: "bogged-down")], Zones);
        Assert.Equal("launch", Assert.Single(f.Better).Kind);
        Assert.Equal(("bogged-down", 2), (f.KeepsLaunch, f.KeepsLaunchRuns));
        Assert.Contains("Your launches are getting better", Text(f));
    }

    [Fact]
    public void BuildLaysRealRunsOnTheStagesSections()
    {
        // One generated stage is driven by Ace and then by Clubman a day later, so Clubman's run
        // is the latest.
        var stage = SimStage.Generate(7, 2500);
        var runs = new[] { SimDriver.Ace, SimDriver.Clubman }.Select((d, i) =>
        {
            var frames = Simulator.Drive(stage, d);
            var run = Run.FromFrames(new RunMeta { Id = d.Name, RecordedUtc = DateTime.UnixEpoch.AddDays(i), Finished = true,
                TimeSeconds = Simulator.StageTime(frames) }, frames.Select(x =>
            {
                // Each frame becomes a row of every channel, with only time, distance, speed,
                // position, pedals and steering filled.
                var row = new float[Channels.Count];
                (row[(int)Ch.Time], row[(int)Ch.Distance], row[(int)Ch.Speed], row[(int)Ch.X], row[(int)Ch.Z]) =
                    ((float)x.Time, (float)x.Distance, (float)x.Speed, (float)x.X, (float)x.Z);
                (row[(int)Ch.Throttle], row[(int)Ch.Brake], row[(int)Ch.Steering]) = ((float)x.Throttle, (float)x.Brake, (float)x.Steering);
                return row;
            }).ToList());
            // Each run is paired with an empty SoloReview.
            return (run, new SoloReview([], [], 0, 0, "", ""));
        }).ToList();
        var f = StageTrend.Build(runs);
        // The two runs are counted, and Clubman's later run is slower than Ace's.
        Assert.Equal((2, "slower"), (f.Runs, f.TimeChange));
        Assert.Contains(f.Zones, z => z.IsCorner);
        Assert.Contains(f.Worse, i => i.Kind == "corner");
    }

    static string Text(TrendFacts f)
    {
        var c = TrendCoach.Write(f);
        // Joins each paragraph's pieces, then the NextRun one, into one string to search.
        return string.Join(" ", c.Paragraphs.Append(c.NextRun).Select(p => string.Concat(p.Select(x => x.Text))));
    }
}
