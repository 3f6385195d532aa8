/*
 * Turns a TrendFacts summary of a driver's recent runs at one stage into two coaching paragraphs,
 * a closing focus line and a flat list of keyed points. Write builds each topic as a Block of
 * sentences, tagging each sentence with a point key. It offers each block to one of two Para
 * sentence budgets: seven for what changed and eight for what needs work. Some blocks are forced
 * in, while the rest are dropped when they would overflow. Later choices depend on which earlier
 * blocks were kept, such as which block carries the single fix or whether a "can wait" line
 * appears, so the order of the Offer calls matters. Place arguments become separate parts that
 * carry a stretch of the stage in metres.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace JalriTix.Core.Analysis;

// Writes the coaching read of how a driver's runs at one stage have changed: times, incidents, trouble
// spots, habits and launches, then one thing to work on next.
public static class TrendCoach
{
    /// <summary>
    /// Used in place of "power-too-hard" when the run's power evidence is wheel slip. Each word
    /// table in this class has its own case for it, so the spin wording is chosen by swapping the
    /// key rather than by passing a separate flag around.
    /// </summary>
    private const string SpinId = "power-too-hard:spin";

    // The group an incident's lead-up belongs to, or null when it has none.
    public static string? LeadUpGroup(string leadUp) => leadUp switch
    {
        "incident-no-brake" or "incident-braked-late" => "speed",
        "incident-rear-braking" => "rear",
        "incident-on-power" => "power",
        "incident-no-warning" => "line",
        "incident-half-spin" => "half-spin",
        _ => null,
    };

    /// <summary>
    /// Finds the lead-up group that most of a spot's incidents share. Each lead-up is mapped
    /// through LeadUpGroup and ungrouped ones are dropped. The largest group wins, and a tie goes
    /// to the ordinally smaller name. For example, two "incident-no-brake", one "incident-on-power"
    /// and one unknown lead-up give speed with 2, against a total of 4. An empty input gives null.
    /// </summary>
    public static string? SharedLeadUp(IEnumerable<string> leadUps)
    {
        // Materialised once because the input is read twice: once for the groups and once for the
        // total used in the share test.
        var leadUpList = leadUps.ToList();
        var shared = leadUpList.Select(LeadUpGroup).OfType<string>().GroupBy(g => g)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).FirstOrDefault();
        // The winner must reach the fixed minimum count and also the tuned share of all lead-ups,
        // ungrouped ones included, so a few grouped lead-ups among many ungrouped ones give null.
        if (shared is null || shared.Count() < CauseTuning.SpotLeadUpMin || shared.Count() < CauseTuning.SpotLeadUpShare * leadUpList.Count)
            return null;
        return shared.Key;
    }

    /// <summary>
    /// The time and incident blocks are offered first and always kept, so they use up the first
    /// paragraph's budget before any optional block. The unit system affects written distances and
    /// is passed on to LaunchCoach.
    /// </summary>
    public static TrendCoaching Write(TrendFacts f, UnitSystem units = UnitSystem.Metric)
    {
        // Budgets are counts of sentences, not of blocks.
        var what = new Para(7);
        var more = new Para(8);
        // With exactly two runs the text compares this run with the last one ("last time"). With
        // more runs it speaks of a trend per run ("a run").
        var pair = f.Runs == 2;
        var incidentsBefore = f.IncidentsBefore;
        var incidentsNow = f.IncidentsNow;
        // True when the first two trouble spots are at corners of the same name. Spot then adds
        // the apex distance even where it would otherwise leave it out, so the two can be told
        // apart.
        var sameName = f.Trouble.Count >= 2 && f.Trouble[0].Zone.Name == f.Trouble[1].Zone.Name;
        // Slip evidence switches every power-too-hard wording to the spin form through Said.
        var spin = f.PowerEvidence is "slip";

        var better = f.Better.Any(i => i.Kind == "incidents");
        var worse = f.Worse.Any(i => i.Kind == "incidents");
        // The entry has swung when arriving too fast got better while slowing too much got worse.
        // swingFast is the mirror case, and it is checked only when swingSlow is false, so the two
        // are never both true.
        var swingSlow = Has(f.Better, "entry-too-fast") && Has(f.Worse, "entry-too-slow");
        var swingFast = !swingSlow && Has(f.Better, "entry-too-slow") && Has(f.Worse, "entry-too-fast");
        // When the entry has swung, the two entry causes are taken out of these lists. The swing
        // is then told once by the habit block, and not also as a fading habit and a growing
        // habit.
        var improving = f.Better.Where(i => i.Kind == "cause" && !IsSwingOf(i)).ToList();
        var worsening = f.Worse.Where(i => i.Kind == "cause" && !IsSwingOf(i)).ToList();
        var cornersQuicker = f.Better.Where(i => i.Kind == "corner").ToList();
        var cornersSlower = f.Worse.Where(i => i.Kind == "corner").ToList();

        // When incidents have not moved either way, they are split by level. One or more a run is
        // still a problem, from 0.05 up to 1 is the odd incident, and below 0.05 counts as none.
        var stillHavingIncidents = !better && !worse && incidentsNow >= 1;
        var oddIncident = !better && !worse && incidentsNow is >= 0.05 and < 1;
        // Nothing is getting worse and there is nothing left to warn about. This lets a slower
        // time be called unexplained and a steady run be praised.
        var nothingElse = f.Worse.Count == 0 && f.Trouble.Count == 0 && f.KeepsCause is null
            && !stillHavingIncidents && !oddIncident;
        // Any sign that the driver is not staying on the road. When set, the habit, keeps, launch
        // and slower-corner advice is said without its fix, and the focus moves to getting through
        // clean.
        var accident = f.Trouble.Count > 0 || worse || incidentsNow >= 1 || stillHavingIncidents;
        var timeOrClean = f.TimeChange is "best" or "quicker" or "slower";
        // No improvement, no decline and no time movement (a steady or absent time comparison).
        // Only then is the no-change block said.
        var nothingHere = f.Better.Count == 0 && f.Worse.Count == 0 && !timeOrClean;

        // A block's order only sorts it within its paragraph when the text is rendered. The Offer
        // calls happen in code order, and it is that order that decides what fits the budget.
        var time = new Block(0);
        switch (f.TimeChange)
        {
            case "best":
                time.Say("time-best", $"That's your quickest run here.");
                break;
            case "quicker":
                if (pair)
                    time.Say("time-quicker", $"You were about {Sec(f.TimeSeconds)} quicker than last time.");
                else
                    time.Say("time-quicker", $"You're getting quicker here, by about {Sec(f.TimeSeconds)}.");
                break;
            case "slower":
                if (pair)
                    time.Say("time-slower", $"You were about {Sec(f.TimeSeconds)} slower than last time.");
                else
                    time.Say("time-slower", $"Your times here have slipped by about {Sec(f.TimeSeconds)}.");
                // What is still all right during a time loss, stated without contradicting it.
                if (better)
                    time.Say("slower-but-cleaner",
                        $"Slower but cleaner is the right order. The speed comes back once the car stays on the road.");
                else if (nothingElse)
                    time.Say("slower-no-reason",
                        $"Nothing in your driving stands out as the reason, so don't force it.");
                break;
            case "steady":
                time.Say("time-steady", $"Your times here are level.");
                break;
            // Any other TimeChange, null included, means there was no comparison. Finished decides
            // whether that is put down to too few finished runs or to this run not ending.
            default:
                if (f.Finished)
                    time.Say("time-too-few", $"There are not enough finished runs here to compare your times yet.");
                else
                    time.Say("time-not-finished", $"You didn't finish this run, so there is no stage time to compare.");
                break;
        }

        // Forced in even past the budget, and its sentences still count, so later optional blocks
        // see less room.
        what.Offer(time, true);

        // Good or neutral incident news goes into the first paragraph through incidents, and news
        // that needs work goes into the second through incidentsMore. The branches below give text
        // to exactly one of the two.
        var incidents = new Block(1);
        var incidentsMore = new Block(0);
        // Below 0.05 a run is treated as none throughout this class, matching how Count writes
        // such a value.
        if (better && incidentsNow < 0.05)
        {
            if (pair)
                incidents.Say("incidents-gone",
                    $"You cut the incidents out: {Count(incidentsBefore)} last time, none this time. That is the biggest step you can take.");
            else
                incidents.Say("incidents-gone",
                    $"You've cut the incidents out: {Count(incidentsBefore)} a run before, none now. That is the biggest step you can take.");
        }
        else if (better)
        {
            if (pair)
                incidents.Say("incidents-fewer",
                    $"You had fewer incidents, down {Down(incidentsBefore, incidentsNow)}, but there is more to do. Each one costs you time.");
            else
                incidents.Say("incidents-fewer",
                    $"You're having fewer incidents, down {Down(incidentsBefore, incidentsNow)}, but there is more to do. Each one costs you time.");
        }
        else if (worse)
        {
            // An earlier level below 0.05 counts as none, so the wording says the incidents are
            // new. Example over several runs, before 0 and now 1.5: "about 1.5 incidents a run
            // now".
            var key = incidentsBefore < 0.05 ? "incidents-new" : "incidents-more";
            if (incidentsBefore < 0.05 && pair)
                incidentsMore.Say(key, $"You had {PerRun(incidentsNow, true)}, after none last time.");
            else if (incidentsBefore < 0.05)
                incidentsMore.Say(key, $"You're having incidents where you had none before: about {PerRun(incidentsNow, false)} now.");
            else if (pair)
                incidentsMore.Say(key, $"You had more incidents, up {Up(incidentsBefore, incidentsNow)}.");
            else
                incidentsMore.Say(key, $"You're having more incidents, up {Up(incidentsBefore, incidentsNow)}.");
            // A second sentence ties the incidents to the time: a quicker or best time means keep
            // the speed, and a slower time is blamed on the incidents. Anything else gets a
            // general line under the same key as the first sentence.
            if (f.TimeChange is "best" or "quicker")
                incidentsMore.Say("quicker-but-incidents", $"The speed is there. Now keep it without the mistakes.");
            else if (f.TimeChange == "slower")
                incidentsMore.Say("slower-from-incidents", $"That is where your time has gone.");
            else
                incidentsMore.Say(key, $"Incidents cost more time than any technique can win back.");
        }
        else if (stillHavingIncidents)
        {
            var key = "incidents-still";
            if (pair)
                incidentsMore.Say(key, $"You had {PerRun(incidentsNow, true)}, much the same as last time. Each one costs you time.");
            else
                incidentsMore.Say(key, $"You're still having about {PerRun(incidentsNow, false)}. That has not changed, and each one costs you time.");
        }
        else if (oddIncident)
            incidentsMore.Say("incidents-odd", $"You still have the odd incident here. A clean run every time is the aim.");
        else
            incidents.Say("incidents-clean",
                $"You're keeping it on the road, which is the base for everything else.");

        what.Offer(incidents, true);

        // Said only when nothing is better, nothing is worse and the time has not moved. Its
        // praise line also needs nothingElse, so it is not said alongside a problem.
        var steady = new Block(5);
        if (nothingHere)
        {
            if (pair)
                steady.Say("no-change", $"Nothing has clearly changed since last time.");
            else
                steady.Say("no-change", $"Nothing has clearly changed over these runs.");
            if (nothingElse)
                steady.Say("steady-base", $"You're consistent, and that is a good base to build on.");
        }

        what.Offer(steady);

        // Only the first improving cause is described in full. The next two are named in the
        // betterAlso block, and only if this block made it into the text.
        var fading = new Block(2);
        if (improving.Count > 0)
        {
            var fixedItem = improving[0];
            // With two runs Down gives "from 3 to 1". Over more runs it gives "from 3 a run to 1".
            var amount = Down(fixedItem.Before, fixedItem.Now);
            // Said swaps in the spin key when slip was the evidence. Any cause not listed falls to
            // the coasting wording.
            switch (Said(fixedItem.Id))
            {
                case "entry-too-fast":
                    fading.Say("better-too-fast", $"Your braking points are getting better. You arrive too fast in fewer corners, down {amount}.");
                    break;
                case "brake-locked":
                    fading.Say("better-brake-locked",
                        $"You're keeping the wheels turning under braking. They lock in fewer corners, down {amount}.");
                    break;
                case "entry-too-slow":
                    fading.Say("better-too-slow", $"You're trusting the car more on the way in. You slow too much in fewer corners, down {amount}.");
                    break;
                case "power-too-hard":
                    fading.Say("better-too-hard", $"You're smoother on the power. You overdo it out of fewer corners, down {amount}.");
                    break;
                case SpinId:
                    fading.Say("better-too-hard-spin",
                        $"Your wheels spin less on the way out. Wheelspin costs you in fewer corners, down {amount}.");
                    break;
                case "power-late":
                    fading.Say("better-late", $"You're getting back on the power sooner. You're late in fewer corners, down {amount}.");
                    break;
                default:
                    fading.Say("better-coasting",
                        $"You're coasting less between the pedals. It shows in fewer corners, down {amount}.");
                    break;
            }
        }

        // The returned flag records whether this block reached the text, and it gates the
        // betterAlso line.
        var fadingSaid = what.Offer(fading);

        // Launch items are written as seconds lost against the driver's best start, so Before and
        // Now go through Sec.
        var launchBetter = f.Better.FirstOrDefault(i => i.Kind == "launch");
        var launchUp = new Block(2);
        if (launchBetter is not null)
        {
            if (pair)
                launchUp.Say("better-launch",
                    $"Your launch was better this time: {Sec(launchBetter.Now)} lost against your best start, down from {Sec(launchBetter.Before)}.");
            else
                launchUp.Say("better-launch",
                    $"Your launches are getting better: {Sec(launchBetter.Before)} lost a run before, {Sec(launchBetter.Now)} now.");
        }

        what.Offer(launchUp);

        // One quicker corner is described with its saving. Two or more are listed, naming at most
        // three, and any beyond the third go unmentioned.
        var quicker = new Block(4);
        if (cornersQuicker.Count == 1)
        {
            var item = cornersQuicker[0];
            // Abs keeps the saving positive whichever of Before and Now is larger. Sec rounds to
            // one decimal, so 0.34 becomes "0.3 s".
            var saving = Sec(Math.Abs(item.Before - item.Now));
            if (pair)
                quicker.Say("corner-quicker",
                    $"{At(item)} was about {saving} quicker this time.");
            else
                quicker.Say("corner-quicker", $"{At(item)} is about {saving} quicker.");
            // A second sentence under the same key, so this block counts two sentences against the
            // budget.
            quicker.Say("corner-quicker",
                $"Open it in Telemetry to see what you did, then do the same in corners like it.");
        }
        else if (cornersQuicker.Count >= 2)
        {
            quicker.Say("corners-quicker", $"{At(cornersQuicker[0])} and {At(cornersQuicker[1])} are both quicker.");
            if (cornersQuicker.Count >= 3)
                quicker.Say("corners-quicker", $"So is {At(cornersQuicker[2])}.");
            quicker.Say("corners-quicker",
                $"Open them in Telemetry to see what you did, then do the same in corners like them.");
        }

        what.Offer(quicker);

        var betterAlso = new Block(3);
        // Extra fading habits are named only when the main one was said. A fourth or later
        // improving cause is never named.
        if (fadingSaid && improving.Count == 2)
            betterAlso.Say("better-also",
                $"One more habit is fading: {HabitWords(Said(improving[1].Id))}.");
        else if (fadingSaid && improving.Count >= 3)
            betterAlso.Say("better-also",
                $"Two more habits are fading: {HabitWords(Said(improving[1].Id))} and {HabitWords(Said(improving[2].Id))}.");

        what.Offer(betterAlso);

        // incidentsMore and trouble are both forced into the second paragraph. They use its budget
        // before any habit, launch or corner block is offered.
        more.Offer(incidentsMore, true);

        // Only the first two trouble spots are used. Each spot's advice is chosen by AdviceKey and
        // followed by its fix.
        var trouble = new Block(1);
        if (f.Trouble.Count == 1)
        {
            var spot = f.Trouble[0];
            trouble.Say("trouble-one", $"{Spot(spot, true)} keeps catching you. You've had an incident there {InRuns(spot.Runs, f.Runs)}.");
            SpotAdvice(trouble, AdviceKey(spot), "one", null, true);
        }
        else if (f.Trouble.Count >= 2)
        {
            var first = f.Trouble[0];
            var second = f.Trouble[1];
            trouble.Say("trouble-two", $"Two corners keep catching you: {Spot(first, true)} and {Spot(second, true)}.");
            // Equal run counts share one sentence, and otherwise each count is given. Example: 3
            // and 2 of 5 runs gives "That is 3 of your last 5 runs at the first and 2 at the
            // second."
            if (first.Runs == second.Runs)
                trouble.Say("trouble-two", $"You've had an incident at each {InRuns(first.Runs, f.Runs)}.");
            else
                trouble.Say("trouble-two", $"That is {first.Runs} of your last {f.Runs} runs at the first and {second.Runs} at the second.");
            // The two spots share one piece of advice when their keys match. When neither has a
            // lead-up but their grades differ, the general advice is used. Otherwise each spot
            // gets its own advice by name.
            var keyA = AdviceKey(first);
            var keyB = AdviceKey(second);
            if (keyA == keyB)
            {
                SpotAdvice(trouble, keyA, "both", null, true);
            }
            else if (first.LeadUp is null && second.LeadUp is null)
            {
                SpotAdvice(trouble, "spot-any", "both", null, true);
            }
            else
            {
                SpotAdvice(trouble, keyA, "named", Spot(first, false), true);
                SpotAdvice(trouble, keyB, "named", Spot(second, false), true);
            }
        }

        more.Offer(trouble, true);

        // Holds the habit whose fix the text gives. The keeps and launch blocks check it so that a
        // second fix is not added.
        string? fixFor = null;

        // Tells how the habits got worse: a swing of the entry if there is one, otherwise the
        // first worsening cause.
        var habit = new Block(2);
        if (swingSlow)
        {
            habit.Say("entry-swing-slow",
                $"You've stopped arriving too fast, but now you slow too much instead. You've gone a little too far the other way.");
            if (!accident)
                BehaviourFix(habit, Said("entry-too-slow"));
        }
        else if (swingFast)
        {
            habit.Say("entry-swing-fast",
                $"You're carrying more speed in, but now you arrive too fast in more corners. You've gone a little too far.");
            if (!accident)
                BehaviourFix(habit, Said("entry-too-fast"));
        }
        else if (worsening.Count > 0)
        {
            var item = worsening[0];
            // Over several runs, an earlier level below 0.05 gives "from none to 2 a run".
            var step = Up(item.Before, item.Now);
            switch (Said(item.Id))
            {
                case "entry-too-fast":
                    habit.Say("worse-too-fast", $"You're arriving too fast in more corners, up {step}.");
                    break;
                case "brake-locked":
                    habit.Say("worse-brake-locked", $"You're locking the wheels braking for more corners, up {step}.");
                    break;
                case "entry-too-slow":
                    habit.Say("worse-too-slow", $"You're slowing too much in more corners, up {step}.");
                    break;
                case "power-too-hard":
                    habit.Say("worse-too-hard", $"You're too hard on the power out of more corners, up {step}.");
                    break;
                case SpinId:
                    habit.Say("worse-too-hard-spin",
                        $"Your wheels are spinning more than usual out of more corners, up {step}.");
                    break;
                case "power-late":
                    habit.Say("worse-late", $"You're late back on the power in more corners, up {step}.");
                    break;
                default:
                    habit.Say("worse-coasting",
                        $"You're coasting between the pedals in more corners, up {step}.");
                    break;
            }

            // The fix is added before the block is offered. If the block is then dropped for room,
            // the fix goes with it and fixFor stays null.
            if (!accident)
                BehaviourFix(habit, Said(item.Id));
        }

        // The cause the habit block is about, for the focus line below.
        var habitCause = swingSlow ? "entry-too-slow"
            : swingFast ? "entry-too-fast"
            : worsening.FirstOrDefault()?.Id;
        // fixFor is set only when this block is in the text and carries a fix, which needs both
        // habitSaid and no accident.
        var habitSaid = more.Offer(habit);
        if (habitSaid && !accident)
            fixFor = habitCause;

        // A habit that recurs across the window whether or not it got worse. KeepsRuns is the
        // number of runs it showed in.
        var keeps = new Block(5);
        var keepsCause = f.KeepsCause;
        if (keepsCause is not null)
        {
            keeps.Say("keeps-coming-up",
                $"One habit keeps coming back: {HabitWords(Said(keepsCause))}. It has shown in {f.KeepsRuns} of your last {f.Runs} runs here.");
            // The keeps block gives a fix only when the habit block gave none and the road is not
            // the priority.
            if (fixFor is null && !accident)
                BehaviourFix(keeps, Said(keepsCause));
        }

        // keepsSaid also stops the launch block from adding a fix of its own.
        var keepsSaid = more.Offer(keeps);

        // A worse launch takes precedence over a recurring launch verdict, so only one of the two
        // is said.
        var launchWorse = f.Worse.FirstOrDefault(i => i.Kind == "launch");
        var launch = new Block(3);
        if (launchWorse is not null)
        {
            if (pair)
                launch.Say("worse-launch",
                    $"You lost more time off the line this time: {Sec(launchWorse.Now)}, against {Sec(launchWorse.Before)} last time.");
            else
                launch.Say("worse-launch",
                    $"You're losing more time off the line: {Sec(launchWorse.Before)} a run before, {Sec(launchWorse.Now)} now.");
        }
        else if (f.KeepsLaunch is { } keepsLaunch)
        {
            launch.Say("keeps-launch",
                $"Your launches keep showing {LaunchCoach.VerdictWords(keepsLaunch)}: {f.KeepsLaunchRuns} of your last {f.Runs} runs here.");
        }

        // The launch fix is last in the chain. It needs no habit fix, the keeps block left out of
        // the text and no accident, so of the habit, keeps and launch blocks only one can carry a
        // fix into the text.
        if ((launchWorse is not null || f.KeepsLaunch is not null) && fixFor is null && !keepsSaid && !accident)
        {
            // This run's verdict is preferred over the recurring one. A null result leaves the
            // block without a fix sentence.
            var launchFix = LaunchCoach.TryOf(f.LaunchVerdict ?? f.KeepsLaunch ?? "", null, "", units);
            if (launchFix is not null)
                launch.Say("fix-launch", $"{launchFix}");
        }

        var launchSaid = more.Offer(launch);

        // When there is an accident the corners are still named, but the Telemetry advice is left
        // out.
        var slower = new Block(4);
        if (cornersSlower.Count == 1)
        {
            var item = cornersSlower[0];
            var lost = Sec(Math.Abs(item.Now - item.Before));
            if (pair)
                slower.Say("corner-slower",
                    $"{At(item)} was about {lost} slower this time.");
            else
                slower.Say("corner-slower",
                    $"{At(item)} has got about {lost} slower.");
            if (!accident)
                slower.Say("corner-slower",
                    $"Open it in Telemetry and check where you braked and when you got back on the power.");
        }
        else if (cornersSlower.Count >= 2)
        {
            slower.Say("corners-slower", $"{At(cornersSlower[0])} and {At(cornersSlower[1])} have both got slower.");
            if (cornersSlower.Count >= 3)
                slower.Say("corners-slower", $"So has {At(cornersSlower[2])}.");
            if (!accident)
                slower.Say("corners-slower",
                    $"Open them in Telemetry and check where you braked and when you got back on the power.");
        }

        var slowerSaid = more.Offer(slower);

        // When the entry swung, the habit block did not name the first growing habit, so it is named here.
        var worseAlso = worsening.Skip(swingSlow || swingFast ? 0 : 1).ToList();
        // At most two more habits are named here. When there is an accident, the "leave it for
        // now" ending is dropped, because the road-first line offered next says the same thing.
        var growing = new Block(3);
        if (worseAlso.Count == 1 && accident)
            growing.Say("worse-also",
                $"One more habit is growing: {HabitWords(Said(worseAlso[0].Id))}.");
        else if (worseAlso.Count == 1)
            growing.Say("worse-also",
                $"One more habit is growing: {HabitWords(Said(worseAlso[0].Id))}. Leave it for now.");
        else if (worseAlso.Count >= 2 && accident)
            growing.Say("worse-also",
                $"Two more habits are growing: {HabitWords(Said(worseAlso[0].Id))} and {HabitWords(Said(worseAlso[1].Id))}.");
        else if (worseAlso.Count >= 2)
            growing.Say("worse-also",
                $"Two more habits are growing: {HabitWords(Said(worseAlso[0].Id))} and {HabitWords(Said(worseAlso[1].Id))}. Leave them for now.");

        var growingSaid = more.Offer(growing);

        // Order 9 keeps this block last in its paragraph. The first case follows blocks that were
        // named while the road comes first. The other two cases cover blocks that were dropped for
        // room.
        var deferred = new Block(9);
        if (accident && (habitSaid || keepsSaid || slowerSaid || growingSaid))
            deferred.Say("road-first", $"That can wait until you're getting through clean.");
        else if (accident && more.Dropped)
            deferred.Say("road-first", $"The rest can wait until you're getting through clean.");
        else if (more.Dropped)
            deferred.Say("rest-can-wait", $"The rest can wait: one thing at a time.");

        // Forced in, so it appears even when the paragraph is already full.
        more.Offer(deferred, true);

        // The focus line is chosen by priority and is never budgeted. Trouble spots come first,
        // then incidents, an unfinished run, incidents still left after progress, a habit, and
        // finally smaller matters.
        var focus = new Block(0);

        // Taken from the habit block's cause even when that block was dropped for room, and
        // otherwise from the recurring habit.
        var focusCause = habitCause ?? f.KeepsCause;

        if (f.Trouble.Count == 1)
        {
            focus.Say("next-spots", $"Make {Spot(f.Trouble[0], false)} your only job. Get through it clean, even if it feels slow.");
        }
        else if (f.Trouble.Count >= 2)
        {
            focus.Say("next-spots",
                $"Make {Spot(f.Trouble[0], false)} and {Spot(f.Trouble[1], false)} your only job. Get through both clean, even if it feels slow.");
        }
        else if (worse || stillHavingIncidents)
            focus.Say("next-clean", $"Drive at nine tenths and aim for no incidents at all.");
        else if (!f.Finished && f.TimeChange is null)
            focus.Say("next-finish", $"Get to the finish. A finished run gives you a time to build on.");
        else if (better && incidentsNow >= 1)
            focus.Say("next-fewer", $"Take one more incident out, and don't worry about the time.");
        else if (focusCause is not null)
            focus.Say("next-habit", $"Think about {FocusWords(Said(focusCause))}, and nothing else.");
        else
        {
            // A launch or slow-corner focus needs its block to have reached the text, so the focus
            // does not point at something the paragraphs left out.
            if (launchSaid && (launchWorse is not null || f.KeepsLaunch is not null))
                focus.Say("next-launch", $"Get your launch right first, the way you did in your best starts.");
            else if (cornersSlower.Count > 0 && slowerSaid)
                focus.Say("next-corner", $"Work on {At(cornersSlower[0])} first, before anything else.");
            else if (oddIncident || (better && incidentsNow >= 0.05))
                focus.Say("next-clean-run", $"Aim for a clean run, start to finish.");
            else if (f.TimeChange == "slower")
                focus.Say("next-smooth", $"Drive it smooth and unhurried, and see where the time comes back.");
            else if (f.Better.Count > 0 || timeOrClean)
                focus.Say("next-same", $"Drive it the same way again. Don't chase the time, let it come.");
            else
                focus.Say("next-one-corner", $"Pick one corner and work on only that.");
        }

        // A paragraph with no kept blocks is left out, so the result can hold zero, one or two
        // paragraphs.
        var paragraphs = new List<IReadOnlyList<CoachPart>>();
        foreach (var paragraph in new[] { what, more })
            if (paragraph.Blocks.Any())
                paragraphs.Add(paragraph.Parts());

        // Points come only from kept blocks, in rendered order within each paragraph, with the
        // focus points last. Blocks dropped for room leave no points.
        var points = what.Blocks.Concat(more.Blocks).Append(focus).SelectMany(b => b.Points).ToList();
        return new TrendCoaching(paragraphs, focus.Parts, points);

        string Distance(double metres) => Units.WriteDistance(metres, units, 2);

        // A corner item as a place in the text, named from the stage's zones when it is one of them.
        Place At(TrendItem item)
        {
            // The item Id is compared with the zone index written in invariant digits, so an Id of
            // "12" matches the zone whose Index is 12. Without a match the item's spoken name is
            // used, with no distance.
            var zone = f.Zones.FirstOrDefault(z => z.Index.ToString(CultureInfo.InvariantCulture) == item.Id);
            var name = zone?.Name ?? item.SpokenName;
            // A null stretch becomes 0 to 0 metres. The part is still built with metres, so it is
            // kept apart from the plain text around it.
            return new Place(zone is not null ? name + " at " + Distance(zone.ApexMetres) : name,
                item.FromMetres ?? 0, item.ToMetres ?? 0);
        }

        // A trouble spot as a place; the distance tells two spots of the same name apart.
        Place Spot(TroubleSpot s, bool withKm)
            => new(withKm || sameName ? s.Zone.Name + " at " + Distance(s.Zone.ApexMetres) : s.Zone.Name,
                s.Zone.StartMetres, s.Zone.EndMetres);

        // Example over several runs: Down(3, 1.5) gives "from 3 a run to 1.5". With two runs it
        // gives "from 3 to 1.5".
        string Down(double from, double to)
            => pair ? "from " + Count(from) + " to " + Count(to) : "from " + Count(from) + " a run to " + Count(to);

        string Up(double from, double to)
        {
            if (pair)
                return "from " + Count(from) + " to " + Count(to);
            // Over several runs, a start below 0.05 reads "from none to 2 a run" rather than "from
            // none a run".
            return from < 0.05
                ? "from none to " + Count(to) + " a run"
                : "from " + Count(from) + " a run to " + Count(to);
        }

        // Applied to each cause before it is looked up in a word table, so slip evidence changes
        // the wording and the point key together.
        string Said(string cause) => cause == "power-too-hard" && spin ? SpinId : cause;

        // Only the two entry causes are filtered out of improving and worsening, and only when a
        // swing was found.
        bool IsSwingOf(TrendItem i) => (swingSlow || swingFast) && i.Id is "entry-too-fast" or "entry-too-slow";
    }

    // A cause's fix, as its point key and its words.
    public static (string Id, string Words) Fix(string cause, bool spin = false)
    {
        // Makes the same spin swap as Said inside Write, for callers that pass the evidence as a
        // flag.
        var said = cause == "power-too-hard" && spin ? SpinId : cause;
        return (FixId(said), FixWords(said));
    }

    /// <summary>
    /// Returns the HabitWords phrase after the same spin swap, for use outside Write.
    /// </summary>
    public static string HabitPhrase(string cause, bool spin = false)
        => HabitWords(cause == "power-too-hard" && spin ? SpinId : cause);

    /// <summary>
    /// Any cause not listed falls to the coasting key. FixWords, HabitWords and FocusWords share
    /// that fallback, so an unrecognised cause is treated as coasting in all of them alike.
    /// </summary>
    private static string FixId(string said) => said switch
    {
        "entry-too-fast" => "fix-too-fast",
        "brake-locked" => "fix-brake-locked",
        "entry-too-slow" => "fix-too-slow",
        "power-too-hard" => "fix-too-hard",
        SpinId => "fix-too-hard-spin",
        "power-late" => "fix-late",
        _ => "fix-coasting",
    };

    private static string FixWords(string said) => said switch
    {
        "entry-too-fast" => $"Brake a little earlier and softer, so you're back on the throttle by the middle of the corner.",
        "brake-locked" => $"Brake hard, but ease off a touch before the wheels lock and before you turn in.",
        "entry-too-slow" => $"Brake at the same place, but press the pedal a little less.",
        "power-too-hard" => $"Feed the throttle in over about a second as you straighten the wheel.",
        SpinId => $"Squeeze the throttle on over the first second out of the bend.",
        "power-late" => $"Once the car is turned and you can see the exit, start squeezing the throttle.",
        _ => $"Brake a touch later, so the brake carries you to where you pick up the throttle.",
    };

    // The advice for a trouble spot: its shared lead-up when it has one, else the corner's grade.
    private static string AdviceKey(TroubleSpot s)
    {
        // A lead-up group name from LeadUpGroup, such as "speed", gives "spot-speed". Any value
        // without a matching case in SpotAdvice reaches its default wording.
        if (s.LeadUp is not null)
            return $"spot-{s.LeadUp}";
        // Severity is a text grade: "hairpin", or "1" to "6", where 1 to 3 count as tight, 4 as
        // medium and 5 or 6 as fast. Any other value is ungraded.
        var grade = s.Zone.Severity;
        return grade switch
        {
            "hairpin" => "spot-hairpin",
            "1" or "2" or "3" => "spot-tight",
            "4" => "spot-medium",
            "5" or "6" => "spot-fast",
            _ => "spot-any",
        };
    }

    /// <summary>
    /// Says the advice sentence and, when fix is true, a follow-up sentence. scope chooses "one",
    /// "both" or a named spot, and named is used only in the last case. Write always passes fix as
    /// true.
    /// </summary>
    private static void SpotAdvice(Block p, string key, string scope, Place? named, bool fix)
    {
        // Where it happened: "there" for one spot, "at both" for two, or the named spot.
        FormattableString At(FormattableString rest) => scope switch
        {
            "one" => FormattableStringFactory.Create("There {0}", rest.ToString(CultureInfo.InvariantCulture)),
            "both" => FormattableStringFactory.Create("At both {0}", rest.ToString(CultureInfo.InvariantCulture)),
            _ => FormattableStringFactory.Create("At {0} {1}", named!, rest.ToString(CultureInfo.InvariantCulture)),
        };
        // Lead-up keys open their first sentence with the shared scope prefix through At. Grade
        // keys carry their own wording for each scope. The default serves "spot-any" and any
        // unknown key, has no follow-up, and always records its point as "spot-any".
        switch (key)
        {
            // At rebuilds the sentence so that a named Place stays an argument and becomes a
            // located part, while the rest is flattened to plain text first.
            case "spot-speed":
                p.Say(key, At($"you keep arriving too fast."));
                if (!fix) break;
                p.Say(key,
                    $"Brake a car length earlier and get your slowing done before you turn.");
                break;
            case "spot-rear":
                p.Say(key, At($"the rear comes round while you brake and turn together."));
                if (!fix) break;
                p.Say(key, $"Do most of your braking in a straight line.");
                break;
            case "spot-power":
                p.Say(key, At($"it goes wrong on the way out, as you get on the power."));
                if (!fix) break;
                p.Say(key, $"Wait until you can see the exit, then squeeze the throttle on.");
                break;
            case "spot-line":
                p.Say(key,
                    At($"your speed and braking look normal, so it is likely your line."));
                if (!fix) break;
                p.Say(key, $"Leave more room on the inside and at the edge of the road.");
                break;
            case "spot-half-spin":
                p.Say(key, At($"the car gets too far sideways and you have to gather it up."));
                if (!fix) break;
                p.Say(key, $"Turn in more gently and wait longer for the throttle.");
                break;
            case "spot-hairpin":
                // Grade advice does not go through At, so each scope has its own sentence. The
                // named form passes the Place, so it still becomes a located part.
                if (scope == "one")
                    p.Say(key, $"It is a hairpin, so put the exit first.");
                else if (scope == "both")
                    p.Say(key, $"When you work on hairpins, put the exit first.");
                else
                    p.Say(key, $"At {named} put the exit first.");
                if (!fix) break;
                p.Say(key,
                    $"Slow down just enough to turn smoothly and stay on the road.");
                break;
            case "spot-tight":
                if (scope == "one")
                    p.Say(key, $"It is a tight corner, and tight corners punish a late brake.");
                else if (scope == "both")
                    p.Say(key, $"Both are tight, and tight corners punish a late brake.");
                else
                    p.Say(key, $"{named} is tight, and tight corners punish a late brake.");
                if (!fix) break;
                p.Say(key,
                    $"Get your slowing done early, then use the throttle to pull the car out.");
                break;
            case "spot-medium":
                if (scope == "one")
                    p.Say(key, $"Give yourself more room on the way in there.");
                else if (scope == "both")
                    p.Say(key, $"Give yourself more room on the way in at both.");
                else
                    p.Say(key, $"At {named} give yourself more room on the way in.");
                if (!fix) break;
                p.Say(key, $"The speed comes back once you get through clean every time.");
                break;
            case "spot-fast":
                if (scope == "one")
                    p.Say(key, $"It is a fast corner, where a small mistake goes a long way.");
                else if (scope == "both")
                    p.Say(key, $"Both are fast corners, where a small mistake goes a long way.");
                else
                    p.Say(key,
                        $"{named} is fast, and a small mistake there goes a long way.");
                if (!fix) break;
                p.Say(key, $"Lift a little earlier and keep the car settled.");
                break;
            default:
                if (scope == "one")
                    p.Say("spot-any", $"Take some speed off there until you get through clean every time.");
                else if (scope == "both")
                    p.Say("spot-any",
                        $"Take some speed off at both until you get through clean every time.");
                else
                    p.Say("spot-any", $"At {named} take some speed off until you get through clean every time.");
                break;
        }
    }

    /// <summary>
    /// Gerund phrases that follow a colon in the keeps, better-also and worse-also lines.
    /// HabitPhrase returns them too.
    /// </summary>
    private static string HabitWords(string cause) => cause switch
    {
        "entry-too-fast" => "arriving too fast",
        "brake-locked" => "locking the wheels under braking",
        "entry-too-slow" => "slowing too much",
        "power-too-hard" => "being too hard on the power",
        SpinId => "spinning the wheels on the way out",
        "power-late" => "getting back on the power late",
        _ => "coasting between the pedals",
    };

    // A verb phrase, for "Think about ___" in the focus line.
    private static string FocusWords(string cause) => cause switch
    {
        "entry-too-fast" => "braking a little earlier",
        "brake-locked" => "easing off the brake before the wheels lock",
        "entry-too-slow" => "carrying more speed in",
        "power-too-hard" => "squeezing the throttle on",
        SpinId => "squeezing the throttle on over the first second",
        "power-late" => "getting back on the power sooner",
        _ => "going straight from the brake to the throttle",
    };

    // How many of the runs a place had an incident in.
    private static string InRuns(int k, int n)
        => k < n ? $"in {k} of your last {n} runs" : n == 2 ? "in both of these runs" : $"in all {n} of these runs";

    // "incidents a run" over several runs, or "incidents this time" against last run.
    private static string PerRun(double v, bool pair)
    {
        // Singular only when the count reads exactly "1". Both "1.5" and "none" take the plural.
        var count = Count(v);
        var word = count == "1" ? "incident" : "incidents";
        return pair ? $"{count} {word} this time" : $"{count} {word} a run";
    }

    /// <summary>
    /// Below 0.05 reads "none", and a value within 0.05 of a whole number is rounded to it. Any
    /// other value is written with one decimal. Examples: 2.02 gives "2", 1.5 gives "1.5" and 0.04
    /// gives "none".
    /// </summary>
    private static string Count(double v)
        => v < 0.05 ? "none"
           : Math.Abs(v - Math.Round(v)) >= 0.05 ? v.ToString("0.0", CultureInfo.InvariantCulture)
           : Math.Round(v).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture keeps the decimal point the same whatever the user's locale. Example: 1.26
    /// gives "1.3 s".
    /// </summary>
    private static string Sec(double s) => $"{s.ToString("0.0", CultureInfo.InvariantCulture)} s";

    // Every point key Write can say, with when it is said.
    public static readonly IReadOnlyList<(string Key, string Meaning)> Catalogue = new[]
    {
        ("time-best", $"This run is the quickest finished run in the window."),
        ("time-quicker", $"Times are quicker than before, past the margin."),
        ("time-slower", $"Times are slower than before, past the margin."),
        ("time-steady", $"Times are within the margin."),
        ("time-not-finished", $"No times to compare, and this run did not finish."),
        ("time-too-few", $"No times to compare: too few finished runs."),
        ("slower-but-cleaner", $"Times are slower, and incidents are down."),
        ("slower-from-incidents", $"Times are slower, and incidents are up."),
        ("slower-no-reason", $"Times are slower, and nothing else got worse."),
        ("quicker-but-incidents", $"Times are quicker or a best, and incidents are up."),
        ("incidents-gone", $"Incidents are down, to none."),
        ("incidents-fewer", $"Incidents are down, but not to none."),
        ("incidents-more", $"Incidents are up."),
        ("incidents-new", $"Incidents are up from none."),
        ("incidents-still", $"Incidents have not changed: one a run or more."),
        ("incidents-odd", $"Incidents have not changed: fewer than one a run."),
        ("incidents-clean", $"Incidents have not changed: none."),
        ("entry-swing-slow", $"Arriving too fast is down and slowing too much is up."),
        ("entry-swing-fast", $"Slowing too much is down and arriving too fast is up."),
        ("better-too-fast", $"Arriving too fast shows in fewer corners."),
        ("better-brake-locked", $"Locking the brakes shows in fewer corners."),
        ("better-too-slow", $"Slowing too much shows in fewer corners."),
        ("better-too-hard", $"Too hard on the power shows in fewer corners."),
        ("better-too-hard-spin", $"Too hard on the power shows in fewer corners, and wheel slip showed it in most of them."),
        ("better-late", $"Late back on the power shows in fewer corners."),
        ("better-coasting", $"Coasting between the pedals shows in fewer corners."),
        ("worse-too-fast", $"Arriving too fast shows in more corners."),
        ("worse-brake-locked", $"Locking the brakes shows in more corners."),
        ("worse-too-slow", $"Slowing too much shows in more corners."),
        ("worse-too-hard", $"Too hard on the power shows in more corners."),
        ("worse-too-hard-spin", $"Too hard on the power shows in more corners, and wheel slip showed it in most of them."),
        ("worse-late", $"Late back on the power shows in more corners."),
        ("worse-coasting", $"Coasting between the pedals shows in more corners."),
        ("better-also", $"More than one habit shows in fewer corners: the others are named."),
        ("worse-also", $"More than one habit shows in more corners: the others are named and left for later."),
        ("fix-too-fast", $"The fix for arriving too fast. A fix is given for one habit only."),
        ("fix-brake-locked", $"The fix for locking the brakes."),
        ("fix-too-slow", $"The fix for slowing too much."),
        ("fix-too-hard", $"The fix for too hard on the power."),
        ("fix-too-hard-spin", $"The fix for too hard on the power when wheel slip showed it in most of its corners."),
        ("fix-late", $"The fix for late back on the power."),
        ("fix-coasting", $"The fix for coasting between the pedals."),
        ("corner-quicker", $"One corner is quicker on clean passes."),
        ("corners-quicker", $"Two or three corners are quicker on clean passes."),
        ("corner-slower", $"One corner is slower on clean passes."),
        ("corners-slower", $"Two or three corners are slower on clean passes."),
        ("trouble-one", $"One corner has had an incident in several runs."),
        ("trouble-two", $"Two corners have had an incident in several runs."),
        ("spot-speed", $"Most incidents at the spot began with not braking, or braking too late."),
        ("spot-rear", $"Most incidents at the spot began with the rear coming round under braking."),
        ("spot-power", $"Most incidents at the spot came on the way out, on the power."),
        ("spot-line", $"Most incidents at the spot came with normal speed, braking and slide."),
        ("spot-half-spin", $"Most incidents at the spot were half-spins."),
        ("spot-hairpin", $"The incidents share no lead-up, and the spot is a hairpin."),
        ("spot-tight", $"The incidents share no lead-up, and the spot is a grade 1, 2 or 3 corner."),
        ("spot-medium", $"The incidents share no lead-up, and the spot is a grade 4 corner."),
        ("spot-fast", $"The incidents share no lead-up, and the spot is a grade 5 or 6 corner."),
        ("spot-any", $"The incidents share no lead-up, and the spot has no grade (or two spots of different kinds)."),
        ("keeps-coming-up", $"A habit in this run was also a habit in half or more of the earlier runs."),
        ("better-launch", $"Launch time lost against the best start is down by 0.1 s or more."),
        ("worse-launch", $"Launch time lost against the best start is up by 0.1 s or more."),
        ("fix-launch", $"The fix for this run's launch verdict, when the launch is what needs work."),
        ("keeps-launch", $"The same launch verdict in half or more of the window's runs, and no habit keeps coming up."),
        ("road-first", $"Staying on the road comes first (a trouble spot, or incidents up or still one a run or more) and something else needs work too: it is named without its fix and left for later."),
        ("rest-can-wait", $"More needs work than fits: the most important is said, and the rest is left to the list."),
        ("no-change", $"Nothing is better or worse, and times have not moved."),
        ("steady-base", $"Nothing changed, no incidents and no trouble spots."),
        ("next-spots", $"There is a trouble spot."),
        ("next-clean", $"Incidents are up, or still one a run or more."),
        ("next-finish", $"This run did not finish and there are no times to compare."),
        ("next-fewer", $"Incidents are down, but still one a run or more."),
        ("next-habit", $"A cause shows in more corners, the entry has swung, or a habit keeps coming up."),
        ("next-launch", $"Launch time lost is up, or a launch verdict keeps coming up, and no habit needs work."),
        ("next-corner", $"A corner is slower."),
        ("next-clean-run", $"Fewer than one incident a run, but not none."),
        ("next-smooth", $"Times are slower and nothing explains it."),
        ("next-same", $"Something is better and nothing needs work."),
        ("next-one-corner", $"Nothing has changed."),
    };

    /// <summary>
    /// Matches cause items by their raw Id before any spin swap, so "power-too-hard" is found
    /// whatever the evidence was.
    /// </summary>
    private static bool Has(IReadOnlyList<TrendItem> list, string cause)
        => list.Any(i => i.Kind == "cause" && i.Id == cause);

    // The fix for a cause, said as its own sentence in the block.
    private static void BehaviourFix(Block p, string cause) =>
        p.Say(FixId(cause), $"{FixWords(cause)}");

    // A place in the text, with the stretch of the stage it covers.
    private sealed record Place(string Text, double From, double To);

    // A group of sentences that is kept together; never split between paragraphs.
    private sealed class Block
    {
        /// <summary>
        /// The sort key used when the paragraph is rendered. OrderBy is stable, so blocks of equal
        /// order keep the order they were offered in.
        /// </summary>
        public readonly int Order;
        /// <summary>
        /// Text pieces in reading order. A piece with metres marks a place, and a piece without is
        /// plain text. Consecutive plain pieces are kept merged by Add.
        /// </summary>
        public readonly List<CoachPart> Parts = new();
        /// <summary>
        /// Holds one entry per Say call, so a block can hold several points under the same key.
        /// </summary>
        public readonly List<CoachPoint> Points = new();

        public Block(int order)
        {
            Order = order;
        }

        /// <summary>
        /// Counted from the finished text of each Say rather than from the number of calls. Para
        /// uses it both for the budget and to recognise an empty block.
        /// </summary>
        public int Sentences { get; private set; }

        // One sentence: a place argument becomes a part of its own with its range, anything else is text.
        public void Say(string point, FormattableString sentence)
        {
            // A space separates sentences within a block. Blocks themselves are separated by
            // Para.Parts.
            if (Parts.Count > 0)
                Add(" ");
            var values = sentence.GetArguments();
            // Splitting with a capturing group keeps the "{n}" tokens in the result, interleaved
            // with the literal text. For "At {0} keep it", the chunks are "At ", "{0}" and " keep
            // it". Empty chunks appear at the ends when a token opens or closes the format.
            foreach (var chunk in Regex.Split(sentence.Format, @"(\{\d+\})"))
            {
                if (chunk.Length == 0)
                    continue;
                // A token is recognised by its opening brace and the digits inside it. The parsed
                // number indexes the sentence's arguments.
                if (chunk[0] == '{' && int.TryParse(chunk.AsSpan(1, chunk.Length - 2), out var index))
                {
                    // A Place becomes a part of its own with its range. Any other argument is
                    // written in invariant culture and merged into the plain text around it, and a
                    // null adds nothing.
                    if (values[index] is Place place)
                        Parts.Add(new CoachPart(place.Text, place.From, place.To));
                    else
                        Add(Convert.ToString(values[index], CultureInfo.InvariantCulture) ?? "");
                }
                else
                {
                    Add(chunk);
                }
            }

            // A place fills its slot as plain text in the point.
            string said = string.Format(CultureInfo.InvariantCulture, sentence.Format,
                values.Select(v => v is Place p ? p.Text : v).ToArray());
            Points.Add(new CoachPoint(point, said));
            // A sentence ends at ".", "!" or "?" followed by whitespace or the end of the text, so
            // a decimal like "1.2 s" is not counted. Example: "Slower but cleaner is the right
            // order. The speed comes back once the car stays on the road." counts 2.
            Sentences += Regex.Matches(said, @"[.!?](\s|$)").Count;
        }

        // Plain text, joined to the part before it when that is plain text too.
        private void Add(string text)
        {
            // Only the last part is checked. Text after a located place therefore starts a new
            // part rather than joining the place.
            if (Parts.Count > 0 && Parts[^1].FromMetres is null)
                Parts[^1] = new CoachPart(Parts[^1].Text + text, null, null);
            else
                Parts.Add(new CoachPart(text, null, null));
        }
    }

    // One paragraph: its blocks in their order, dropping a block that would take it past the most
    // sentences.
    private sealed class Para
    {
        /// <summary>
        /// The paragraph's sentence budget.
        /// </summary>
        private int most;
        private readonly List<Block> _kept = new();
        /// <summary>
        /// Sentences in all kept blocks, forced ones included.
        /// </summary>
        private int _sentences;

        public Para(int most)
        {
            this.most = most;
        }
        /// <summary>
        /// Set once any optional block is turned away for room. Write reads it on the second
        /// paragraph to decide whether to add a "can wait" line.
        /// </summary>
        public bool Dropped { get; private set; }

        // True when the block is in the text: had something to say, and fitted.
        public bool Offer(Block block, bool always = false)
        {
            // An empty block says nothing and is not part of the text.
            if (block.Sentences == 0)
                return false;
            // Example for the first paragraph: a three-sentence slower time and a two-sentence
            // incidents-fewer block are forced in, using 5 of 7. A one-sentence fading block fits
            // at 6 and a one-sentence launch block at 7. A two-sentence quicker-corner block would
            // reach 9, so it is dropped.
            if (!always && _sentences + block.Sentences > most)
            {
                Dropped = true;
                return false;
            }

            _kept.Add(block);
            _sentences += block.Sentences;
            return true;
        }

        /// <summary>
        /// Blocks come out in rendered order, not offer order. Ties keep their offer order.
        /// </summary>
        public IEnumerable<Block> Blocks => _kept.OrderBy(b => b.Order);

        public List<CoachPart> Parts()
        {
            var all = new List<CoachPart>();
            foreach (var b in Blocks)
            {
                // A single space joins consecutive blocks. The merge pass below folds it into the
                // plain text around it.
                if (all.Count > 0)
                    all.Add(new CoachPart(" ", null, null));
                all.AddRange(b.Parts);
            }

            // Neighbouring plain-text parts are joined into one.
            var joined = new List<CoachPart>();
            // Located parts are never merged, so each place keeps its own range.
            foreach (var part in all)
                if (joined.Count > 0 && part.FromMetres is null && joined[^1].FromMetres is null)
                    joined[^1] = new CoachPart(joined[^1].Text + part.Text, null, null);
                else
                    joined.Add(part);
            return joined;
        }
    }
}
