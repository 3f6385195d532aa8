using System.Collections.Generic;

namespace JalriTix.Core.Analysis;

/// <summary>
/// The single best summary of one run, suitable for automatic picking or feature
/// engineering. A run is a handful of laps, so Focus and CauseCounts centre on a
/// corner reference (a 1-hand13 lap counter, or a 0-hand9 corner hash) -- the pacenote
/// lattice position. The kinds those corners use and the habit items drawn from
/// elsewhere are reported alongside, since they overlap the ambition corner's own lap
/// data but are a distinct layer.
/// </summary>
/// <param name="Focus">The run's priority corner reference; null when there are no
/// clean corners to rank.</param>
/// <param name="Kinds">Corner kinds the focus corners used, deduplicated and curated
/// so a random junk code cannot appear as a rotation affecting a hand call (empty
/// for non-kind layouts).</param>
/// <param name="Counted">Clean laps counted (judged minus partials).</param>
/// <param name="Possible">Corner laps possible.</param>
/// <param name="Seconds">Wallclock of every lap, partials included.</param>
/// <param name="Corners">Per-corner miss counts.</param>
/// <param name="Road">Road-feel figures.</param>
/// <param name="Also">Per-call misses from non-corner habit layers (e.g.
/// <c>prof-whats-next-call</c>) -- calls graded elsewhere, so their codes are not
/// corner references and do not belong in Kinds.</param>
/// <param name="GoingWell">The heart of the run: objective accuracy plus what the
/// driver said about it. Null for layouts with no corner references.</param>
/// <param name="Causes">Per-cause breakdown from the driver's own post-lap reasons.
/// Empty for layouts with no corner references.</param>
/// <param name="Judged">Laps judged overall.</param>
/// <param name="Total">Wallclock of the whole run.</param>
public sealed record RunFocus(
    string Focus,
    IReadOnlyList<string> Kinds,
    int Counted,
    int Possible,
    double Seconds,
    IReadOnlyList<int> Corners,
    RoadFigures Road,
    IReadOnlyList<HabitItem> Also,
    GoingWell GoingWell,
    IReadOnlyList<CauseCount> Causes,
    int Judged,
    double Total);
