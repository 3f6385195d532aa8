/*
 * Turns a library of run records into a small summary of counts per game, car and location, and
 * uploads it or removes it on request. Build keeps only runs that pass Counts, groups and ranks
 * them, and can add progress measures and best-time counts when a progress map is passed.
 * Fingerprint serialises a summary with its generation time zeroed, so that two builds of the same
 * data compare equal. ProfileStatsSender owns a persisted state file and a lock-guarded set of
 * flags. Its StepAsync uses the fingerprint to skip unchanged uploads, spaces requests out and
 * reacts to each server answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JalriTix.Core.Analysis;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Online;

/// <summary>
/// Opt-in aggregated profile statistics.
/// This class builds only the small JSON document of counts per game, car and location.
/// </summary>
public static class ProfileStats
{
    /// <summary>
    /// Caps the car and location lists after sorting, so only the top 300 rows by stage count
    /// survive.
    /// </summary>
    public const int MaxRows = 300;
    public const int MaxNameChars = 80;

    public static readonly IReadOnlySet<string> Games = new HashSet<string>(StringComparer.Ordinal)
    {
        "wrc", "acr", "rbr", "dr2"
    };

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    // The four measures sent, in the order they are listed.
    public static readonly string[] Measures = new[] { "clean", "incidents", "time-lost", "starts" };
    /// <summary>
    /// These measures are sent as whole counts with their totals; the others are sent as plain
    /// values with null totals.
    /// </summary>
    static readonly HashSet<string> Counted = new() { "clean", "starts" };

    public static bool Counts(RunMeta m) => m.Source == "recorded" && m.Finished && Games.Contains(m.Game);

    public static ProfileStatsSummary Build(
        IEnumerable<RunMeta> library,
        string appVersion,
        DateTime nowUtc,
        IReadOnlyDictionary<string, ProgressSection>? progress = null)
    {
        // Materialised once because it is walked several times below: cars, locations, distinct
        // stages, first and last dates, and bests.
        var all = library.Where(Counts).ToList();
        var cutoff = nowUtc.AddDays(-30);
        var recent = all.Where(m => m.RecordedUtc >= cutoff).ToList();

        // Runs whose car names differ only in hidden characters or spacing fall into one group,
        // because the key uses the cleaned name. Negative times add nothing to the total.
        var cars = all
            .GroupBy(m => (m.Game, Car: CleanName(m.Car)))
            .Select(g => new ProfileStatsCar(
                g.Key.Game, g.Key.Car, g.Count(), Meters(g), (long)Math.Round(g.Sum(m => Math.Max(0, m.TimeSeconds)))))
            .OrderByDescending(c => c.Stages).ThenByDescending(c => c.Meters).ThenBy(c => c.Game, StringComparer.Ordinal).ThenBy(c => c.Car, StringComparer.Ordinal)
            .Take(MaxRows).ToList();

        var locations = all
            .GroupBy(m => (m.Game, Place: PlaceOf(m)))
            .Select(g => new ProfileStatsLocation(g.Key.Game, g.Key.Place, g.Count()))
            .OrderByDescending(l => l.Stages).ThenBy(l => l.Game, StringComparer.Ordinal).ThenBy(l => l.Location, StringComparer.Ordinal)
            .Take(MaxRows).ToList();

        // The first value is 2 when a progress map is given and 1 otherwise. The progress and
        // bests parts are null in the second case. With no counted runs, the first and last
        // recorded times are null instead of throwing on Min or Max.
        return new ProfileStatsSummary(
            progress is null ? 1 : 2, CleanVersion(appVersion), Millis(nowUtc),
            all.Select(StageOf).Distinct(StringComparer.Ordinal).Count(),
            all.Count == 0 ? null : Millis(all.Min(m => m.RecordedUtc)),
            all.Count == 0 ? null : Millis(all.Max(m => m.RecordedUtc)),
            new ProfileStatsRecent(recent.Count, Meters(recent)),
            cars, locations,
            progress is null ? null : ProgressOf(progress),
            progress is null ? null : Bests(all, nowUtc));
    }

    // The four measures of the Progress page, for the listed games whose section has enough runs to show.
    static List<ProfileStatsProgress> ProgressOf(IReadOnlyDictionary<string, ProgressSection> sections)
        => sections
            .Where(s => Games.Contains(s.Key) && s.Value.TooFew is null)
            .OrderBy(s => s.Key, StringComparer.Ordinal)
            .Select(s =>
            {
                // A measure id may sit in any of the four verdict lists. Joining them lets the
                // lookup below find it regardless of verdict, taking the first match.
                var lines = s.Value.Better.Concat(s.Value.Worse).Concat(s.Value.Steady).Concat(s.Value.TooLittle).ToList();
                // Keeps the order of Measures and drops any measure the section does not have, so
                // a section can report fewer than four.
                var measures = Measures
                    .Select(id => lines.FirstOrDefault(l => l.Id == id))
                    .OfType<ProgressLine>()
                    .Select(l => new ProfileStatsMeasure(l.Id, l.Verdict,
                        Counted.Contains(l.Id) ? l.NowCount : l.Now, Counted.Contains(l.Id) ? l.NowOf : null,
                        Counted.Contains(l.Id) ? l.BeforeCount : l.Before, Counted.Contains(l.Id) ? l.BeforeOf : null))
                    .ToList();
                // The second count is the runs outside the current window, taken as all runs minus
                // the current ones.
                return new ProfileStatsProgress(s.Key, s.Value.NowRuns, s.Value.Runs - s.Value.NowRuns, measures);
            })
            .ToList();

    // Counts the game, stage and car groups, and those of them whose best time was improved on within the last
    // 30 days. An improvement must beat the earlier best by more than 0.0005 s.
    public static ProfileStatsBests Bests(IEnumerable<RunMeta> counted, DateTime nowUtc)
    {
        const double eps = 0.0005;
        var lookback = nowUtc.AddDays(-30);
        var groups = 0;
        var set = 0;

        // Runs without a positive time are left out before grouping, so a group with only such
        // runs is not counted at all.
        foreach (var group in counted.Where(m => m.TimeSeconds > 0).GroupBy(m => (m.Game, Stage: m.StageKey, m.Car)))
        {
            groups++;
            var best = double.PositiveInfinity;
            var recent = false;
            // Sorting by id as well as time keeps the walk stable when two runs share a recorded
            // time.
            foreach (var run in group.OrderBy(m => m.RecordedUtc).ThenBy(m => m.Id, StringComparer.Ordinal))
            {
                // Penalties are added, so a fast run with a large penalty may not count as an
                // improvement.
                var time = run.TimeSeconds + run.PenaltySeconds;
                // Example: with a best of 100.0, a run of 99.9996 is not an improvement, because
                // 99.9996 is not below 99.9995. A run of 99.9 is an improvement.
                if (time < best - eps)
                {
                    // The first run of a group only sets the starting best. An improvement counts
                    // only when it was recorded within the last 30 days. Once set, the flag stays
                    // set even if later runs do not improve.
                    if (!double.IsPositiveInfinity(best) && run.RecordedUtc >= lookback)
                    {
                        recent = true;
                    }
                    best = time;
                }
            }
            if (recent)
            {
                set++;
            }
        }
        return new ProfileStatsBests(groups, set);
    }

    /// <summary>
    /// Non-finite lengths count as 0 and negative ones are raised to 0. Example: lengths 1200.4,
    /// -50 and NaN give a total of 1200.
    /// </summary>
    static long Meters(IEnumerable<RunMeta> runs) => (long)Math.Round(runs.Sum(m => double.IsFinite(m.StageLength) ? Math.Max(0, m.StageLength) : 0));
    /// <summary>
    /// When there is no stage key, a composite key is built from game, location and stage joined by
    /// U+0001, so such stages still count once each in the distinct total.
    /// </summary>
    static string StageOf(RunMeta m) => m.StageKey.Length > 0 ? m.StageKey : $"{m.Game}\u0001{m.Location}\u0001{m.Stage}";
    /// <summary>
    /// Falls back to the cleaned stage name when the cleaned location is empty, so runs without a
    /// location are grouped by stage.
    /// </summary>
    static string PlaceOf(RunMeta m) { var place = CleanName(m.Location); return place.Length > 0 ? place : CleanName(m.Stage); }
    /// <summary>
    /// SpecifyKind relabels the value as UTC without shifting it, so a Local or Unspecified time is
    /// read as if it were already UTC.
    /// </summary>
    static long Millis(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    public static string CleanName(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }

        var cleaned = new StringBuilder(name.Length);
        foreach (var rune in name.EnumerateRunes())
        {
            cleaned.Append(Hidden(rune) ? ' ' : rune.ToString());
        }

        var collapsed = string.Join(' ', cleaned.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var runes = collapsed.EnumerateRunes().ToList();
        // The limit counts runes, not UTF-16 chars, so a cut never splits a surrogate pair.
        // TrimEnd drops a space left at the cut point.
        return runes.Count <= MaxNameChars
            ? collapsed
            : string.Concat(runes.Take(MaxNameChars).Select(r => r.ToString())).TrimEnd();
    }

    static bool Hidden(Rune r)
    {
        var value = r.Value;
        // Lists C0 and C1 controls, DEL, zero-width and direction marks, bidi embeddings,
        // invisible operators and isolates, and the byte-order mark. The category test below also
        // catches other format and separator characters.
        if ((value is >= 0x00 and <= 0x1F) || (value is >= 0x7F and <= 0x9F) ||
            (value is >= 0x200B and <= 0x200F) || (value is >= 0x202A and <= 0x202E) ||
            (value is >= 0x2060 and <= 0x2069) || value == 0xFEFF)
        {
            return true;
        }
        return Rune.GetUnicodeCategory(r) is UnicodeCategory.Control or UnicodeCategory.Format
            or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator;
    }

    static string CleanVersion(string? version)
    {
        // Strips every control and whitespace char, so "1.2 beta" becomes "1.2beta". An empty or
        // null version is reported as "dev", and anything longer than 40 chars is cut.
        var cleaned = new string((version ?? "").Where(c => !char.IsControl(c) && !char.IsWhiteSpace(c)).ToArray());
        if (cleaned.Length == 0)
        {
            cleaned = "dev";
        }

        return cleaned.Length <= 40 ? cleaned : cleaned[..40];
    }

    public static string ToJson(ProfileStatsSummary summary) => JsonSerializer.Serialize(summary, Json);

    public static string Fingerprint(ProfileStatsSummary summary)
        => ToJson(summary with { GeneratedAt = 0 });
}

/// <summary>
/// Persisted to the sender's file. When DeletePending is set, the next step sends a removal request
/// instead of an upload.
/// </summary>
public sealed class ProfileStatsState
{
    public DateTime? LastSentUtc { get; set; }
    public string? LastSentFingerprint { get; set; }
    public bool DeletePending { get; set; }
    public bool Removed { get; set; }
}

public sealed class ProfileStatsSender
{
    public const string FileName = "profile-stats.json";
    public static readonly TimeSpan Spacing = TimeSpan.FromSeconds(10);
    static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Every field below the delegates is read and written only under _gate. The network calls run
    /// outside the lock.
    /// </summary>
    readonly string _path;
    readonly Func<ProfileStatsSummary, CancellationToken, Task<(ProfileStatsAnswer Answer, TimeSpan? RetryAfter)>> _put;
    readonly Func<CancellationToken, Task<(ProfileStatsAnswer Answer, TimeSpan? RetryAfter)>> _delete;
    readonly Func<DateTime, ProfileStatsSummary?> _build;
    readonly Func<bool> _stageInProgress;
    readonly Func<DateTime> _clock;
    readonly object _gate = new();
    ProfileStatsState _state;
    /// <summary>
    /// Starts true so the first step after start-up builds a summary and compares it with the last
    /// sent fingerprint.
    /// </summary>
    bool _dirty = true;
    DateTime _notBefore = DateTime.MinValue;
    /// <summary>
    /// Bumped by every run change. StepAsync takes a snapshot of it and clears _dirty only if
    /// nothing changed while it was building or sending.
    /// </summary>
    long _changes;
    /// <summary>
    /// Set after an unrecognised answer; blocks further steps until a run change or a toggle clears
    /// it.
    /// </summary>
    bool _waiting;

    public ProfileStatsSender(
        string dataDir,
        Func<DateTime, ProfileStatsSummary?> build,
        Func<ProfileStatsSummary, CancellationToken, Task<(ProfileStatsAnswer, TimeSpan?)>> put,
        Func<CancellationToken, Task<(ProfileStatsAnswer, TimeSpan?)>> delete,
        Func<bool> stageInProgress,
        Func<DateTime>? clock = null)
    {
        _path = Path.Combine(dataDir, FileName);
        _build = build;
        _put = put;
        _delete = delete;
        _stageInProgress = stageInProgress;
        _clock = clock ?? (() => DateTime.UtcNow);
        _state = Read(_path);
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the live state outside the lock.
    /// </summary>
    public ProfileStatsState State { get { lock (_gate) { return new ProfileStatsState { LastSentUtc = _state.LastSentUtc, LastSentFingerprint = _state.LastSentFingerprint, DeletePending = _state.DeletePending, Removed = _state.Removed }; } } }
    public bool Waiting { get { lock (_gate) { return _waiting; } } }

    public void RunsChanged()
    {
        lock (_gate)
        {
            _changes++;
            _dirty = true;
            _waiting = false;
        }
    }

    public void TurnedOn()
    {
        lock (_gate)
        {
            _state.DeletePending = false;
            _state.Removed = false;
            _changes++;
            _dirty = true;
            _waiting = false;
            Save();
        }
    }

    /// <summary>
    /// Leaves _dirty as it is; the next step while off sends the removal request.
    /// </summary>
    public void TurnedOff()
    {
        lock (_gate)
        {
            _state.DeletePending = true;
            _state.Removed = false;
            _waiting = false;
            Save();
        }
    }

    public void SignedOut()
    {
        lock (_gate)
        {
            _state = new ProfileStatsState();
            _waiting = false;
            _dirty = true;
            Save();
        }
    }

    /// <summary>
    /// When the server no longer holds the data, the stored fingerprint is forgotten so the next
    /// step uploads again even if nothing changed.
    /// </summary>
    public void WebsiteKeeps(bool kept)
    {
        lock (_gate)
        {
            if (kept || _state.LastSentFingerprint is null)
            {
                return;
            }
            _state.LastSentFingerprint = null;
            _dirty = true;
            Save();
        }
    }

    // Returns true when the statistics were sent or removed; false when nothing was done or the request failed.
    public async Task<bool> StepAsync(bool on, CancellationToken cancel = default)
    {
        // Checked before taking the lock, so no request starts while a stage is running.
        if (_stageInProgress())
        {
            return false;
        }

        var now = _clock();
        long changes;
        lock (_gate)
        {
            if (now < _notBefore || _waiting)
            {
                return false;
            }
            if (!on && !_state.DeletePending)
            {
                return false;
            }
            if (on && !_dirty)
            {
                return false;
            }
            changes = _changes;
        }

        if (!on)
        {
            lock (_gate)
            {
                // Set before the request, so another step during or right after the call waits at
                // least the spacing.
                _notBefore = now + Spacing;
            }
            var result = await _delete(cancel);
            lock (_gate)
            {
                switch (result.Answer)
                {
                    case ProfileStatsAnswer.Done:
                        // A fresh state also clears the fingerprint, so turning sharing back on
                        // uploads the full summary again.
                        _state = new ProfileStatsState { Removed = true };
                        Save();
                        return true;
                    case ProfileStatsAnswer.TooSoon:
                        _notBefore = now + (result.RetryAfter ?? Spacing);
                        return false;
                    case ProfileStatsAnswer.SignedOut:
                        _state = new ProfileStatsState();
                        Save();
                        return false;
                    default:
                        _waiting = true;
                        return false;
                }
            }
        }

        // A null summary leaves _dirty set, so the next step tries again.
        var summary = _build(now);
        if (summary is null)
        {
            return false;
        }
        var fingerprint = ProfileStats.Fingerprint(summary);
        ProfileStatsState state;
        bool pending;
        lock (_gate)
        {
            state = _state;
            pending = _state.DeletePending;
            // An identical summary is not resent. _dirty is cleared only when no run change
            // arrived meanwhile.
            if (fingerprint == _state.LastSentFingerprint)
            {
                if (_changes == changes)
                {
                    _dirty = false;
                }
                return false;
            }
            _notBefore = now + Spacing;
        }

        var answer = await _put(summary, cancel);
        lock (_gate)
        {
            switch (answer.Answer)
            {
                case ProfileStatsAnswer.Done:
                    // If SignedOut replaced the state during the upload, the result is not written
                    // into the new user's state.
                    if (!ReferenceEquals(state, _state))
                    {
                        return true;
                    }
                    _state.LastSentUtc = now;
                    _state.LastSentFingerprint = fingerprint;
                    _state.Removed = false;
                    // Uses the flag captured before the upload, so a turn-off made while the
                    // request was running stays pending.
                    if (pending)
                    {
                        _state.DeletePending = false;
                    }
                    if (_changes == changes)
                    {
                        _dirty = false;
                    }
                    Save();
                    return true;
                case ProfileStatsAnswer.TooSoon:
                    _notBefore = now + (answer.RetryAfter ?? Spacing);
                    return false;
                case ProfileStatsAnswer.SignedOut:
                    // Keeps _dirty set and does not reset the state here, unlike the same answer
                    // to a removal.
                    return false;
                default:
                    _waiting = true;
                    return false;
            }
        }
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a temporary file and moving it over the target means an interrupted write
            // leaves the previous file intact. File errors are ignored, so the state then lives
            // only in memory.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_state, StateJson));
            File.Move(tmp, _path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    static ProfileStatsState Read(string path)
    {
        try
        {
            // A missing, unreadable or malformed file, or one holding JSON null, yields a fresh
            // default state.
            if (File.Exists(path) && JsonSerializer.Deserialize<ProfileStatsState>(File.ReadAllText(path), StateJson) is { } v)
            {
                return v;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        return new ProfileStatsState();
    }
}

/// <summary>
/// Decides whether the offer to share profile statistics is shown: only to a signed-in user who has not turned it on,
/// has not answered it yet, and is not in a stage.
/// </summary>
public static class ProfileStatsOffer
{
    public static bool Shown(bool signedIn, bool on, bool answered, bool stageInProgress)
        => signedIn && !on && !answered && !stageInProgress;
}
