/*
 * Turns stored runs into text reports for the analysis commands. AnalysisCommands pairs each
 * command word with its usage, a short description and a handler. Every handler takes the split
 * argument array and reads its own words from index 1 on. It loads metadata or full runs from
 * _app.Store, hands them to a Core.Analysis builder and writes the result line by line into a
 * StringBuilder, trimming the trailing newline before it returns. Progress, slip, rally and share
 * reuse _app.Review for each run, and SameStage gathers the comparison set for history by game,
 * stage and car.
 */
using System.Text;
using JalriTix.Core.Analysis;
using JalriTix.Core.Games;
using JalriTix.Core.Telemetry;

namespace JalriTix;

// The analysis of stored runs.
public sealed partial class Commands
{
    /// <summary>
    /// Handlers that need only one run id wrap a method taking a string, while those that read
    /// optional or extra words take the whole array.
    /// </summary>
    private IEnumerable<(string, string, string, Func<string[], string>)> AnalysisCommands() =>
    [
        ("review", "review <run>", "the run on its own, with what to work on next", a => _app.ReviewText(Load(Arg(a, 1, "run")))),
        ("compare", "compare <run> <reference>", "time lost per corner against another run, and why", Compare),
        ("history", "history <run>", "the stage's history in this car and its theoretical best", a => History(Arg(a, 1, "run"))),
        ("trend", "trend <run>", "how your runs on this stage are going", a => Trend(Arg(a, 1, "run"))),
        ("progress", "progress <game> [car]", "your recent runs against the ones before", Progress),
        ("profile", "profile <run>", "your driver profile in this car on this surface", a => Profile(Arg(a, 1, "run"))),
        ("launch", "launch <run>", "how the start went", a => LaunchOf(Arg(a, 1, "run"))),
        ("slip", "slip <run>", "wheel slip: driven wheels, spin and lock-ups, and what is usual for the car", a => Slip(Arg(a, 1, "run"))),
        ("rally", "rally [run]", "the debrief of the rally a run belongs to, the latest one without", a => RallyOf(Opt(a, 1))),
        ("share", "share <run>", "the share card of a run, and whether it is a personal best", a => Share(Arg(a, 1, "run"))),
        ("brief", "brief <run>", "the briefing before driving that run's stage again", a => Brief(Arg(a, 1, "run"))),
        ("controls", "controls <game> [dismiss <id>]", "check throttle, brake and steering over recent runs", Controls),
        ("stats", "stats <run>", "gears, shift points, suspension and brake heat", a => Stats(Arg(a, 1, "run"))),
    ];

    private string Compare(string[] a)
    {
        var you = Load(Arg(a, 1, "run"));
        var reference = Load(Arg(a, 2, "reference run"));
        // Both runs must share a StageKey; otherwise the command replies at once and Coach.Compare
        // is never called.
        if (you.Meta.StageKey != reference.Meta.StageKey) return "The two runs are not of the same stage.";
        var c = Coach.Compare(you, reference, _app.Units);
        // A zero or positive TotalDelta reads as slower and a negative one as faster, with the
        // size printed to two decimals: -1.234 shows as "1.23 s faster".
        var text = new StringBuilder($"{Math.Abs(c.TotalDelta):0.00} s {(c.TotalDelta >= 0 ? "slower" : "faster")} than the reference.").AppendLine();
        // Only findings that lost time are listed, biggest loss first; zero and negative findings
        // are dropped.
        foreach (var f in c.Findings.Where(f => f.Seconds > 0).OrderByDescending(f => f.Seconds))
            text.AppendLine($"  {f.Seconds,5:0.00} s  {f.Title}: {f.Detail}");
        // Causes stay in the order Coach.Compare returns them, filtered to positive seconds, and
        // each code is looked up in Coach.Causes for its label.
        foreach (var cause in c.Causes.Where(t => t.Seconds > 0))
            text.AppendLine($"{Coach.Causes[cause.Code].Label}: {cause.Seconds:0.00} s");
        return text.ToString().TrimEnd();
    }

    /// <summary>The stored runs of the same stage in the same car, oldest first.</summary>
    private List<Run> SameStage(RunMeta meta) =>
        _app.Store.List().Where(m => m.Game == meta.Game && m.StageKey == meta.StageKey && m.Car == meta.Car)
            .OrderBy(m => m.RecordedUtc).Select(m => _app.Store.Load(m.Id)).OfType<Run>().ToList();

