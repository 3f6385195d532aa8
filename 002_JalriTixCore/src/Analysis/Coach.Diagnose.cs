using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public static partial class Coach
{
    private static Finding? Diagnose(Zone zone, double dt, ZoneStats you, ZoneStats reference, List<Incident> incidents,
        UnitSystem unit, ZoneSlip? slip) => throw new NotImplementedException("PLACEHOLDER");
}
