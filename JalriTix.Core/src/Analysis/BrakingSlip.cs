/*
 * Immutable result records for a braking phase, where BrakingSlip holds one AxleBraking for the
 * front axle and one for the rear.
 */
namespace JalriTix.Core.Analysis;

public sealed record AxleBraking(
    double LowestSlip,
    double MedianSlip,
    double LockedMetres,
    double LockedSeconds,
    double LeftMinusRight,
    string Mark);

public sealed record BrakingSlip(
    int Samples,
    double Metres,
    AxleBraking Front,
    AxleBraking Rear,
    string LockedFirst,
    double DecelG,
    bool FrontLockedAtTurnIn);
