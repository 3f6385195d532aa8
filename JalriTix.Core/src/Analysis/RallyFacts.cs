namespace JalriTix.Core.Analysis;

/// <summary>The measures the rally level debrief is written from.</summary>
public sealed record RallyFacts(
    int Stages,
    int Clean,
    int Finished,
    int Incidents,
    double IncidentSeconds,
    double Total,
    IReadOnlyList<RallyCause> Largest,
    string? Habit,
    int HabitStages,
    int JudgedStages,
    bool Spin,
    (string Name, double Seconds)? BestStage);
