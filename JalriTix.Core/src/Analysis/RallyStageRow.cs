namespace JalriTix.Core.Analysis;

/// One line on the rally surface.
public sealed record RallyStageRow(int Number, string RunId, string Location, string Stage,
    bool Finished, double? TimeSeconds, double PenaltySeconds, int Incidents,
    double Measured, double Estimated, string Focus);
