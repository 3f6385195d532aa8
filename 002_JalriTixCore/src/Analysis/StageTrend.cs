using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public static class StageTrend
{
    public static IEnumerable<RunMeta> SameStageRuns(IEnumerable<RunMeta> all, RunMeta view, AttemptIndex attempts) => throw new NotImplementedException("PLACEHOLDER");
    public static string StageTime(double seconds) => throw new NotImplementedException("PLACEHOLDER");
    public static string CauseName(string cause) => throw new NotImplementedException("PLACEHOLDER");
}
