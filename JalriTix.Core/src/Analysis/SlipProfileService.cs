using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>The slip reference per car, built off the calling thread and rebuilt when the library changes. A build reads only
/// the runs whose catalog entry changed since they were last read, and only the most recent runs of each car count.</summary>
public sealed class SlipProfileService
{
    private readonly Func<IReadOnlyList<RunMeta>> _list;
    private readonly Func<string, Run?> _load;
    private readonly Func<bool> _busy;
    private bool _again;
    private bool _running;

    /// <summary>The facts of one run, with the stamp of the catalog entry they were read for.</summary>
    private readonly ConcurrentDictionary<string, (string Stamp, SlipRunFacts? Facts)> _facts = new();

    private readonly object _gate = new();
    private Task _building = Task.CompletedTask;
    private readonly ConcurrentDictionary<(string Key, DateTime Time), SlipProfile?> _upTo = new();
    private volatile IReadOnlyDictionary<string, SlipProfile>? _profiles;
    /// <summary>How long a build waits before checking again whether a run is still being recorded.</summary>
    public static TimeSpan BusyPoll { get; set; } = TimeSpan.FromSeconds(5);

    /// <param name="busy">true while a run is being recorded; a build waits until it is not.</param>
    public SlipProfileService(Func<IReadOnlyList<RunMeta>> list, Func<string, Run?> load, Func<bool>? busy = null)
    {
        _list = list;
        _load = load;
        _busy = busy ?? (() => false);
    }

    public static SlipProfileService For(RunStore store, Func<bool>? busy = null)
    {
        var service = new SlipProfileService(store.List, store.Load, busy);
        store.Changed += () => _ = service.Refresh();
        return service;
    }

    /// <summary>Null until the first build finishes.</summary>
    public IReadOnlyDictionary<string, SlipProfile>? Profiles => _profiles;

    public SlipProfile? For(RunMeta meta) => _profiles is not null && _profiles.TryGetValue(SlipProfile.KeyOf(meta), out var profile) ? profile : null;

    /// <summary>The reference for one car built only from runs recorded at or before <paramref name="upTo"/>; none when no
    /// such run is known.</summary>
    public SlipProfile? For(RunMeta meta, DateTime upTo)
    {
        if (_profiles is null) return null;
        var key = SlipProfile.KeyOf(meta);
        // Kept until the next build, so repeated questions about the same moment build the profile once.
        return _upTo.GetOrAdd((key, upTo), _ =>
        {
            List<SlipRunFacts> facts = [.. _facts.Values.Select(f => f.Facts).OfType<SlipRunFacts>().Where(f => f.Key == key && f.RecordedUtc <= upTo)];
            return facts.Count != 0 ? SlipProfile.Build(facts).GetValueOrDefault(key) : null;
        });
    }

    /// <summary>Raised once a rebuilt reference is ready in <see cref="Profiles"/>. Exceptions from a subscriber are swallowed.</summary>
    public event Action? Built;
    public int Builds { get; private set; }

    /// <summary>The refresh runs alone: a refresh asked for while one is running makes the running one build once more when it ends.</summary>
    public Task Refresh(TimeSpan? after = null)
    {
        lock (_gate)
        {
            if (_running && !_building.IsCompleted) { _again = true; return _building; }
            _running = true;
            _building = Task.Run(async () =>
            {
                if (after is { } wait) await Task.Delay(wait);
                while (true)
                {
                    if (_busy())
                    {
                        await Task.Delay(BusyPoll);
                        continue;
                    }
                    try
                    {
                        BuildNow();
                    }
                    catch (Exception) { }
                    lock (_gate)
                    {
                        if (!_again) { _running = false; break; }
                        _again = false;
                    }
                }
            });
            return _building;
        }
    }

    /// <summary>The body of a refresh. Runs that could not be read count for nothing.</summary>
    public IReadOnlyDictionary<string, SlipProfile> BuildNow()
    {
        List<RunMeta> metas = [.. _list().Where(SlipProfile.Counts)];
        var live = metas.Select(m => m.Id).ToHashSet();
        foreach (var id in _facts.Keys)
            if (!live.Contains(id)) _facts.TryRemove(id, out _);
        // Only the 50 most recent runs of each car take part.
        List<RunMeta> recent = [.. metas.GroupBy(SlipProfile.KeyOf).SelectMany(g => g.OrderByDescending(m => m.RecordedUtc).ThenBy(m => m.Id, StringComparer.Ordinal).Take(CauseTuning.ProfileNewestRuns))];
        List<RunMeta> stale = [.. recent.Where(m => !_facts.TryGetValue(m.Id, out var known) || known.Stamp != Stamp(m))];
        Parallel.ForEach(stale, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) }, meta =>
        {
            while (_busy()) Thread.Sleep(BusyPoll);
            SlipRunFacts? facts = null;
            try
            {
                var run = _load(meta.Id);
                if (run is not null) facts = SlipRunFacts.Of(run);
            }
            catch (Exception) { }
            _facts[meta.Id] = (Stamp(meta), facts);
        });

        var profiles = SlipProfile.Build(recent.Select(m => _facts.TryGetValue(m.Id, out var known) ? known.Facts : null).OfType<SlipRunFacts>());
        _profiles = profiles;
        _upTo.Clear();
        Builds++;
        try { Built?.Invoke(); } catch (Exception) { }
        return profiles;
    }

    /// <summary>The catalog fields a run's facts depend on; when any of them changes the run is read again.</summary>
    private static string Stamp(RunMeta m) => JsonSerializer.Serialize(new
    {
        m.Id, m.RecordedUtc, m.Game, m.Car, m.Source,
        m.TimeSeconds, m.Finished, m.DistanceCovered,
        Surface = m.Conditions?.Surface, State = m.Conditions?.SurfaceState,
    });
}
