using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>A named driving habit: how often it was counted against how often it could
/// have been, its seconds and the corners it came up in, optionally split into parts.</summary>
public sealed record HabitItem(string Id, IReadOnlyList<string> Kinds, int Counted, int Possible,
    double Seconds, IReadOnlyList<int> Corners, IReadOnlyList<HabitItem>? Parts = null);

/// <summary>Road incident figures, with the zones they cover.</summary>
public sealed record RoadFigures(int Incidents, double Seconds, int Shared, double SharedSeconds, IReadOnlyList<int> Zones);
