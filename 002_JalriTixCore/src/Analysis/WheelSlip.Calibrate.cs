using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public static partial class WheelSlip
{
    public static SlipCalibration Calibrate(Run run) => throw new NotImplementedException("PLACEHOLDER");
}
