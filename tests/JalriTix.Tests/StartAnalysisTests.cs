using JalriTix.Core.Analysis;
using JalriTix.Core.Telemetry;
using Xunit;

namespace JalriTix.Tests;

/// <summary>The analysis of stored runs as the user reaches it: typed commands on runs the demo drive recorded.</summary>
[Collection("start")]
public class StartAnalysisTests
{
    [Fact]
    public void HistoryOfARunWithAResetStillPiecesTogetherATheoreticalBest()
    {
        using var s = new Started();
        s.Simulate("wrc");
        var history = s.Do($"history {s.Simulate("wrc clubman")}");
        Assert.Contains("2 runs, 2 finished", history);
        Assert.Contains("Theoretical best from your best sections", history);
    }

    [Fact]
    public void TrendNeedsTwoRunsThenSaysQuickerOrSlower()
    {
        using var s = new Started();
        var club = s.Simulate("wrc clubman");
        var ace = s.Simulate("wrc");
        Assert.StartsWith("A trend needs at least two runs", s.Do($"trend {club}"));
        Assert.Contains("quicker", s.Do($"trend {ace}"));
    }

    [Fact]
    public void ProgressCountsRecordedRunsAndSaysWhatIsNext()
    {
        using var s = new Started();
        s.Simulate("wrc");
        for (int i = 0; i < 7; i++) s.Simulate(i % 3 == 1 ? "acr clubman" : "acr");
        Assert.Equal("Progress shows after 8 full runs in this game. You have 7.", s.Do("progress acr"));
        s.Simulate("acr");
        var progress = s.Do("progress acr");
        Assert.StartsWith("Your last 3 runs against the 5 before them", progress);
        Assert.Matches(@"Next: \w", progress);
    }

    [Fact]
    public void ProfileLeavesOutTheGripWhereABandHasNone()
    {
        using var s = new Started();
        var first = s.Do($"profile {s.Simulate("wrc clubman")}");
        Assert.Contains("to practice.", first); // the headline's spelling marker never shows
        var profile = s.Do($"profile {s.Simulate("wrc")}");
        Assert.Matches(@"\d corners, min \d+ km/h", profile);
        Assert.Contains("Grade 1, tightest", profile);
        Assert.DoesNotContain("used %", profile);
    }

    [Fact]
    public async Task LaunchIsJudgedOnceFiveRecordedStartsMakeALevel()
    {
        using var s = new Started();
        var first = s.Do($"launch {s.Simulate("wrc launch")}");
        Assert.StartsWith("Launch\n", first.ReplaceLineEndings("\n"));
        Assert.Contains("Not enough of your starts", first);
        for (int i = 0; i < 4; i++) s.Simulate("acr");
        var id = s.Simulate("acr");
        await s.App.Profiles.Refresh();
        Assert.StartsWith("Launch: about right", s.Do($"launch {id}"));
    }

    [Fact]
    public void SlipSaysWhyWheelSpeedsCannotBeReadAndLeavesOutWhatTheRunCannotTell()
    {
        using var s = new Started();
        Assert.Contains("not-available (wheels-equal-speed)", s.Do($"slip {s.Simulate("wrc")}"));
        var slip = s.Do($"slip {s.Simulate("acr clubman")}");
        Assert.Contains("Driven wheels: both.", slip);
        Assert.Contains("Slip profile of the Hyundai I20 WRC", slip);
    }

    [Fact]
    public void RallyOfThreeConsecutiveRecordedStagesListsEachAndTheTotal()
    {
        using var s = new Started();
        foreach (var seed in new[] { 1, 2, 3 }) s.Simulate($"wrc {seed}");
        Assert.StartsWith("No rally", s.Do("rally"));
        foreach (var m in s.App.Store.List()) s.App.Store.UpdateMeta(m.Id, m => m.Source = "recorded");
        var total = StageTrend.StageTime(s.App.Store.List().Sum(m => m.TimeSeconds));
        var rally = s.Do("rally");
        Assert.StartsWith($"Rally of 3 stages in the 60001: {total}", rally);
        Assert.Contains("SS1 ", rally);
        Assert.Contains("SS3 ", rally);
    }

    [Fact]
    public void ShareCardOnlyForRecordedRunsWithThePersonalBestMarked()
    {
        using var s = new Started();
        Assert.StartsWith("Only a recorded run", s.Do($"share {s.Simulate("wrc")}"));
        var best = s.Do($"share {s.Simulate("acr")}");
        Assert.StartsWith("Assetto Corsa Rally: Sweet Lamb in the Hyundai I20 WRC", best);
        Assert.Contains("Personal best!", best);
        var club = s.Do($"share {s.Simulate("acr clubman")}");
        Assert.DoesNotContain("Personal best!", club);
        Assert.Contains("  1. ", club);
    }

    [Fact]
    public void BriefingReadsTheLatestRunOfTheStage()
    {
        using var s = new Started();
        s.Simulate("acr");
        s.Simulate("acr clubman");
        var brief = s.Do($"brief {s.Simulate("acr clubman")}");
        Assert.Contains("Driven 3 times here.", brief);
        Assert.Contains("Your best: 1:37.9.", brief);
        Assert.Contains("Watch for: ", brief);
        Assert.DoesNotContain("::", brief);
    }

    [Fact]
    public void ControlsNameAThrottleNeverFullUntilDismissed()
    {
        using var s = new Started();
        var run = s.App.Store.Load(s.Simulate("wrc"))!;
        Assert.StartsWith("Pedals and steering read in full", s.Do("controls wrc"));
        for (int i = 0; i < run.Count; i++) run[Ch.Throttle][i] *= 0.9f;
        s.App.Store.Save(run);
        Assert.Contains("throttle-not-full", s.Do("controls wrc"));
        Assert.Equal("Dismissed.", s.Do("controls wrc dismiss throttle-not-full"));
        Assert.DoesNotContain("throttle-not-full", s.Do("controls wrc"));
    }
}
