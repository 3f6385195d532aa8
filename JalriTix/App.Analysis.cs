using System.Text;
using JalriTix.Core.Analysis;
using JalriTix.Core.Speech;
using JalriTix.Core.Telemetry;

namespace JalriTix;

// The reading of stored runs that the commands and the after-run review share.
public sealed partial class App
{
    /// <summary>Runs kept in the driver's corner history for one review.</summary>
    private const int HistoryRuns = 12;

    /// <summary>Which stored runs are abandoned attempts.</summary>
    public AttemptIndex Attempts()
    {
        var metas = Store.List();
        return Core.Analysis.Attempts.Index(metas, m => Core.Analysis.Attempts.FromMeta(m)
            ?? (Store.Load(m.Id) is { } run && Core.Analysis.Attempts.IsAbandoned(m, Core.Analysis.Attempts.Reached(run))));
    }

    /// <summary>The corners the driver took in this car on this surface, from recent runs.</summary>
    public List<CornerObservation> History(RunMeta meta)
    {
        var history = new List<CornerObservation>();
        foreach (var m in Store.List().Where(m => m.Game == meta.Game && m.Car == meta.Car
                     && SlipProfile.SurfaceOf(m) == SlipProfile.SurfaceOf(meta)).Take(HistoryRuns))
            if (Store.Load(m.Id) is { } run) history.AddRange(DriverProfiler.Observe(run));
        return history;
    }

    /// <summary>A run reviewed on its own, with its work-next card.</summary>
    public (Comparison Self, SoloReview Review, WorkNext? Words) Review(Run run)
    {
        var self = Coach.Compare(run, run, Units);
        var review = SoloCoach.Review(run, self, History(run.Meta), Units, true, Profiles.For(run.Meta));
        return (self, review, WorkNextWords.Write(review, Units));
    }

    public string ReviewText(Run run)
    {
        var (_, review, words) = Review(run);
        var text = new StringBuilder();
        text.AppendLine(review.Headline);
        foreach (var f in review.Findings.Where(f => f.Seconds >= SoloCoach.WorthMentioning).OrderByDescending(f => f.Seconds))
            text.AppendLine($"  {f.Seconds,5:0.00} s  {f.Title}" + (f.Estimated ? " (estimated)" : ""));
        if (review.MeasuredSeconds > 0 || review.EstimatedSeconds > 0)
            text.AppendLine($"Measured {review.MeasuredSeconds:0.0} s, estimated {review.EstimatedSeconds:0.0} s.");
        if (words is not null)
        {
            text.AppendLine("Work next: " + words.Summary);
            if (words.Focus is { } focus)
            {
                text.AppendLine($"  {focus.Title}");
                foreach (var says in focus.Says) text.AppendLine("  " + says);
                if (!string.IsNullOrEmpty(focus.Try)) text.AppendLine("  Try: " + focus.Try);
            }
            foreach (var also in words.Also) text.AppendLine("  Also: " + also.Title);
            if (words.GoingWell is { } well) text.AppendLine("Going well: " + well);
        }
        if (review.Launch is { } launch) text.AppendLine($"{launch.Title}: {launch.Says.FirstOrDefault()}");
        return text.ToString().TrimEnd();
    }

    /// <summary>What the voice says about a run; the latest run when <paramref name="runId"/> is null.</summary>
    private SpokenDebriefText? SpokenTextOf(string? runId)
    {
        runId ??= LastSavedId ?? Store.List().FirstOrDefault()?.Id;
        if (runId is null || Store.Load(runId) is not { } run) return null;
        var (_, review, words) = Review(run);
        var launch = review.Launch is { Counts: true } reading ? reading.Spoken : null;
        return SpokenDebrief.Compose(run.Meta, words, Trend(run.Meta)?.Coaching, SpokenLength.Full, launch);
    }

    /// <summary>The briefing before a stage, from the runs already driven on it in this car.</summary>
    public StageBriefing BriefingFor(string game, string stageKey, string car, string title)
    {
        var metas = Core.Analysis.Briefing.ComparableRuns(Store.List(), game, stageKey, car, Attempts());
        var finished = metas.Where(m => m.Finished).ToList();
        double? theoretical = null;
        string? launchTry = null, remember = null;
        if (finished.Count > 0 && Store.Load(finished.MinBy(m => m.TimeSeconds)!.Id) is { } best)
        {
            var builder = new StageHistoryBuilder(best);
            foreach (var m in finished) if (Store.Load(m.Id) is { } run) builder.Add(run);
            theoretical = builder.Build(best.Meta.Id).TheoreticalBest;
        }
        if (metas.LastOrDefault() is { } last && Store.Load(last.Id) is { } lastRun)
        {
            var (_, review, words) = Review(lastRun);
            launchTry = Core.Analysis.Briefing.LaunchTry(review.Launch);
            remember = words?.Focus?.Try;
        }
        var trend = metas.LastOrDefault() is { } latest ? Trend(latest) : null;
        return Core.Analysis.Briefing.Write(new BriefingFacts(game, stageKey, title, car, metas.Count,
            finished.Count > 0 ? finished.Min(m => m.TimeSeconds + m.PenaltySeconds) : null, theoretical,
            launchTry ?? "", remember ?? "", trend?.Spots ?? []));
    }

    /// <summary>
    /// The trend of a run's stage and car, up to that run; null with fewer than two runs to hold it against.
    /// </summary>
    public (TrendCoaching Coaching, IReadOnlyList<TrendSpot> Spots)? Trend(RunMeta meta)
    {
        var runs = StageTrend.SameStageRuns(Store.List(), meta, Attempts()).Where(m => m.RecordedUtc <= meta.RecordedUtc)
            .TakeLast(CauseTuning.TrendWindow - 1).Append(meta)
            .Select(m => Store.Load(m.Id)).OfType<Run>().Select(r => (r, Review(r).Review)).ToList();
        if (runs.Count < 2) return null;
        var facts = StageTrend.Build(runs);
        return (TrendCoach.Write(facts, Units), StageTrend.Spots(facts, Units));
    }
}
