namespace JalriTix.Core.Analysis;

/// <summary>
/// The rally level debrief words: stages that finished and stages that were
/// clean, the rally's total given away, the part of it that was roadwork, and
/// the handling habit that ran through several stages. No seconds and no habit
/// is claimed past the measurement, and all the sentences are built here.
/// </summary>
public static class RallyCoach
{
    /// <summary>The words of one cause's heading, so that the rally's
    /// statement above "Where the time went" reads of the same things as the
    /// headings below it.</summary>
    /// <param name="code">The cause's code.</param>
    /// <returns>The words of the heading; for a code with no words, its name.</returns>
    public static string HeadingWords(string code) => code switch
    {
        "incident" => "incidents",
        "penalty" => "time penalties",
        "launch" => "your launches",
        "entry-too-fast" => "arriving too fast",
        "entry-too-slow" => "slowing too much",
        "power-too-hard" => "being too hard on the power",
        "brake-locked" => "locking the brakes",
        "late-throttle" => "getting back on the power late",
        "coasting" => "coasting between the pedals",
        "below-own-best" => "corners below your own standard",
        _ => Coach.Causes.TryGetValue(code, out var meta) ? meta.Label.ToLowerInvariant() : code,
    };

    /// <summary>The debrief's measures, run once over the rally's stages: the
    /// counts and totals the words are built on, the stages with judged corners,
    /// and the power rule's judgement.</summary>
    /// <param name="runs">The rally's stages, oldest to newest run.</param>
    /// <param name="largest">The causes whose measured and estimated seconds were added up.</param>
    public static RallyFacts FactsOf(IReadOnlyList<RallyRun> runs, IReadOnlyList<RallyCause> largest)
    {
        int Stat(Func<RallyRun, int> pick) => runs.Sum(pick);
        var judged = runs.Where(r => (r.Review.Focus?.Judged ?? 0) >= CauseTuning.HabitMinJudged).ToList();
        var habit = CornerCauses.Habitual
            .Select(c => (c, n: runs.Count(r => HabitIn(r, c))))
            .Where(x => x.n > 0 && judged.Count > 0 && x.n >= 0.5 * judged.Count - 1e-9)
            .OrderByDescending(x => x.n)
            .ThenByDescending(x => runs.Sum(r => r.Review.Focus?.Causes.FirstOrDefault(c => c.Cause == x.c)?.Seconds ?? 0))
            .ThenBy(x => Array.IndexOf(CornerCauses.Habitual, x.c))
            .FirstOrDefault();
        int power = Stat(r => r.Review.Focus?.Causes.FirstOrDefault(c => c.Cause == "power-too-hard")?.Counted ?? 0);
        int spun = Stat(r => r.Review.Focus?.Causes.FirstOrDefault(c => c.Cause == "power-too-hard") is { Evidence: "slip" } c ? c.Counted : 0);
        var best = runs.Count >= 2
            ? runs.Where(r => r.Meta.Finished && (r.Review.Incidents?.Count ?? 0) == 0).OrderBy(r => r.Review.MeasuredSeconds + r.Review.EstimatedSeconds).FirstOrDefault()
            : null;
        return new RallyFacts(
            Stages: runs.Count,
            Clean: runs.Count(r => (r.Review.Incidents?.Count ?? 0) == 0),
            Finished: runs.Count(r => r.Meta.Finished),
            Incidents: Stat(r => r.Review.Incidents?.Count ?? 0),
            IncidentSeconds: runs.Sum(r => (r.Review.Incidents ?? Array.Empty<IncidentReading>()).Sum(i => i.Seconds)),
            Total: runs.Sum(r => r.Review.MeasuredSeconds + r.Review.EstimatedSeconds),
            Largest: largest,
            Habit: habit.c,
            HabitStages: habit.n,
            JudgedStages: judged.Count,
            Spin: power > 0 && 2 * spun > power,
            BestStage: best is null ? null : (best.Meta.Stage, best.Review.MeasuredSeconds + best.Review.EstimatedSeconds));
    }

    /// <summary>Whether the rally is to be described as a road mistake: the
    /// incidents gave away at least half of everything the rally gave away.</summary>
    public static bool RoadFirst(RallyFacts f) => f.Incidents > 0 && f.Total > 0 && f.IncidentSeconds >= 0.5 * f.Total - 1e-9;

