using System.Text.Json;
using JalriTix.Core.Crash;
using JalriTix.Core.Knowledge;
using JalriTix.Core.Online;
using JalriTix.Core.Survey;
using JalriTix.Core.Telemetry;
using JalriTix.Core.Text;
using JalriTix.Core.Versioning;
using Xunit;

namespace JalriTix.Tests;

public sealed class ServicesTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("services-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("Color", true, "Colour")]
    [InlineData("TIRE center", true, "TYRE centre")]
    [InlineData("color", false, "color")]
    [InlineData("to practice^v", true, "to practise")]
    [InlineData("a practice^n", true, "a practice")]
    [InlineData("to practice^v", false, "to practice")]
    [InlineData("unlisted words stay", true, "unlisted words stay")]
    [InlineData("an unlisted^v mark goes", true, "an unlisted mark goes")]
    public void Spelling_converts_listed_and_marked_words(string text, bool british, string expected) =>
        Assert.Equal(expected, Spelling.Spell(text, british));

    static CrashReport Report() => new CrashContext(new CrashScrubber("/home/alice", "alice", "alicepc"), 0)
        .Make(CrashReport.FromApp, "System.Exception", "boom", "", DateTime.UtcNow, 0);

    [Fact]
    public async Task Crash_report_approved_after_a_send_pass_goes_on_the_next()
    {
        var store = CrashStore.InDataFolder(_dir);
        var report = Report();
        Assert.True(store.TrySave(report));
        var posted = new List<string>();
        var sender = new CrashSender(store, (e, _) => { posted.Add(e.Report.ToJson(e.Note, e.Email)); return Task.FromResult(true); }, () => false);

        Assert.Equal(0, await sender.SendAsync([report.Id]));
        store.Approve([report.Id], "driving", "a@b.c");
        Assert.Equal(1, await sender.SendAsync([report.Id]));
        Assert.Equal(0, await sender.SendAsync([report.Id]));
        Assert.Empty(store.List());
        Assert.Equal(17, JsonDocument.Parse(posted.Single()).RootElement.EnumerateObject().Count());
    }

    [Fact]
    public void CrashScrubber_takes_out_paths_pc_name_and_tokens()
    {
        var s = new CrashScrubber("/home/alice", "alice", "alicepc").Scrub(
            "at /home/alice/app/x.cs on alicepc by alice\nAuthorization: Bearer abcdefghijklmnopqrstuvwxyz\nthe bearer of news");
        Assert.Equal("at <user>/app/x.cs on <pc> by <user>\nAuthorization: <removed>\nthe bearer of news", s);
    }

    [Fact]
    public void Survey_save_send_decline_and_failures()
    {
        var sent = SurveyRules.Save(new SurveyState(), new() { Games = ["rbr", "bogus", "wrc"], Controls = "wheel" }, true, () => "id1");
        Assert.Equal((SurveyPending.Answers, "id1", 1), (sent.Pending, sent.InstallId, sent.Revision));
        var body = JsonSerializer.Serialize(SurveySender.Body(sent, "1.2.3"));
        Assert.StartsWith("{\"install\":\"id1\",\"version\":\"1.2.3\",\"games\":[\"wrc\",\"rbr\"]", body);

        Assert.Equal(SurveyPending.Delete, SurveyRules.Save(sent, sent.Answers, false).Pending);
        var failed = SurveyRules.Failed(SurveyRules.Failed(SurveyRules.Failed(sent)));
        Assert.Equal(SurveyPending.None, failed.Pending);
    }

    [Fact]
    public void Release_feed_and_channel_rules()
    {
        var log = Changelog.Parse("## 1.1.0 - 2026-01-02\n\n### Fixed\n\n- a thing\n");
        var feed = ReleaseChecks.FeedVersions("{\"Assets\":[{\"Version\":\"1.0.0\"},{\"Version\":\"1.0.0\"}]}");
        Assert.Equal(["1.0.0"], feed);
        Assert.Empty(ReleaseChecks.Problems("1.1.0", ReleaseChannels.Stable, feed, log));
        Assert.Contains("not higher", Assert.Single(ReleaseChecks.Problems("1.1.0", ReleaseChannels.Stable, ["1.1.0"], log)));
        Assert.Equal((ReleaseChannels.Stable, true), ReleaseChannels.Follow(null, "alpha"));
        Assert.Equal((ReleaseChannels.Staging, false), ReleaseChannels.Follow(null, "staging"));
        var now = DateTime.UtcNow;
        var schedule = new UpdateSchedule(now.AddSeconds(-31));
        Assert.True(schedule.IsDue(now, false));
        Assert.False(schedule.IsDue(now, true));
    }

    static readonly DateTime Driven = DateTime.UtcNow;

    static ProfileStatsSummary Summary(DateTime now) => ProfileStats.Build(
        [new RunMeta { Game = "wrc", Finished = true, StageKey = "s1", Car = "car", Location = "here", StageLength = 5000, TimeSeconds = 200, RecordedUtc = Driven }],
        "1.0.0", now);

    [Fact]
    public async Task ProfileStats_sends_once_per_fingerprint_removes_when_off_and_waits_when_too_soon()
    {
        var now = DateTime.UtcNow;
        var answer = (ProfileStatsAnswer.TooSoon, (TimeSpan?)TimeSpan.FromSeconds(30));
        var sender = new ProfileStatsSender(_dir, Summary, (_, _) => Task.FromResult(answer), _ => Task.FromResult(answer), () => false, () => now);
        Assert.False(await sender.StepAsync(true));
        answer = (ProfileStatsAnswer.Done, null);
        now += TimeSpan.FromSeconds(20);
        Assert.False(await sender.StepAsync(true));
        now += TimeSpan.FromSeconds(20);
        Assert.True(await sender.StepAsync(true));
        sender.RunsChanged();
        now += TimeSpan.FromMinutes(1);
        Assert.False(await sender.StepAsync(true));
        sender.TurnedOff();
        Assert.True(await sender.StepAsync(false));
        Assert.True(sender.State.Removed);
    }

    [Fact]
    public async Task ProfileStats_turned_off_while_an_upload_waits_still_removes()
    {
        var now = DateTime.UtcNow;
        ProfileStatsSender sender = null!;
        sender = new ProfileStatsSender(_dir, Summary, (_, _) => { sender.TurnedOff(); return Task.FromResult((ProfileStatsAnswer.Done, (TimeSpan?)null)); },
            _ => Task.FromResult((ProfileStatsAnswer.Done, (TimeSpan?)null)), () => false, () => now);
        Assert.True(await sender.StepAsync(true));
        now += TimeSpan.FromMinutes(1);
        Assert.True(await sender.StepAsync(false));
        Assert.True(sender.State.Removed);
    }

    [Fact]
    public void Two_new_notes_in_one_second_are_both_kept()
    {
        var kb = new KnowledgeBase(Path.Combine(_dir, "none"), _dir);
        var a = kb.SaveNote(null, "One", "", "", null, "first");
        var b = kb.SaveNote(null, "Two", "", "", null, "second");
        Assert.NotEqual(a.Id, b.Id);
        Assert.Equal(2, kb.List().Count);
    }
}