    private string History(string id)
    {
        var run = Load(id);
        var runs = SameStage(run.Meta);
        // The fastest finished run of the set seeds the builder; if none of them finished, the
        // requested run seeds it instead.
        var builder = new StageHistoryBuilder(runs.Where(r => r.Meta.Finished).MinBy(r => r.Meta.TimeSeconds) ?? run);
        // Every run of the set is added in recording order, the seed run among them.
        foreach (var other in runs) builder.Add(other);
        var h = builder.Build(run.Meta.Id);
        // A RunCount of 1 prints "run" and any other count prints "runs".
        var text = new StringBuilder($"{h.Stage} in the {h.Car}: {h.RunCount} run{(h.RunCount == 1 ? "" : "s")}, {h.FinishedCount} finished.").AppendLine();
        if (h.BestActual is { } best) text.AppendLine($"Best: {StageTrend.StageTime(best)}");
        text.AppendLine(h.TheoreticalBest is { } t ? $"Theoretical best from your best sections: {StageTrend.StageTime(t)}"
            : $"No theoretical best: {h.WhyNoTheoreticalBest}");
        // The section times are those of the requested run, numbered from 1; zones for which
        // SectionSeconds gives no value are skipped.
        for (int z = 0; z < builder.ZoneCount; z++)
            if (builder.SectionSeconds(run.Meta.Id, z) is { } s) text.AppendLine($"  section {z + 1}: {s:0.00} s");
        return text.ToString().TrimEnd();
    }

    private string Trend(string id)
    {
        var trend = _app.Trend(Meta(id));
        // _app.Trend returns null when it has no trend for this stage and car.
        if (trend is null) return "A trend needs at least two runs of this stage in this car.";
        // Each coaching paragraph is a list of text parts joined with no separator into one line,
        // and the next-run advice comes last.
        return string.Join(Environment.NewLine, trend.Value.Coaching.Paragraphs.Select(p => string.Concat(p.Select(part => part.Text)))
            .Append("Next run: " + string.Concat(trend.Value.Coaching.NextRun.Select(p => p.Text))));
    }

    private string Progress(string[] a)
    {
        var game = Arg(a, 1, "game");
        // Opt(a, 2) is the optional car word and is null when absent; the attempt records are
        // passed in as well.
        var eligible = Core.Analysis.Progress.Eligible(_app.Store.List(), game, Opt(a, 2), null, _app.Attempts());
        // With fewer eligible runs than ProgressMinRuns, the TooFewRuns text is returned and no
        // run is loaded.
        if (eligible.Count < CauseTuning.ProgressMinRuns) return Core.Analysis.Progress.TooFewRuns(eligible.Count).TooFew;
        // Only the first ProgressWindow eligible entries are loaded and reviewed, while Build
        // still gets the full eligible count.
        var runs = eligible.Take(CauseTuning.ProgressWindow).Select(m => _app.Store.Load(m.Id)).OfType<Run>()
            .Select(r => Core.Analysis.Progress.RunOf(r.Meta, _app.Review(r).Review)).ToList();
        var section = Core.Analysis.Progress.Build(runs, eligible.Count, _app.Units);
        // The heading is used when present, otherwise the TooFew text.
        var text = new StringBuilder(section.Heading ?? section.TooFew).AppendLine();
        // Lines print in the order Better, Worse, Steady, each prefixed with its label.
        foreach (var (label, lines) in new[] { ("Better", section.Better), ("Worse", section.Worse), ("Steady", section.Steady) })
            foreach (var line in lines) text.AppendLine($"{label}: {line.Text}");
        // A next step without a title prints its text alone; with a title it prints the title, the
        // text and the Try suggestion.
        if (section.Next is { } next) text.AppendLine("Next: " + (next.Title is null ? next.Text : $"{next.Title}. {next.Text} {next.Try}"));
        return text.ToString().TrimEnd();
    }

    private string Profile(string id)
    {
        var meta = Meta(id);
        var all = _app.Store.List();
        var surface = SlipProfile.SurfaceOf(meta);
        // The set is every stored run of the same game and car whose surface, as SurfaceOf reads
        // it, matches the requested run's surface.
        var runs = all.Where(m => m.Game == meta.Game && m.Car == meta.Car && SlipProfile.SurfaceOf(m) == surface).ToList();
        // Corners are observed across all of those runs, and runs that fail to load add no
        // corners.
        var corners = runs.Select(m => _app.Store.Load(m.Id)).OfType<Run>().SelectMany(DriverProfiler.Observe).ToList();
        // Build also gets the distinct surfaces and cars of all stored runs, not just the matching
        // ones.
        var p = DriverProfiler.Build(meta.Driver, meta.Car, surface, corners, runs.Count,
            all.Select(SlipProfile.SurfaceOf).Distinct().ToList(), all.Select(m => m.Car).Distinct().ToList());
        var text = new StringBuilder(p.Headline).AppendLine();
        foreach (var t in p.ByType)
            text.AppendLine($"  {t.Label}: {t.Count} corners, " + (t.GripUsedPct is { } g ? $"grip used {g:0}%, " : "") + $"min {t.MedianMinKmh:0} km/h");
        // The format +0;-0;0 forces a sign: 3 prints "+3%", -2 prints "-2%" and zero prints "0%".
        if (p.LeftRightGapPct is { } gap) text.AppendLine($"Left against right: {gap:+0;-0;0}%");
        return text.ToString().TrimEnd();
    }