    /// <summary>Writes the rally level debrief from its measures.</summary>
    public static RallyCoaching Write(RallyFacts f)
    {
        var points = new List<CoachPoint>();
        void Say(List<string> into, string id, string text) { into.Add(text); points.Add(new CoachPoint(id, text)); }
        var well = new List<string>();
        var cost = new List<string>();
        if (f.Clean == f.Stages) Say(well, "well-all-clean", $"You got through all {f.Stages} stages without an incident. That is the base for everything else.");
        else if (f.Clean > 0) Say(well, "well-some-clean", f.Clean == 1 ? $"1 of your {f.Stages} stages was clean." : $"{f.Clean} of your {f.Stages} stages were clean.");
        else if (f.Finished == f.Stages) Say(well, "well-all-finished", "You reached the finish of every stage.");
        else if (f.Finished > 0) Say(well, "well-some-finished", $"You reached the finish of {f.Finished} of your {f.Stages} stages.");
        else Say(well, "well-none", "No stage went cleanly this time, and that happens. One rally is a small sample.");
        if (f.Clean > 0 && f.Clean < f.Stages && f.Finished == f.Stages)
            Say(well, "well-all-finished", "You reached the finish of every stage.");
        if (f.BestStage is { } best)
            Say(well, "well-best-stage", best.Name + " was your best drive, with about " + Sec(best.Seconds) + " left in it.");
        var top = f.Largest.Where(c => c.Seconds >= 0.05).Take(3).ToList();
        if (top.Count == 0) Say(cost, "cost-nothing", "The rally gave away nothing worth naming.");
        else
        {
            Say(cost, "cost-most", $"Most of the time went on {HeadingWords(top[0].Code)}: {Amount(top[0])}.");
            if (top.Count == 2) Say(cost, "cost-then", "Then " + HeadingWords(top[1].Code) + ".");
            else if (top.Count == 3) Say(cost, "cost-then", $"Then {HeadingWords(top[1].Code)}, and {HeadingWords(top[2].Code)}.");
        }
        string next;
        if (RoadFirst(f))
        {
            Say(cost, "why-road", Incidents(f.Incidents) + " cost " + Sec(f.IncidentSeconds) + ", half or more of everything the rally gave away. Staying on the road comes first.");
            next = "Drive every stage at nine tenths and aim to finish the rally clean.";
            points.Add(new CoachPoint("next-road", next));
        }
        else if (f.Habit is { } habit)
        {
            var over = f.JudgedStages < f.Stages ? $"in {f.HabitStages} of the {f.JudgedStages} stages long enough to judge" : $"in {f.HabitStages} of your {f.Stages} stages";
            Say(cost, "why-habit", Capital(TrendCoach.HabitPhrase(habit, f.Spin)) + " was a habit " + over + ".");
            next = TrendCoach.Fix(habit, f.Spin).Item2;
            points.Add(new CoachPoint("next-habit", next));
        }
        else { Say(cost, "why-spread", "Beyond that, nothing stood out: no habit showed up in most of your stages."); next = "Drive the next rally the same way, then compare one stage against a quicker run."; points.Add(new CoachPoint("next-spread", next)); }
        return new RallyCoaching(new[] { string.Join(" ", well), string.Join(" ", cost) }, next, points);
    }

    /// <summary>The honest amount a heading names: the measured seconds, then
    /// the estimated ones labelled as estimated.</summary>
    static string Amount(RallyCause c) => c.Estimated < 0.05 ? Sec(c.Measured) : c.Measured < 0.05 ? "about " + Sec(c.Estimated) : Sec(c.Measured) + ", and about " + Sec(c.Estimated) + " more";
    static string Incidents(int n) => n == 1 ? "1 incident" : n + " incidents";
    static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    static string Sec(double s) => s.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";

    /// <summary>The debrief's rules and their sentences, for the settings-page
    /// lists: every sentence a player can be shown, in coaching-language
    /// order.</summary>
    public static readonly IReadOnlyList<(string Id, string Sentence)> Catalogue =
    [
        ("well-all-clean", "Every stage was clean."),
        ("well-some-clean", "Some stages were clean."),
        ("well-all-finished", "Every stage finished, but not every one was clean."),
        ("well-some-finished", "No stage was clean, and some finished."),
        ("well-none", "No stage was clean, and none finished."),
        ("well-best-stage", "Two or more stages, and a finished clean one gave away least."),
        ("cost-most", "The heading of \"Where the time went\" with the most seconds."),
        ("cost-then", "The next one or two headings."),
        ("cost-nothing", "The rally gave nothing away worth naming."),
        ("why-road", "Incidents are half or more of what the rally gave away: staying on the road comes first."),
        ("why-habit", "A habit showed in the most stages, and in at least half of those with 8 or more judged corners."),
        ("why-spread", "Neither: nothing stood out."),
        ("next-road", "Staying on the road comes first."),
        ("next-habit", "The habit's existing fix, in the Debrief coaching's words (fix-too-fast, fix-brake-locked, and so on)."),
        ("next-spread", "Nothing stood out."),
    ];

    /// <summary>Whether the stage's judged corners marked the cause as a habit.</summary>
    internal static bool HabitIn(RallyRun r, string cause) =>
        r.Review.Focus?.Causes.FirstOrDefault(c => c.Cause == cause)?.Habit ?? false;
}
