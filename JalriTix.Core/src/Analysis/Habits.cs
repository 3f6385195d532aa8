/*
 * Picks one headline focus for a driving run from per-corner readings, off-track incidents and
 * launch time. Choose counts, for each cause, the corners that showed it against the judged
 * corners where it was possible, and marks habitual causes. Where narrows each habit to one corner
 * kind, a too-fast and too-slow pair is merged into one item, and Rank orders the result. Large
 * enough incident time takes the headline from any habit, and launch time can beat both. Secondary
 * habits whose advice contradicts the headline are dropped through Advice and Opposed.
 */
using System.Runtime.CompilerServices;
namespace JalriTix.Core.Analysis;
// Habits tallies corners that were directly comparable in a run.
public static partial class Habits
{
    public const string EntryBoth = "entry-both";
    public const string EntryUneven = "entry-uneven";
    public const string Road = "road";
    public const string RoadSpeed = "road-speed";
    public const string RoadRear = "road-rear";
    public const string RoadPower = "road-power";
    public const string RoadLine = "road-line";
    public const string None = "none";
    public const string TooFew = "too-few";
    /// <summary>
    /// Alongside cause ids, this holds the ids Choose builds itself: road groups, the merged entry
    /// pair, none, too-few and launch.
    /// </summary>
    public static readonly string[] FocusIds =
    [
        "entry-too-fast", "brake-locked",
        "entry-too-slow", EntryBoth, EntryUneven,
        "power-too-hard", "power-late",
        "coasting", Road, RoadSpeed, RoadRear, RoadPower, RoadLine, None, TooFew, "launch"
    ];
    private static readonly string[] HabitCauses = CornerCauses.Habitual;
    private static readonly string[] KindOrder = ["tight", "medium", "fast", "left", "right"];
    /// <summary>
    /// Any severity not listed, including an unknown string, falls to fast; "5" gives fast.
    /// </summary>
    public static string GradeKind(string severity) => severity switch { "hairpin" or "1" or "2" or "3" => "tight", "4" => "medium", _ => "fast" };
    /// <summary>
    /// A Direction of zero matches neither left nor right, and each corner can count under both a
    /// grade and a side.
    /// </summary>
    private static bool IsKind(CornerReading c, string kind) => kind switch { "left" => c.Direction < 0, "right" => c.Direction > 0, _ => GradeKind(c.Severity) == kind };
    /// <summary>
    /// Gives slip only when strictly more than half of the power-too-hard corners carry slip or
    /// both evidence: with 2 of 4, 4 &gt; 4 fails and it returns lift. Returns null when no corner
    /// has that cause.
    /// </summary>
    public static string? MainEvidence(IEnumerable<CornerReading> corners)
    {
        var power = corners.Where(c => c.Cause == "power-too-hard").ToList();
        if (power.Count == 0) return null;
        int slip = power.Count(c => c.Evidence is "slip" or "both");
        return 2 * slip > power.Count ? "slip" : "lift";
    }
    public static RunFocus Choose(IReadOnlyList<CornerReading> corners, IReadOnlyList<IncidentReading> incidents, ChannelsSent channels, double total, double launchSeconds = 0.0)
    {
        var judged = corners.Where(c => c.Judged).ToList();
        var causes = new List<CauseCount>();
        var habits = new List<HabitItem>();
        foreach (string cause in CornerCauses.Ids)
        {
            var possible = judged.Where(c => Possible(cause, c, channels)).ToList();
            var shown = possible.Where(c => c.Cause == cause).ToList();
            // Four tests must all hold: the cause is in the habitual list, the run has enough
            // judged corners, enough corners show it, and it appears in at least HabitMinShare of
            // its possible corners. With a share of 0.5 and 6 possible corners, 3 shown passes.
            bool habitual = HabitCauses.Contains(cause) && judged.Count >= CauseTuning.HabitMinJudged && shown.Count >= CauseTuning.HabitMinCorners && shown.Count >= CauseTuning.HabitMinShare * possible.Count;
            // Every cause gets a count whether habitual or not; only power-too-hard carries
            // evidence.
            causes.Add(new CauseCount(cause, shown.Count, possible.Count, Round(shown.Sum(c => c.Seconds)), habitual, cause == "power-too-hard" ? MainEvidence(shown) : null));
            if (habitual) habits.Add(Where(cause, shown, possible, judged));
        }
        var fast = habits.FirstOrDefault(h => h.Id == "entry-too-fast");
        var slow = habits.FirstOrDefault(h => h.Id == "entry-too-slow");
        if (fast != null && slow != null)
        {
            // Both means each habit narrowed to a single, different kind, such as too fast on
            // tight and too slow on fast. Otherwise the merged item keeps the shared kind only
            // when both narrowed to the same one, else no kind, and its possible count widens to
            // every judged corner.
            bool both = fast.Kinds.Count == 1 && slow.Kinds.Count == 1 && fast.Kinds[0] != slow.Kinds[0];
            var pair = new HabitItem(both ? EntryBoth : EntryUneven, both ? [fast.Kinds[0], slow.Kinds[0]] : fast.Kinds.Count == 1 && slow.Kinds.Count == 1 ? fast.Kinds : [], fast.Counted + slow.Counted, both ? fast.Possible + slow.Possible : judged.Count, Round(fast.Seconds + slow.Seconds), [.. fast.Corners, .. slow.Corners], [fast, slow]);
            habits = [pair, .. habits.Where(h => h != fast && h != slow)];
        }
        habits = Rank(habits);
        double incidentSeconds = incidents.Sum(i => i.Seconds);
        RoadFigures? road = null;
        string? chosenRoadGroup = null;
        // Incidents take over when their time reaches RoadShareOfTotal of the run, or when there
        // are both enough incidents and enough seconds.
        if (incidents.Count > 0 && (incidentSeconds >= CauseTuning.RoadShareOfTotal * total || (incidents.Count >= CauseTuning.RoadMinIncidents && incidentSeconds >= CauseTuning.RoadMinSeconds)))
        {
            // Incidents whose lead-up maps to no group are left out; a group needs RoadMinShared
            // members, and the largest wins, with ties going to more seconds. With no such group
            // the focus is the generic road id over all zones, with Shared at 0.
            var biggest = incidents.Where(i => Group(i.LeadUp) != null).GroupBy(i => Group(i.LeadUp)!).Where(g => g.Count() >= CauseTuning.RoadMinShared).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Sum(i => i.Seconds)).ToList().FirstOrDefault();
            chosenRoadGroup = biggest?.Key ?? Road;
            road = biggest == null
                ? new RoadFigures(incidents.Count, Round(incidentSeconds), 0, 0.0, incidents.Select(i => i.ZoneIndex).ToList())
                : new RoadFigures(incidents.Count, Round(incidentSeconds), biggest.Count(), Round(biggest.Sum(i => i.Seconds)), biggest.Select(i => i.ZoneIndex).ToList());
        }
        // When incidents own the headline, top stays null, so habits can appear only as secondary
        // items.
        bool owns = chosenRoadGroup != null;
        var top = owns ? null : habits.FirstOrDefault();
        string focus = chosenRoadGroup ?? top?.Id ?? (judged.Count < CauseTuning.HabitMinJudged ? TooFew : None);
        var focusKinds = top?.Kinds ?? [];
        // Under a road focus, road-speed and road-power still map to advice with no kind, so they
        // oppose habits on any kind of corner.
        var also = habits.Where(h => h != top && !Opposite(focus, focusKinds, h)).Take(CauseTuning.AlsoMax).ToList();
        // A kind qualifies with enough corners that have positive held and standard grip, and
        // enough of them clean, meaning held at least 97% of standard: 0.97 against 1.0 counts,
        // 0.96 does not. The best clean share wins, then more corners, then KindOrder; null when
        // no kind qualifies.
        GoingWell? going = incidents.Count == 0
            ? new GoingWell("no-incidents")
            : KindOrder.Select(kind => (kind, corners: judged.Where(c => c.HeldG > 0 && c.StandardG is > 0 && IsKind(c, kind)).ToList())).Where(k => k.corners.Count >= CauseTuning.WellMinCorners).Select(k => (k.kind, count: k.corners.Count, clean: k.corners.Count(c => c.HeldG >= 0.97 * c.StandardG!.Value)))
                .Where(k => k.clean >= CauseTuning.WellMinShare * k.count)
                .OrderByDescending(k => (double)k.clean / k.count).ThenByDescending(k => k.count)
                .Select(k => new GoingWell("kind-at-standard", k.kind, k.clean, k.count)).FirstOrDefault();
        // Without a top habit, the counts and seconds come from the road figures: the shared group
        // when one was found, else all incident seconds.
        var run = new RunFocus(focus, top?.Kinds ?? [], top?.Counted ?? road?.Shared ?? 0, top?.Possible ?? road?.Incidents ?? 0, top?.Seconds ?? (road == null ? 0.0 : road.Shared > 0 ? road.SharedSeconds : road.Seconds), top?.Corners ?? road?.Zones ?? [], road, also, going, causes, judged.Count, Round(total));
        // Launch from a stop costs throttle, not line or braking; it wins only when it
        // beats both the corners and the off-track time, so a launch absorbed into the
        // first corner faults that corner as before.
        if (launchSeconds > run.Seconds + 1e-9 && launchSeconds > incidentSeconds + 1e-9)
            return new RunFocus("launch", [], 0, 0, Round(launchSeconds), [], null, habits.Take(2).ToList(), going, causes, judged.Count, Round(total));
        return run;
    }
    /// <summary>
    /// Chooses the kind holding the largest share of shown corners, given KindMinShare and at least
    /// KindMinJudged judged corners of that kind, with ties going to the earlier KindOrder entry.
    /// The narrowed item counts only that kind's shown and possible corners.
    /// </summary>
    private static HabitItem Where(string cause, List<CornerReading> shown, List<CornerReading> possible, List<CornerReading> judged)
    {
        string? kind = KindOrder.Select(k => (k, share: (double)shown.Count(c => IsKind(c, k)) / shown.Count, avail: judged.Count(c => IsKind(c, k)))).Where(k => k.share >= CauseTuning.KindMinShare && k.avail >= CauseTuning.KindMinJudged).OrderByDescending(k => k.share).Select(k => k.k).FirstOrDefault();
        if (kind == null) return new HabitItem(cause, [], shown.Count, possible.Count, Round(shown.Sum(c => c.Seconds)), shown.Select(c => c.ZoneIndex).ToList());
        var where = shown.Where(c => IsKind(c, kind)).ToList();
        return new HabitItem(cause, [kind], where.Count, possible.Count(c => IsKind(c, kind)), Round(where.Sum(c => c.Seconds)), where.Select(c => c.ZoneIndex).ToList());
    }
    /// <summary>
    /// Habits that lost time come first. Among zero-second habits, the one with more corners leads,
    /// then family decides: entry or brake-locked, then power, then the rest. Among timed habits,
    /// more seconds lead, but a gap within FocusTieSeconds between different families goes to
    /// family, so entry at 2.0s beats power at 2.05s with a 0.1 tie window.
    /// </summary>
    private static List<HabitItem> Rank(List<HabitItem> habits)
    {
        int Family(string id) => id.StartsWith("entry-", StringComparison.Ordinal) || id == "brake-locked" ? 0 : id.StartsWith("power-", StringComparison.Ordinal) ? 1 : 2;
        int Compare(HabitItem g, HabitItem h)
        {
            bool a = g.Seconds > 0, b = h.Seconds > 0;
            if (a != b) return a ? -1 : 1;
            if (!a) return h.Counted != g.Counted ? h.Counted.CompareTo(g.Counted) : Family(g.Id).CompareTo(Family(h.Id));
            return Math.Abs(g.Seconds - h.Seconds) > CauseTuning.FocusTieSeconds || Family(g.Id) == Family(h.Id) ? h.Seconds.CompareTo(g.Seconds) : Family(g.Id).CompareTo(Family(h.Id));
        }
        var ordered = new List<HabitItem>();
        foreach (var habit in habits)
        {
            int at = ordered.Count;
            while (at > 0 && Compare(habit, ordered[at - 1]) < 0) at--;
            ordered.Insert(at, habit);
        }
        return ordered;
    }
    private static string? Group(string leadUp) => leadUp switch { "incident-no-brake" or "incident-braked-late" => RoadSpeed, "incident-rear-braking" => RoadRear, "incident-on-power" => RoadPower, "incident-no-warning" => RoadLine, _ => null };
    /// <summary>
    /// A merged item yields its parts' advice. Otherwise the id maps to one advice, repeated for
    /// each kind, or yielded once with a null kind meaning any corner; unmapped ids yield nothing
    /// and so never oppose.
    /// </summary>
    internal static IEnumerable<(string advice, string? kind)> Advice(string id, IReadOnlyList<string> kinds, IReadOnlyList<HabitItem>? parts)
    {
        if (parts != null)
        {
            foreach (var part in parts) foreach (var pair in Advice(part.Id, part.Kinds, null)) yield return pair;
            yield break;
        }
        string? advice = id switch { "entry-too-fast" or RoadSpeed => "slower-in", "entry-too-slow" => "faster-in", "power-too-hard" or RoadPower => "gentler-power", "power-late" => "sooner-power", _ => null };
        if (advice == null) yield break;
        if (kinds.Count == 0) yield return (advice, null);
        else foreach (string kind in kinds) yield return (advice, kind);
    }
    /// <summary>True when two pieces of advice call for opposite driving.</summary>
    internal static bool Opposed(string a, string b) => a switch { "slower-in" => b is "faster-in", "faster-in" => b is "slower-in", "gentler-power" => b is "sooner-power", "sooner-power" => b is "gentler-power", _ => false };
    /// <summary>True when the habit's advice runs opposite to the headline's for the same kind of corner.</summary>
    private static bool Opposite(string focus, IReadOnlyList<string> focusKinds, HabitItem h)
    {
        var mine = Advice(h.Id, h.Kinds, h.Parts).ToList();
        var theirs = Advice(focus, focusKinds, null).ToList();
        // A null kind on either side matches every kind.
        return mine.Any(m => theirs.Any(t => Opposed(m.advice, t.advice) && (m.kind == null || t.kind == null || m.kind == t.kind)));
    }
    /// <summary>
    /// Rounds to three decimals using Math.Round's default round-half-to-even rule.
    /// </summary>
    private static double Round(double seconds) => Math.Round(seconds, 3);
}