    private string LaunchOf(string id)
    {
        var run = Load(id);
        // The reading also uses the slip profile for the run's car and surface from _app.Profiles,
        // which may be absent.
        var reading = LaunchCoach.ForRun(run, _app.Profiles.For(run.Meta), _app.Units);
        if (reading is null) return "No start to read in this run.";
        var text = new StringBuilder(reading.Title).AppendLine();
        foreach (var says in reading.Says) text.AppendLine("  " + says);
        // The Try line appears only when the reading has a non-empty suggestion.
        if (!string.IsNullOrEmpty(reading.Try)) text.AppendLine("Try: " + reading.Try);
        return text.ToString().TrimEnd();
    }

    private string Slip(string id)
    {
        var run = Load(id);
        var cal = WheelSlip.Calibrate(run);
        // The reason is added in brackets only when calibration gives one.
        var text = new StringBuilder($"Wheel slip: {cal.Availability}" + (string.IsNullOrEmpty(cal.Reason) ? "" : $" ({cal.Reason})")).AppendLine();
        // The axle and free-wheel figures appear only when calibration found slip, and a
        // FreeWheelMedian of 0.012 prints as "1.2%".
        if (cal.HasSlip) text.AppendLine($"Driven wheels: {cal.DrivenAxle ?? "not clear from this run"}" +
            (cal.FreeWheelMedian is { } free ? $", free wheels run {free * 100:0.0}% off the road speed." : "."));
        var review = _app.Review(run).Review;
        if (review.Slip is { } slip)
        {
            // The usual exit spin and front lock come as pairs of grade and fraction and are
            // printed as percentages.
            foreach (var (grade, value) in slip.UsualExit) text.AppendLine($"  usual exit spin, {grade}: {value * 100:0.0}%");
            foreach (var (grade, value) in slip.UsualBrakeFront) text.AppendLine($"  usual front lock, {grade}: {value * 100:0.0}%");
        }
        if (_app.Profiles.For(run.Meta) is { } profile)
            text.AppendLine($"Slip profile of the {profile.Car} on {profile.Surface}: {profile.RunsWithSlip} runs with wheel speeds.");
        return text.ToString().TrimEnd();
    }

    private string RallyOf(string? id)
    {
        var metas = _app.Store.List();
        var attempts = _app.Attempts();
        // Find gets the metadata, the attempt records and a lookup of each run's recording end
        // time in the store.
        var rallies = Rallies.Find(metas, attempts, m => _app.Store.RecordingEndUtc(m.Id));
        // Without an id, the rally with the latest start is chosen; with one, it is the rally that
        // holds that run, and there may be none.
        var rally = id is null ? rallies.MaxBy(r => r.StartUtc) : Rallies.Of(rallies, Meta(id).Id);
        if (rally is null) return "No rally: a rally is two or more stages driven one after another in the same car.";
        // Runs that fail to load are skipped. Each remaining run is reviewed, and its focus title
        // becomes the row's work-on hint, or an empty string when there are no words or no focus.
        var runs = rally.StageRunIds.Select(_app.Store.Load).OfType<Run>().Select(r =>
        {
            var (_, review, words) = _app.Review(r);
            return new RallyRun(r.Meta, review, words?.Focus?.Title ?? "");
        }).ToList();
        var d = RallyDebriefs.Build(rally, runs);
        var text = new StringBuilder($"Rally of {d.Stages} stages in the {d.Car}: {StageTrend.StageTime(d.TotalSeconds)}").AppendLine();
        if (!string.IsNullOrEmpty(d.NotFinished)) text.AppendLine(d.NotFinished);
        if (!string.IsNullOrEmpty(d.AttemptsLine)) text.AppendLine(d.AttemptsLine);
        foreach (var row in d.Rows)
            text.AppendLine($"  SS{row.Stage} {row.StageName}: " + (row.Seconds is { } s ? StageTrend.StageTime(s) : "not finished") +
                (string.IsNullOrEmpty(row.FocusTitle) ? "" : $", work on: {row.FocusTitle}"));
        foreach (var cause in d.WhereTheTimeWent) text.AppendLine($"  {cause.Label}: {cause.Seconds:0.0} s");
        text.AppendLine(d.Coaching.Text);
        return text.ToString().TrimEnd();
    }

