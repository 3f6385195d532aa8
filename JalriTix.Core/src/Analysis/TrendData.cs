using System;
using System.Collections.Generic;

namespace JalriTix.Core.Analysis
{
    /// <summary>
    /// A purely geographic description of a stretch of the stage being compared,
    /// such as a corner along the way.
    /// </summary>
    /// <remarks>
    /// Every metre figure on <see cref="TrendRun"/> is road-relative, so
    /// this is what turns "275m" into "through the chicane at 275m".
    /// </remarks>
    public sealed record TrendZone(
        int Index,
        string Name,
        double StartMetres,
        double EndMetres,
        double ApexMetres,
        bool IsCorner,
        string? Severity = null);

    /// <summary>
    /// One stage, reduced to the small handful of numbers a comparison needs.
    /// </summary>
    /// <remarks>
    /// Incident and stop positions are metres <i>along the stage</i>, which is
    /// what makes a cross-run comparison meaningful: two runs of the same stage
    /// put their crossings at the same metres, while a raw GPS trace would not.
    /// </remarks>
    public sealed record TrendRun(
        string RunId,
        DateTime RecordedUtc,
        bool Finished,
        double TimeSeconds,
        int Incidents,
        IReadOnlyList<double> IncidentMetres,
        IReadOnlyList<double> StopMetres,
        IReadOnlyList<CauseCount> Causes,
        string? Focus,
        IReadOnlyList<double?> Sections,
        double ReachedMetres,
        IReadOnlyList<string?>? IncidentLeadUps = null,
        double? LaunchLost = null,
        string? LaunchVerdict = null);

    /// <summary>
    /// One row in the What Has Changed report - a comparison of a value before
    /// against the same value now.
    /// </summary>
    public sealed record TrendItem(
        string Kind,
        string Id,
        string Text,
        string SpokenName,
        double Before,
        double Now,
        double? FromMetres = null,
        double? ToMetres = null);
}
