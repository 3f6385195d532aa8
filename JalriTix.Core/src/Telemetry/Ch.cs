/*
 * Numbers the telemetry channels in declared order, from Time at 0 to GameLatG at 126, 127
 * channels in all.
 */
namespace JalriTix.Core.Telemetry;

public enum Ch
{
    Time, Distance, Speed, Throttle, Brake, Clutch, Steering, Handbrake, Gear, Rpm,
    X, Y, Z, LongG, LatG, SlipAngle,
    /// <summary>
    /// Each per-corner group lists FL, FR, RL, RR on consecutive numbers, so WheelFL is 16 and
    /// WheelRR is 19. Adding a member anywhere but the end renumbers every later channel.
    /// </summary>
    WheelFL, WheelFR, WheelRL, WheelRR, SuspFL, SuspFR, SuspRL, SuspRR,
    BrakeTempFL, BrakeTempFR, BrakeTempRL, BrakeTempRR,
    /// <summary>
    /// Clock and Penalty take 28 and 29, between the brake temperatures and the tyre group.
    /// </summary>
    Clock, Penalty,
    TyreFL, TyreFR, TyreRL, TyreRR,
    Roll, Pitch, Yaw, RollRate, PitchRate, YawRate, VertSpeed, VertG,
    EngineTemp, CoolantTemp, RadiatorTemp, BrakePressure, HandbrakePressure,
    TyreTempFL, TyreTempFR, TyreTempRL, TyreTempRR,
    TyreCarcassTempFL, TyreCarcassTempFR, TyreCarcassTempRL, TyreCarcassTempRR,
    TyreTreadTempFL, TyreTreadTempFR, TyreTreadTempRL, TyreTreadTempRR,
    TyrePressureFL, TyrePressureFR, TyrePressureRL, TyrePressureRR,
    TyreWearFL, TyreWearFR, TyreWearRL, TyreWearRR,
    TyreWearWorstFL, TyreWearWorstFR, TyreWearWorstRL, TyreWearWorstRR,
    TyreSegTempMinFL, TyreSegTempMinFR, TyreSegTempMinRL, TyreSegTempMinRR,
    TyreSegTempMaxFL, TyreSegTempMaxFR, TyreSegTempMaxRL, TyreSegTempMaxRR,
    BrakeLayerTempFL, BrakeLayerTempFR, BrakeLayerTempRL, BrakeLayerTempRR,
    BrakeWearFL, BrakeWearFR, BrakeWearRL, BrakeWearRR,
    DamperSpeedFL, DamperSpeedFR, DamperSpeedRL, DamperSpeedRR,
    DamperDamageFL, DamperDamageFR, DamperDamageRL, DamperDamageRR,
    SpringForceFL, SpringForceFR, SpringForceRL, SpringForceRR,
    DamperForceFL, DamperForceFR, DamperForceRL, DamperForceRR,
    RollbarForceFL, RollbarForceFR, RollbarForceRL, RollbarForceRR,
    StrutForceFL, StrutForceFR, StrutForceRL, StrutForceRR,
    DriveLine,
    TyreSlipAngleFL, TyreSlipAngleFR, TyreSlipAngleRL, TyreSlipAngleRR,
    TyreSlipRatioFL, TyreSlipRatioFR, TyreSlipRatioRL, TyreSlipRatioRR,
    TyreLatForceFL, TyreLatForceFR, TyreLatForceRL, TyreLatForceRR,
    /// <summary>
    /// GameSpeed, GameLongG and GameLatG are last, at 124, 125 and 126.
    /// </summary>
    GameSpeed, GameLongG, GameLatG,
}
