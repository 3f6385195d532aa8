using JalriTix.Core.Analysis;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Games.Dr2;

public static class Dr2Twins
{
    public static bool ByDrive(IReadOnlyList<Dr2Car> pair) => throw new NotImplementedException("PLACEHOLDER");
    public static Run Partial(RunMeta meta, List<float[]> frames, AcrAxes.Convention axes) => throw new NotImplementedException("PLACEHOLDER");
    public static Dr2Car? FromWheels(IReadOnlyList<Dr2Car> pair, DriveReading? reading) => throw new NotImplementedException("PLACEHOLDER");
    public static void Apply(RunMeta meta, string carName, string source) => throw new NotImplementedException("PLACEHOLDER");
}
