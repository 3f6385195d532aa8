namespace JalriTix.Core.Analysis;

/// <summary>one corner, put side by side against another driver's run of the same corner.</summary>
/// <param name="Delta">Seconds. Positive means you spent longer here than the reference.</param>
public sealed record ZoneResult(
    Zone Zone,
    double StartMetres,
    double EndMetres,
    double ApexMetres,
    double Delta,
    ZoneStats You,
    ZoneStats Ref,
    Finding Finding);

/// <summary>one cause in the stage total.</summary>
public sealed record CauseTotal(string Code, string Label, double Seconds, int Count, string Article);