    private string Share(string id)
    {
        var run = Load(id);
        var (self, review, words) = _app.Review(run);
        var metas = _app.Store.List();
        // Offered decides from the run's metadata and the attempt records, and when it declines no
        // card is built.
        if (!ShareCard.Offered(run.Meta, _app.Attempts())) return "Only a recorded run you kept has a share card.";
        // PersonalBest checks the run against all stored metadata.
        var card = ShareCard.Build(run, self, review, words!, GameCatalog.NameOf(run.Meta.Game), ShareCard.PersonalBest(run.Meta, metas));
        var text = new StringBuilder($"{card.GameName}: {App.Title(run.Meta)} in the {card.Car}").AppendLine();
        // The time shows only when the card is finished and has a time.
        text.AppendLine((card.Finished && card.TimeSeconds is { } t ? StageTrend.StageTime(t) : "Not finished") + (card.PersonalBest ? "  Personal best!" : ""));
        if (card.Conditions is { } conditions) text.AppendLine(conditions);
        foreach (var item in card.Items) text.AppendLine($"  {item.Number}. {item.What} at {item.Where}: {item.Seconds:0.0} s");
        if (card.Summary is { } summary) text.AppendLine(summary);
        // The file name gets the formatted stage time, or null when the card has no time.
        text.AppendLine("File name: " + ShareCard.FileName(card.Stage, card.Car, card.TimeSeconds is { } s ? StageTrend.StageTime(s) : null));
        return text.ToString().TrimEnd();
    }

    private string Brief(string id)
    {
        var m = Meta(id);
        // The briefing is looked up by the run's game, stage key and car, with the run's title.
        var b = _app.BriefingFor(m.Game, m.StageKey, m.Car, App.Title(m));
        // Labelled lines print the label and then the text, unlabelled lines print the text alone,
        // and the spoken version comes last.
        return string.Join(Environment.NewLine, b.Lines.Select(l => string.IsNullOrEmpty(l.Label) ? l.Text : $"{l.Label} {l.Text}")
            .Append("Spoken: " + b.Spoken));
    }

    private string Controls(string[] a)
    {
        var game = Arg(a, 1, "game");
        // "controls <game> dismiss <id>" stores a key built from the game and finding id, saves
        // the settings and returns without judging.
        if (Opt(a, 2) == "dismiss")
        {
            _app.Settings.DismissedControls.Add(ControlsNotice.Key(game, Arg(a, 3, "finding id")));
            _app.SaveSettings();
            return "Dismissed.";
        }
        // Up to ControlsTuning.Runs entries of the game are read, in the order Store.List gives
        // them.
        var runs = _app.Store.List().Where(m => m.Game == game).Take(ControlsTuning.Runs)
            .Select(m => _app.Store.Load(m.Id)).OfType<Run>().Select(Core.Analysis.Controls.Read).ToList();
        var result = Core.Analysis.Controls.Judge(game, GameCatalog.NameOf(game), runs);
        // Apply returns the dismissals to keep, which replace the stored set and are saved even
        // when unchanged, and the results still open to show.
        var (keep, open) = ControlsNotice.Apply([result], _app.Settings.DismissedControls);
        _app.Settings.DismissedControls = keep;
        _app.SaveSettings();
        var text = new StringBuilder(result.Line ?? "").AppendLine();
        foreach (var f in open.SelectMany(r => r.Findings)) text.AppendLine($"  {f.Id}: {f.Message} {f.Fix}");
        if (Core.Analysis.Controls.Notice(open) is { } notice) text.AppendLine(notice);
        // Trim rather than TrimEnd, so that an empty Line does not leave a blank first line.
        return text.ToString().Trim();
    }

    private string Stats(string id)
    {
        var s = VehicleStats.Compute(Load(id));
        // The brake-heat clause appears only above 0%; otherwise the sentence ends after the
        // handbrake count.
        var text = new StringBuilder($"Top speed {s.TopKmh:0} km/h, {s.MaxRpm:0} rpm at most, {s.Upshifts} upshifts, {s.Downshifts} downshifts, " +
            $"{s.HandbrakePulls} handbrake pulls" + (s.FrontBrakeHeatPct > 0 ? $", front brakes {s.FrontBrakeHeatPct:0}% of the heat." : ".")).AppendLine();
        foreach (var g in s.Gears)
            text.AppendLine($"  gear {g.Gear}: {g.SharePct:0}% of the time, up to {g.MaxKmh:0} km/h" + (g.UpshiftRpm is { } r ? $", shifts up at {r:0} rpm" : ""));
        // Wheels with no recorded travel are skipped, and the brake peak appears only above 0 °C.
        foreach (var w in s.Wheels.Where(w => w.TravelMm > 0))
            text.AppendLine($"  {w.Wheel}: suspension travel {w.TravelMm:0} mm" + (w.BrakePeakC > 0 ? $", brakes up to {w.BrakePeakC:0} °C" : ""));
        if (s.WidestGap() is { } gap) text.AppendLine($"Widest gap: {gap.From} to {gap.To}, revs drop {gap.DropPct:0}%.");
        return text.ToString().TrimEnd();
    }
}
