/*
 * Immutable records summarizing an exit phase, optionally broken down into ExitCell rows keyed by
 * gear and speed cell.
 */
using System.Collections.Generic;

namespace JalriTix.Core.Analysis;

/// <summary>
/// The last three parameters default to null, so callers may leave them out.
/// </summary>
public sealed record ExitSlip(
    int Samples,
    double Metres,
    double Seconds,
    double MaxSlip,
    double MedianSlip,
    double? MetresAboveUsual,
    double? SecondsAboveUsual,
    double?[] InsideMinusOutside,
    double AccelG, int GearAtMax,
    double? SecondsAboveLearned = null,
    double? SlideRiseDeg = null,
    IReadOnlyList<ExitCell>? Cells = null);

public sealed record ExitCell(int Gear, int SpeedCell, int Samples, double AccelG);
