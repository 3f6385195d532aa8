/*
 * Builds a pre-stage briefing from a driver's earlier runs on the same stage and car. Write turns
 * BriefingFacts into display lines plus a short spoken sentence, or a single first-time line when
 * there are no runs. ComparableRuns and LaunchTry prepare some of those facts. BriefingGate
 * watches live state and starts a background build when the car sits at the start of a stage. It
 * exposes the result only when that build is still current and has not been dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalriTix.Core.Speech;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public sealed record StageBriefing(
    string Game,
    string StageKey,
    string Title,
    string Car,
    IReadOnlyList<BriefingLine> Lines,
    string Spoken);

public sealed record BriefingFacts(
    string Game,
    string StageKey,
    string Title,
    string Car,
    int Runs,
    double? Best,
    double? TheoreticalBest,
    string LaunchTry,
    string Remember,
    IReadOnlyList<TrendSpot> Spots);

public static class Briefing
{
    public const int MaxSpots = 2;

    public const int SpokenWords = 25;

    public const string FirstTime = "First time on this stage in this car.";

    public static List<RunMeta> ComparableRuns(
        IEnumerable<RunMeta> all, string game, string stageKey, string car, AttemptIndex attempts)
    {
        // A placeholder RunMeta with an empty Id stands for the stage being briefed; the matches
        // are then narrowed to recorded runs from the same game.
        var view = new RunMeta { Id = "", Game = game, StageKey = stageKey, Car = car, Source = "recorded" };
        return StageTrend.SameStageRuns(all, view, attempts)
            .Where(m => m.Source == "recorded" && m.Game == game).ToList();
    }

    /// <summary>
    /// Launch advice is offered only when the reading counts, Lost is at least 0.05, and the
    /// verdict is neither "about-right" nor "not-enough-starts"; otherwise null, so Write adds no
    /// start line.
    /// </summary>
    public static string? LaunchTry(LaunchReading? launch)
        => launch is { Counts: true, Lost: >= 0.05, Verdict: not "about-right" and not "not-enough-starts" }
            ? launch.Try
            : null;

    public static StageBriefing Write(BriefingFacts f)
    {
        if (f.Runs <= 0)
        {
            return new StageBriefing(f.Game, f.StageKey, f.Title, f.Car, new[]
            {
                new BriefingLine("first", null, FirstTime)
            }, SpokenText.Say(FirstTime));
        }

        var lines = new List<BriefingLine>
        {
            new("driven", null, f.Runs == 1 ? "Driven once here." : $"Driven {f.Runs} times here.")
        };
        lines.Add(new BriefingLine("best", null,
            f.Best is { } b ? $"Your best: {Time(b)}." : "No finished run here yet."));

        // The sections line needs a real gain after rounding to tenths: a best of 83.24 and a
        // theoretical 83.21 both print as 1:23.2, so the line is skipped.
        if (f.Best is { } best && f.TheoreticalBest is { } theo
            && theo < best && Time(theo) != Time(best))
            lines.Add(new BriefingLine("sections", null,
                $"Your best sections add up to {Time(theo)}."));

        if (!string.IsNullOrWhiteSpace(f.LaunchTry))
            lines.Add(new BriefingLine("start", "At the start:", f.LaunchTry.Trim()));
        if (!string.IsNullOrWhiteSpace(f.Remember))
            lines.Add(new BriefingLine("remember", "Remember:", f.Remember.Trim()));

        // At most MaxSpots trend spots are used, and they are joined into one watch line.
        var watch = f.Spots.Take(MaxSpots).Select(Spot).ToList();
        if (watch.Count > 0)
            lines.Add(new BriefingLine("watch", "Watch for:", string.Join(" ", watch)));

        return new StageBriefing(f.Game, f.StageKey, f.Title, f.Car, lines, Spoken(f));
    }

    static string Spot(TrendSpot s)
    {
        var phase = s.Shares switch
        {
            "speed" => "you keep arriving too fast.",
            "rear" => "the rear comes round while you brake and turn together.",
            "power" => "it goes wrong on the way out, as you get on the power.",
            "line" => "your speed and braking look normal, so it is likely your line.",
            "half-spin" => "the car gets too far sideways and you have to gather it up.",
            _ => null
        };
        // An unrecognised Shares value gives only the name and place, with no cause.
        return phase is null ? $"{s.Name} at {s.Where}." : $"{s.Name} at {s.Where}: {phase}";
    }

    static string Spoken(BriefingFacts f)
    {
        var head = f.Best is { } b ? "Your best here is " + SpokenText.Time(b) + "."
            : SpokenText.Say("No finished run here yet.");
        if (string.IsNullOrWhiteSpace(f.Remember)) return head;
        var both = head + " " + SpokenText.Say(f.Remember.Trim());
        // The remember note is spoken only if the combined text stays within SpokenWords words;
        // otherwise only the head is spoken.
        return Words(both) <= SpokenWords ? both : head;
    }

    public static int Words(string text) => text
        .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;

    public static string Time(double seconds)
    {
        // Rounding to tenths before splitting lets the carry reach the minutes: 119.96 becomes
        // 120.0, so the result is "2:00.0" rather than "1:60.0".
        var tenths = Math.Round(seconds * 10, MidpointRounding.AwayFromZero) / 10;
        var minutes = (int)Math.Floor(tenths / 60);
        var rest = tenths - minutes * 60;
        return minutes.ToString(CultureInfo.InvariantCulture) + ":" + rest.ToString("00.0", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Holds at most one briefing for the current game, stage and car, and is guarded by a single lock
/// shared with the background task.
/// </summary>
public sealed class BriefingGate
{
    readonly object _gate = new();
    string _key = "";
    string _savedAtStart;
    System.Threading.CancellationTokenSource? _cancel;
    StageBriefing? _ready;
    bool _shown;
    bool _dropped;
    /// <summary>
    /// Counts how many builds have been started; Reset leaves it unchanged.
    /// </summary>
    int _started;

    public int Started { get { lock (_gate) return _started; } }

    /// <summary>
    /// Returns null until a build has finished with a non-null result.
    /// </summary>
    public StageBriefing? Current { get { lock (_gate) return _shown ? _ready : null; } }

    public void Update(LiveState live, bool enabled,
        Func<LiveState, System.Threading.CancellationToken, StageBriefing?> work)
    {
        System.Threading.CancellationTokenSource cancel;
        lock (_gate)
        {
            if (!enabled) { Reset(); return; }
            if (live.AtStart && live.StageKey.Length > 0 && live.Car.Length > 0)
            {
                var key = $"{live.Game}|{live.StageKey}|{live.Car}";
                // A briefing is rebuilt when the stage or car changes, or when a new run has been
                // saved since the last build started.
                if (key != _key || live.LastSavedRunId != _savedAtStart)
                {
                    Reset();
                    _key = key;
                    _savedAtStart = live.LastSavedRunId;
                    cancel = _cancel = new System.Threading.CancellationTokenSource();
                    ++_started;
                    // The work runs outside the lock using the captured token. Its result is
                    // stored only if that token is still the current one, has not been cancelled,
                    // and the briefing has not been dropped.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        StageBriefing? made = null;
                        // A failing or cancelled build yields null, so nothing is shown.
                        try { made = cancel.IsCancellationRequested ? null : work(live, cancel.Token); }
                        catch (Exception) { made = null; }
                        lock (_gate)
                        {
                            if (!ReferenceEquals(cancel, _cancel) || cancel.IsCancellationRequested || _dropped) return;
                            _ready = made;
                            _shown = made is not null;
                        }
                    });
                }
            }
            else if (_key.Length > 0)
            {
                // Leaving the start before the briefing is ready cancels and drops it. A briefing
                // already shown stays until a new run is saved or recording stops.
                if (!_shown) { _dropped = true; _cancel?.Cancel(); }
                if (live.LastSavedRunId != _savedAtStart || !live.Recording) Reset();
            }
        }
    }

    /// <summary>
    /// Clears the briefing but keeps _savedAtStart and _started.
    /// </summary>
    void Reset()
    {
        _cancel?.Cancel();
        _cancel = null;
        _key = "";
        _ready = null;
        _shown = false;
        _dropped = false;
    }
}
