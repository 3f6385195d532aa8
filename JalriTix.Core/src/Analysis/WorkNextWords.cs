/*
 * Builds the Work next card for a reviewed run: a headline about where the time went, one focus
 * item, any secondary items, and an optional line on what went well. Write reduces the review to
 * one Numbers record of incident count, incident seconds, total seconds and corner readings keyed
 * by zone index, then hands each habit to Item. Item picks the title, sentences, tip and spoken
 * notes by habit id, filling figures in from the affected corners. HabitTry and HabitArticle
 * choose between two variants of a habit using the same slip-evidence and turn-in-lock tests that
 * Item applies, so the tip and the practice article agree. The only shared state is the read-only
 * Articles table.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalriTix.Core.Speech;

namespace JalriTix.Core.Analysis;

/// <summary>
/// The words for the Work next list. The card text and the spoken notes come from
/// the same place, so they cannot drift apart.
/// </summary>
public static class WorkNextWords
{
    /// <summary>
    /// Maps a habit id to its practice article. "too-few" maps to null, and GetValueOrDefault also
    /// yields null for any id not listed, so both cases give an item with no article.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Articles =
        new Dictionary<string, string>
        {
            ["road"] = "stay-on-the-road",
            ["road-speed"] = "braking-points",
            ["road-rear"] = "threshold-braking",
            ["road-power"] = "traction",
            ["road-line"] = "rally-line",
            ["entry-too-fast"] = "braking-points",
            ["brake-locked"] = "threshold-braking",
            ["entry-too-slow"] = "corner-speed",
            ["entry-both"] = "braking-points",
            ["entry-uneven"] = "learning-a-stage",
            ["power-too-hard"] = "traction",
            ["power-late"] = "throttle-application",
            ["coasting"] = "no-coasting",
            ["none"] = "practice-method",
            ["too-few"] = null,
            ["launch"] = "wheelspin-and-lockup",
        };

    /// <summary>
    /// Used as the tip for the "road" habit, and public so other code can use the same sentence.
    /// </summary>
    public const string RoadTry =
        "Drive the next run at nine tenths and aim for no incidents at all.";

    /// <summary>A turn of the road, spoken naturally.</summary>
    public static string KindWord(string kind) => kind switch
    {
        "left" => "left-hand",
        "right" => "right-hand",
        _ => kind,
    };

    /// <summary>The Work next card for a run, in the words the card and the notes share.</summary>
    public static WorkNext? Write(SoloReview review, UnitSystem unit)
    {
        // Without a focus or corner readings there is nothing to build, so the whole card is null.
        var focus = review.Focus;
        if (focus is null || review.Corners is null)
            return null;

        // Keyed by zone index so habits can look up their corners. ToDictionary throws on a
        // repeated key, so each corner reading must have a distinct ZoneIndex.
        var corners = review.Corners.ToDictionary(c => c.ZoneIndex);
        // A missing incident list counts as no incidents, which leads to the clean-run headline.
        var incidents = review.Incidents ?? [];
        // The headline treats incident seconds as part of this total and subtracts them to get the
        // time left in the driving.
        var total = review.MeasuredSeconds + review.EstimatedSeconds;
        var incidentSeconds = incidents.Sum(i => i.Seconds);
        // Built once and passed to every Item call, so the focus and secondary items quote the
        // same totals.
        var numbers = new Numbers(incidents.Count, incidentSeconds, total, corners, unit);

        // Used only when incidents cost at least half the total. Example: 2 incidents costing 3.0
        // s of a 5.0 s total gives "2 incidents cost 3.0 s. That is most of what this run gave
        // away."
        var dominates = incidents.Count > 0
            ? Incidents(incidents.Count) + " cost " + Sec(incidentSeconds) +
              ". That is most of what this run gave away."
            : null;

        // Three outcomes. With no incidents, a total of 0.04 s gives just "A clean run.", because
        // Join drops the null. When incidents take at least half the total, the dominates sentence
        // is used. Otherwise, for example 1 incident costing 1.0 s of 4.0 s, the result is "1
        // incident cost 1.0 s. About 3.0 s more is in the driving."
        var headline = incidents.Count == 0
            ? Join("A clean run.",
                total >= 0.05 ? "About " + Sec(total) + " left in the driving." : null)
            : incidentSeconds >= 0.5 * total
                ? dominates!
                : Incidents(incidents.Count) + " cost " + Sec(incidentSeconds) +
                  $". About {Sec(total - incidentSeconds)} more is in the driving.";

        // A worked launch already has its own words, so the card uses them.
        var item = focus.Focus == "launch" && review.Launch is { } l
            ? new WorkNextItem("launch", l.Title, l.Says, l.Try, null,
                SpokenText.Say(l.Spoken), [], "wheelspin-and-lockup")
            : Item(new HabitItem(focus.Focus, focus.Kinds, focus.Counted, focus.Possible,
                    focus.Seconds, focus.Corners, PartsOf(focus, review)),
                focus.Road, numbers, isFocus: true);

        // Secondary items get no road figures and isFocus false, so they carry no spoken notes and
        // no article, and any shared count in their text reads 0.
        var also = focus.Also.Select(a => Item(a, null, numbers, false)).ToList();

        // A null GoingWell, an unknown id, or "kind-at-standard" without a Kind all fall to the
        // discard and give no going-well line.
        string? going = focus.GoingWell switch
        {
            { Id: "no-incidents" } => "No incidents. That is the first job done.",
            { Id: "kind-at-standard", Kind: { } k } =>
                $"Your {KindWord(k)} corners: {focus.GoingWell.Counted} of {focus.GoingWell.Possible} right on your own best.",
            _ => null,
        };

        return new WorkNext(headline, item, also, going);
    }

    /// <summary>
    /// The two causes of a mixed entry habit, each counted over the judged corners
    /// of the focus. Null for a single cause focus.
    /// </summary>
    private static IReadOnlyList<HabitItem>? PartsOf(RunFocus focus, SoloReview review)
    {
        // Only the two mixed entry habits are split into causes.
        if (focus.Focus is not ("entry-both" or "entry-uneven"))
            return null;

        // Counts only corners that were judged and that belong to the focus, so unjudged corners
        // never add to either cause.
        var corners = review.Corners.Where(c => c.Judged && focus.Corners.Contains(c.ZoneIndex)).ToList();

        // A part carries only its id and count. The other figures are zero or empty because only
        // Counted is read back, in the entry-uneven case.
        HabitItem Part(string cause) =>
            new HabitItem(cause, [], corners.Count(c => c.Cause == cause), 0, 0, [], null);

        // The entry-uneven case looks each part up by id, so the order here does not affect its
        // counts.
        return [Part("entry-too-fast"), Part("entry-too-slow")];
    }

    /// <summary>
    /// Builds one card item for a habit. Each switch branch must assign title, says, tip and notes.
    /// Sentences that can be null are dropped at the end, so a branch can leave a line out when its
    /// figure is missing.
    /// </summary>
    private static WorkNextItem Item(
        HabitItem h, RoadFigures? road, Numbers n, bool isFocus)
    {
        // The single-kind word is set only when the habit has exactly one kind. An empty word
        // makes Fill remove the placeholder, so the text reads "corners" on its own.
        var kind = h.Kinds.Count == 1 ? KindWord(h.Kinds[0]) : "";
        // entry-both reads the first two kinds in order: the first is written as the too-fast side
        // and the second as the too-slow side.
        var kindA = h.Kinds.Count > 0 ? KindWord(h.Kinds[0]) : "";
        var kindB = h.Kinds.Count > 1 ? KindWord(h.Kinds[1]) : "";
        // Zone indexes with no reading in this run are skipped without error.
        var affected = h.Corners.Where(n.Corners.ContainsKey).Select(z => n.Corners[z]).ToList();

        string title;
        string[] says;
        string? tip;
        string? notes;
        // Only the focus receives road figures. Without them both shared values are 0.
        var shared = road?.Shared ?? 0;
        var sharedSeconds = road?.SharedSeconds ?? 0;
        switch (h.Id)
        {
            case "road":
                title = "Keep it on the road";
                says = ["You went off or hit something " + Times(n.Incidents) + ", and it cost " + Sec(n.IncidentSeconds) + ".",
                    "Everything else in this run adds up to about " + Sec(n.Total - n.IncidentSeconds) + ".",
                    "Finishing clean is worth more than any technique right now."];
                tip = RoadTry;
                notes = $"Your biggest gain is keeping it on the road. {Incidents(n.Incidents)} cost you {Spoken(n.IncidentSeconds)} seconds.";
                break;

            case "road-speed":
                title = "Brake earlier, and keep it on the road";
                says = [$"{shared} of your {n.Incidents} incidents began the same way.",
                    "You arrived faster than the corner allowed.",
                    $"They cost {Sec(sharedSeconds)}, and everything else adds up to about {Sec(n.Total - sharedSeconds)}."];
                tip = Fill("Brake a car length earlier than feels right for every {kind} corner.", kind);
                notes = $"{shared} of your incidents came from arriving too fast. Brake earlier and keep it on the road.";
                break;

            case "road-rear":
                title = "Brake in a straight line";
                says = [$"{shared} of your {n.Incidents} incidents began while you were braking and turning together, and the rear came round.",
                    "They cost " + Sec(sharedSeconds) + "."];
                tip = "Do most of your braking before you turn the wheel, then ease off the pedal as you turn.";
                notes = $"{shared} of your incidents started with the rear coming round under braking. Brake more in a straight line.";
                break;

            case "road-power":
                title = "Be patient with the throttle";
                says = [$"{shared} of your {n.Incidents} incidents came on the way out.",
                    "The rear stepped out as you got on the power.",
                    "They cost " + Sec(sharedSeconds) + "."];
                tip = "Wait until you can see the exit, then squeeze the throttle on over a full second.";
                notes = $"{shared} of your incidents came from getting on the power too hard. Wait for the exit, then squeeze.";
                break;

            case "road-line":
                title = "Give yourself more road";
                says = [$"{shared} of your {n.Incidents} incidents came with no slide and no sign you were too fast.",
                    "The likely cause is the line: a cut, a bank or a rock.",
                    "They cost " + Sec(sharedSeconds) + "."];
                tip = "Stay a tire's width off the inside and off the edge until you know the stage.";
                notes = $"{shared} of your incidents look like the line, not the speed. Leave more room at the edges.";
                break;

            case "entry-too-fast":
                title = Fill("Slow down more before {kind} corners", kind);
                says = ["You're arriving too fast.",
                    "You brake late and hard, and the car is still slowing when it should be turning.",
                    "Then you have to wait to get back on the power.",
                    "What you gain on the way in, you lose on the way out."];
                tip = HabitTry("entry-too-fast");
                notes = Fill("You're going into {kind} corners too fast. Brake a little earlier so you can get on the power sooner.", kind);
                break;

            case "entry-too-slow":
                title = Fill("Carry more speed into {kind} corners", kind);
                // The gap between each corner's usual slowest speed and this run's slowest, kept
                // only where this run was slower. Example: usual 62 and now 55 gives 7, while
                // usual 50 and now 52 gives -2 and is dropped, so the average written in the run's
                // unit system is 7.
                var saved = affected
                    .Where(c => c.UsualSlowestKmh is not null)
                    .Select(c => c.UsualSlowestKmh!.Value - c.Facts.SlowestKmh)
                    .Where(g => g > 0).ToList();
                says = ["You're slowing down more than you need to.",
                    "The car is settled and has grip to spare.",
                    saved.Count > 0 ? "You're about " + Units.WriteSpeed(saved.Average(), n.Unit) + " under your own best corners of the same grade." : null,
                    "Speed you give away here has to be built again on the way out."];
                tip = HabitTry("entry-too-slow");
                notes = Fill("You're slowing too much for {kind} corners. Brake a little less and carry more speed in.", kind);
                break;

            case "entry-both":
                title = $"Brake earlier for {kindA} corners, and less for {kindB} corners";
                says = ["Your corner entries go wrong in two ways.",
                    $"Into {kindA} corners you arrive too fast and wait for the power.",
                    $"Into {kindB} corners you slow down more than you need to."];
                tip = $"Start with the {kindA} corners: brake a little earlier and softer.";
                notes = $"Two things on corner entry. Brake earlier for {kindA} corners, and carry more speed into {kindB} corners.";
                break;

            case "entry-uneven":
                // Counts come from PartsOf. A missing part counts as 0, and the sentence appears
                // only when both causes were seen.
                var tooFast = h.Parts?.FirstOrDefault(p => p.Id == "entry-too-fast")?.Counted ?? 0;
                var tooSlow = h.Parts?.FirstOrDefault(p => p.Id == "entry-too-slow")?.Counted ?? 0;
                title = "Make your braking the same every time";
                says = ["Your corner entries swing both ways.",
                    tooFast > 0 && tooSlow > 0 ? $"In {tooFast} corners you arrived too fast, and in {tooSlow} you slowed too much." : null,
                    "When the entry changes every time, there is nothing to build on."];
                tip = "Let the pacenote set how hard you brake, and decide before the corner comes into view.";
                notes = "Your braking is uneven, sometimes too late and sometimes too early. Let the pacenote set how hard you brake.";
                break;

            case "brake-locked":
            {
                // The corner that cost the most time, with ties broken by the lowest zone index.
                var worst = affected.OrderByDescending(c => c.Seconds).ThenBy(c => c.ZoneIndex).FirstOrDefault();
                // A majority test on lock position. With 3 affected corners, 2 locked at turn-in
                // gives 4 >= 3, so the turn-in branch is chosen, and 1 gives 2 >= 3, so it is not.
                // With no affected corners, 0 >= 0 picks the turn-in branch, and the generic
                // sentences are used because worst is null.
                var mostlyAtTurnIn = 2 * affected.Count(c => CornerCauses.LockOf(c) == "turn-in") >= affected.Count;
                if (!mostlyAtTurnIn)
                {
                    title = "Brake hard, but keep the wheels turning";
                    says = [worst is not null ? $"Your wheels locked braking for {worst.Name}, and the car slowed less than when they kept turning." : null,
                        "In this car on this surface, your own runs show it stops shorter with the wheels turning."];
                    tip = HabitTry("brake-locked");
                    notes = worst is not null
                        ? $"Your wheels locked braking for {worst.Name}. Brake hard, but stop just short of locking them."
                        : "Your wheels locked under braking. Brake hard, but stop just short of locking them.";
                }
                else
                {
                    // The worst corner is chosen again from turn-in locks only, so the named
                    // corner matches the advice.
                    worst = affected.Where(c => CornerCauses.LockOf(c) == "turn-in")
                        .OrderByDescending(c => c.Seconds).ThenBy(c => c.ZoneIndex).FirstOrDefault();
                    title = "Ease off the brake before you turn in";
                    says = [worst is not null ? $"Your front wheels were still locked as you turned into {worst.Name}, so the car could not turn." : null,
                        "A locked wheel cannot steer, on any surface.",
                        "The car runs on until the wheels turn again."];
                    tip = HabitTry("brake-locked", lockAtTurnIn: true);
                    notes = worst is not null
                        ? $"Your front wheels were still locked turning into {worst.Name}. Ease off the brake just before you turn in."
                        : "Your front wheels were still locked as you turned in. Ease off the brake just before you turn in.";
                }
                break;
            }

            // The guarded case is written first, so habits whose main evidence is slip get the
            // wheelspin wording, and everything else falls through to the plain case below.
            case "power-too-hard" when Habits.MainEvidence(affected) == "slip":
            {
                // Only corners with slip evidence and spin data can name which wheels spun.
                var spun = affected.Where(c => c.Evidence is "slip" or "both" && c.Spin is not null)
                    .OrderByDescending(c => c.Seconds).ThenBy(c => c.ZoneIndex).ToList();
                var worst = spun.FirstOrDefault();
                // With no spun corner the wording defaults to the rear wheels. SpinWheels maps any
                // axle other than front or rear to all four wheels.
                var axle = worst?.Spin?.Axle ?? "rear";
                var who = SpinWheels(axle);
                // False for a front-axle spin, for a missing exit-slip reading (the lifted
                // comparison with null is false), or for a slide that rose less than 3 degrees.
                var stepped = axle != "front" && worst?.Facts.ExitSlip?.SlideRiseDeg >= 3;
                title = "Squeeze the throttle so the tires can grip";
                says = [worst is not null ? $"{who} spun more than usual out of {worst.Name}, and the car picked up speed slower." : null,
                    stepped ? "The rear stepped out as the wheels spun." : null,
                    "Past the grip, more spin only throws away drive."];
                tip = HabitTry("power-too-hard", spin: true);
                notes = worst is not null
                    ? $"{who} spun more than usual out of {worst.Name}. Squeeze the throttle on over the first second."
                    : $"{who} spun more than usual on the way out. Squeeze the throttle on over the first second.";
                break;
            }

            case "power-too-hard":
                title = "Squeeze the throttle, don't stamp on it";
                says = ["You get on the power hard, the rear steps out, and you have to lift and catch it.",
                    "Each lift throws away the drive you were trying to get."];
                tip = HabitTry("power-too-hard");
                notes = "You're too hard on the throttle coming out. Squeeze it on as you straighten the wheel.";
                break;

            case "power-late":
            {
                // Averages the seconds to full throttle over corners that recorded it. With none,
                // the sentence is dropped.
                var wasted = affected.Where(c => c.Facts.SecondsToFullThrottle is not null)
                    .Select(c => c.Facts.SecondsToFullThrottle!.Value).ToList();
                title = "Get back on the power sooner";
                says = [wasted.Count > 0 ? "You wait about " + Sec(wasted.Average()) + " after the slowest point before going back to the throttle." : null,
                    "That wait costs speed all the way down the next straight."];
                tip = HabitTry("power-late");
                notes = "You're waiting too long to get back on the throttle. Once the car is turned, start squeezing.";
                break;
            }

            case "coasting":
            {
                // Only corners with some coasting count toward the average.
                var coasted = affected.Where(c => c.Facts.CoastSeconds > 0).Select(c => c.Facts.CoastSeconds).ToList();
                title = "Don't coast between the pedals";
                says = [coasted.Count > 0 ? "Between the brake and the throttle the car rolls with no pedal pressed, for about " + Sec(coasted.Average()) + " each time." : null,
                    "A rolling car is not slowing and not driving, so that time is simply lost."];
                tip = HabitTry("coasting");
                notes = "You're coasting between the brake and the throttle. Brake a touch later and go straight to the power.";
                break;
            }

            case "none":
            {
                // Uses every corner in the run, not the habit's corner list, since no single habit
                // applies.
                var lost = n.Corners.Values.Where(c => c.Seconds > 0).ToList();
                title = "No bad habit stands out";
                says = [lost.Count > 0 ? "The time in this run is spread thinly: about " + Sec(lost.Sum(c => c.Seconds)) + " over " + lost.Count + " corners, with no single cause behind it." : null,
                    "The next step is a quicker run to measure against."];
                tip = "Drive the stage again and compare the two runs, or pick a quicker run from the leaderboard as a target.";
                notes = "No bad habit stands out in this run. Drive it again and compare the two.";
                break;
            }

            // Catches "too-few" and any id not handled above. A null tip and null notes mean the
            // item offers no practice.
            default:
                title = "Not enough clean corners to judge";
                says = ["This run has too few clean corners to say what you keep doing.",
                    "A longer stage or a cleaner run will show it."];
                tip = null;
                notes = null;
                break;
        }

        string? counted = null;
        // The "Seen in" line is left out for "none", "too-few", every id starting with "road", and
        // any habit with no possible corners. Example: 3 of 5 with kinds ["left"] and 0.84 s gives
        // "Seen in 3 of 5 left-hand corners, about 0.8 s".
        if (h.Id is not ("none" or "too-few") && !h.Id.StartsWith("road", StringComparison.Ordinal) && h.Possible > 0)
        {
            var kindPart = h.Kinds.Count switch
            {
                0 => "corners",
                1 => KindWord(h.Kinds[0]) + " corners",
                _ => KindWord(h.Kinds[0]) + " and " + KindWord(h.Kinds[1]) + " corners",
            };
            // The seconds part is added only at 0.05 s or more, so a figure that would round to
            // 0.0 s is never printed.
            counted = $"Seen in {h.Counted} of {h.Possible} {kindPart}"
                + (h.Seconds >= 0.05 ? ", about " + Sec(h.Seconds) : "");
        }

        // The practice follows the same evidence as the try, so the two always match.
        var article = h.Id is "power-too-hard" or "brake-locked"
            ? HabitArticle(h.Id,
                spin: Habits.MainEvidence(affected) == "slip",
                lockAtTurnIn: affected.Count(c => CornerCauses.LockOf(c) == "turn-in") * 2 >= affected.Count)
            : Articles.GetValueOrDefault(h.Id);

        // Null sentences are removed. Notes and article go only to the focus item, matching the
        // rule applied to the secondary items in Write.
        return new WorkNextItem(h.Id, title, says.Where(s => s is not null).ToList(),
            tip, counted, isFocus ? notes : null, h.Corners, isFocus ? article : null);
    }

    /// <summary>
    /// The try for a habit. The spin and lock flags pick the right one where a habit
    /// has two.
    /// </summary>
    public static string HabitTry(string cause, bool spin = false, bool lockAtTurnIn = false) => cause switch
    {
        "entry-too-fast" => "Brake a little earlier and softer, so you're back on the throttle by the middle of the corner.",
        "entry-too-slow" => "Brake at the same place, but press the pedal a little less each run until the car starts to move.",
        "brake-locked" => lockAtTurnIn ? "Ease off the brake a touch just before you turn in." : "Brake hard, but stop just short of locking the wheels.",
        "power-too-hard" => spin ? "Squeeze the throttle on over the first second out of the bend." : "Feed the throttle in over about a second as you straighten the wheel.",
        "power-late" => "As soon as the car is turned and you can see the exit, start squeezing the throttle.",
        _ => "Brake a touch later, so the brake carries you to the point where you pick up the throttle.",
    };

    /// <summary>
    /// The practice article behind a try. Wheelspin and lockup covers the spin tip and
    /// the locked-wheel tip; the rest come from the table.
    /// </summary>
    public static string HabitArticle(string cause, bool spin = false, bool lockAtTurnIn = false) =>
        cause == "power-too-hard" && spin || cause == "brake-locked" && !lockAtTurnIn
            ? "wheelspin-and-lockup"
            : Articles.GetValueOrDefault(cause);

    /// <summary>Which wheels spun, in the words the notes use.</summary>
    public static string SpinWheels(string axle) => axle switch
    {
        "front" => "Your front wheels",
        "rear" => "Your rear wheels",
        _ => "All four wheels",
    };

    /// <summary>
    /// Removes the placeholder together with one adjoining space when the kind is empty. Example:
    /// "Slow down more before {kind} corners" becomes "Slow down more before corners", and with
    /// "left-hand" it becomes "Slow down more before left-hand corners".
    /// </summary>
    private static string Fill(string text, string kind) =>
        kind.Length > 0 ? text.Replace("{kind}", kind) : text.Replace("{kind} ", "").Replace(" {kind}", "");

    /// <summary>Sentences that have something to say, joined with a space.</summary>
    private static string Join(params string?[] sentences) =>
        string.Join(" ", sentences.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Singular for exactly one incident and plural otherwise, including 0.
    /// </summary>
    private static string Incidents(int n) => n == 1 ? "1 incident" : $"{n} incidents";
    private static string Times(int n) => n == 1 ? "once" : $"{n} times";

    /// <summary>
    /// The run-wide figures every item draws on, gathered once in Write.
    /// </summary>
    private sealed record Numbers(
        int Incidents, double IncidentSeconds, double Total,
        IReadOnlyDictionary<int, CornerReading> Corners, UnitSystem Unit);

    /// <summary>
    /// Invariant culture keeps the decimal point a "." in every locale, and the value is rounded to
    /// one decimal place, so 2.46 becomes "2.5 s".
    /// </summary>
    private static string Sec(double s) => s.ToString("0.0", CultureInfo.InvariantCulture) + " s";

    /// <summary>Seconds for the spoken notes, without the unit.</summary>
    private static string Spoken(double s) => s.ToString("0.0", CultureInfo.InvariantCulture);
}
