using System.Collections.Generic;

namespace JalriTix.Core.Analysis
{
    /// <summary>A piece of coaching text, optionally tied to a stretch of the lap in metres.</summary>
    public sealed record CoachPart(string Text, double? FromMetres = null, double? ToMetres = null);
    public sealed record CoachPoint(string Id, string Text);

    /// <summary>A zone where time is lost, with the number of runs it showed up in.</summary>
    public sealed record TroubleSpot(TrendZone Zone, int Runs, string LeadUp);

    /// <summary>
    /// The whole comparison, measured: the figures that rendering and coaching speak from.
    /// </summary>
    public sealed record TrendFacts(
        int Runs,
        string TimeChange,
        double TimeSeconds,
        bool Finished,
        double IncidentsBefore,
        double IncidentsNow,
        IReadOnlyList<TrendItem> Better,
        IReadOnlyList<TrendItem> Worse,
        IReadOnlyList<TroubleSpot> Trouble,
        string KeepsCause,
        int KeepsRuns,
        IReadOnlyList<TrendZone> Zones,
        string PowerEvidence = null,
        string LaunchVerdict = null,
        string KeepsLaunch = null,
        int KeepsLaunchRuns = 0);
}
