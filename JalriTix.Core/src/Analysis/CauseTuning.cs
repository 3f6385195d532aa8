/*
 * Holds the fixed thresholds, distances, durations, counts and shares that the analysis reads, as
 * public const members of one static class with no state and no methods. Because they are const,
 * each value is compiled into every caller that reads it, so a change reaches another assembly
 * only after that assembly is rebuilt. Nothing here orders or combines the values. How two limits
 * work together is decided where they are read.
 */
namespace JalriTix.Core.Analysis;

// What the causes comparison is allowed to claim before a spot is named.
public static class CauseTuning
{
    /// <summary>
    /// Pct values are on a 0 to 100 scale, as 65.0 and 50.0 show. The Share values in this class
    /// all sit between 0 and 1, so putting a figure from one scale into the other shifts a limit by
    /// a factor of a hundred.
    /// </summary>
    public const double LateSlowestPct = 65.0;

    public const double BrakePastMiddle = 0.3;

    public const double HardBrakingShare = 0.9;

    /// <summary>
    /// Declared as int, so arithmetic with another int truncates unless one side is cast.
    /// UnsettledCorrections is 2 and SettledCorrections is 1, one apart.
    /// </summary>
    public const int UnsettledCorrections = 2;

    public const double SlowToPowerSeconds = 0.6;

    public const double PowerThrottle = 0.8;

    public const double SlowExitShare = 0.95;

    /// <summary>
    /// EarlySlowestPct at 50.0 lies below LateSlowestPct at 65.0. A figure of 58, for example, is
    /// above the early limit and below the late one.
    /// </summary>
    public const double EarlySlowestPct = 50.0;

    public const int SettledCorrections = 1;

    public const double SlowCorneringShare = 0.75;

    public const double PowerOnThrottle = 0.5;

    public const double LiftDrop = 0.4;

    public const double LiftSeconds = 0.3;

    public const double LiftSlideSeconds = 0.5;

    public const double SlideRiseDeg = 3.0;

    /// <summary>
    /// SlideAboveUsualFactor is a bare multiplier and SlideAboveUsualDeg is in degrees. They are
    /// two separate limits and cannot stand in for each other.
    /// </summary>
    public const double SlideAboveUsualFactor = 1.4;

    public const double SlideAboveUsualDeg = 4.0;

    /// <summary>
    /// BothPedalsBrake and BothPedalsThrottle are separate from the Slip pair further down. The
    /// brake values match at 0.1, but the throttle values differ: 0.2 here and 0.3 there.
    /// </summary>
    public const double BothPedalsBrake = 0.1;

    public const double BothPedalsThrottle = 0.2;

    public const double HandbrakeUsed = 0.3;

    public const double LinkedMetres = 30.0;

    public const double TurnInSteer = 0.1;

    public const double CorrectionSteer = 0.1;

    public const double OppositeLockSteer = 0.05;

    public const double OppositeLockSlideDeg = 5.0;

    public const double SteeringAgreement = 0.25;

    /// <summary>
    /// SteeringCheckCorners and MinCornersForUsual are both 6 now, but as separate constants one
    /// can change without the other.
    /// </summary>
    public const int SteeringCheckCorners = 6;

    public const int MinCornersForUsual = 6;

    public const double IncidentBeforeMetres = 100.0;

    public const double PauseSeconds = 1.0;

    public const double EntryLookbackMetres = 40.0;

    public const double ExitLookaheadMetres = 20.0;

    public const double PowerSearchMetres = 200.0;

    public const double LaunchMetres = 60.0;

    public const double SlowerWorthSayingKmh = 5.0;

    public const double LeadUpApproachMetres = 150.0;

    public const double LeadUpAfterCornerMetres = 30.0;

    public const double LeadUpBeforeCornerMetres = 30.0;

    public const double NoBrakeOverUsual = 1.15;

    public const double NoBrakePedal = 0.1;

    public const double RearBrakePedal = 0.3;

    public const double LeadUpPowerThrottle = 0.5;

    public const double LeadUpPowerSeconds = 1.0;

    public const double LeadUpSpinLookbackSeconds = 3.0;

    /// <summary>
    /// The Habit and Kind limits pair a share with a count: 0.3 with 8 for habits, and 0.7 with 4
    /// for kinds.
    /// </summary>
    public const int HabitMinCorners = 3;

    public const double HabitMinShare = 0.3;

    public const int HabitMinJudged = 8;

    public const double KindMinShare = 0.7;

    public const int KindMinJudged = 4;

    public const double RoadShareOfTotal = 0.5;

    public const int RoadMinIncidents = 3;

    public const double RoadMinSeconds = 3.0;

    public const int RoadMinShared = 2;

    public const double FocusTieSeconds = 0.1;

    public const int AlsoMax = 2;

    public const int WellMinCorners = 4;

    public const double WellMinShare = 0.7;

    public const double WellWithin = 0.03;

    /// <summary>
    /// AbandonedMetres and SectionShortStageMetres are both 2000.0. Being separate constants, they
    /// can drift apart.
    /// </summary>
    public const double AbandonedMetres = 2000.0;

    public const double AbandonedShare = 0.25;

    /// <summary>
    /// ProgressWindow at 24 is three times ProgressMinRuns at 8.
    /// </summary>
    public const int ProgressWindow = 24;

    public const int ProgressMinRuns = 8;

    public const double ProgressSharePoints = 0.2;

    public const double ProgressIncidentsPerTen = 0.5;

    public const double ProgressSecondsPerTen = 5.0;

    public const double ProgressRateShare = 0.2;

    public const double ProgressHabitPoints = 0.1;

    public const int ProgressHabitMinCorners = 30;

    public const int ProgressMinStarts = 4;

    public const double ProgressHabitShown = 0.05;

    public const double ProgressNextShare = 0.3;

    public const double ProgressRoadShare = 0.5;

    /// <summary>
    /// RallyGapMinutes is in minutes, while the other durations in this class are in seconds.
    /// </summary>
    public const double RallyGapMinutes = 30.0;

    public const int TrendWindow = 10;

    public const double TrendTimeShare = 0.005;

    public const double TrendIncidents = 1.0;

    public const double TrendCauseCorners = 2.0;

    public const double TrendCauseShare = 0.15;

    public const double TrendCornerSeconds = 0.2;

    public const double TrendCornerShare = 0.05;

    /// <summary>
    /// TrendListMax, TroubleMax and AlsoMax are int caps of 3, 2 and 2.
    /// </summary>
    public const int TrendListMax = 3;

    public const int TroubleMinRuns = 2;

    public const double TroubleMinShare = 0.3;

    public const int TroubleMax = 2;

    public const int KeepsMinEarlier = 2;

    public const double KeepsShareOfEarlier = 0.5;

    public const int SpotLeadUpMin = 2;

    public const double SpotLeadUpShare = 0.5;

    /// <summary>
    /// CoachGoodSentences is 7 and CoachWorkSentences is 8, both int.
    /// </summary>
    public const int CoachGoodSentences = 7;

    public const int CoachWorkSentences = 8;

    /// <summary>
    /// SlipLowSpeedKmh at 15.0 is half of SlipScaleMinKmh at 30.0.
    /// </summary>
    public const double SlipLowSpeedKmh = 15.0;

    public const double SlipFreeTolerance = 0.03;

    public const double SlipLockedShare = 0.1;

    public const double SlipDroopShare = 0.005;

    public const double SlipDroopPileShare = 0.001;

    public const int SlipDroopMinSamples = 5;

    /// <summary>
    /// These Slip-prefixed pedal limits are distinct from BothPedalsBrake and BothPedalsThrottle
    /// above. Changing one pair leaves the other as it is.
    /// </summary>
    public const double SlipBothPedalsBrake = 0.1;

    public const double SlipBothPedalsThrottle = 0.3;

    public const double SlipGearChangeSeconds = 0.3;

    public const double SlipClutchIn = 0.1;

    public const double SlipRearSlideDeg = 30.0;

    public const double SlipFrontSlideDeg = 20.0;

    public const double SlipScaleMinKmh = 30.0;

    public const double SlipScaleStraightG = 0.1;

    public const double SlipScaleSlideDeg = 3.0;

    public const int SlipScaleMinSamples = 25;

    public const double SlipScaleUse = 0.01;

    public const double SlipDrivenRise = 0.02;

    public const double SlipDrivenThrottle = 0.9;

    public const int SlipDrivenMinSamples = 50;

    /// <summary>
    /// TwinDriveMinSeconds is 2.0. It is a separate value from the check intervals that follow.
    /// </summary>
    public const double TwinDriveMinSeconds = 2.0;

    public const double TwinDriveClearMargin = 0.01;

    /// <summary>
    /// TwinLiveCheckEveryLater at 10.0 is ten times TwinLiveCheckEvery at 1.0.
    /// </summary>
    public const double TwinLiveCheckEvery = 1.0;

    public const double TwinLiveCheckEveryLater = 10.0;

    public const int SlipTrackMinSamples = 200;

    public const double SlipTrackMinCorrelation = 0.5;

    public const double SlipAboveUsualMargin = 0.005;

    public const double SlipExitThrottle = 0.5;

    public const double SlipBrakePedal = 0.1;

    public const double SlipCopiedShare = 0.98;

    /// <summary>
    /// LaunchSecondKmh at 100.0 is twice LaunchFirstKmh at 50.0.
    /// </summary>
    public const double LaunchFirstKmh = 50.0;

    public const double LaunchSecondKmh = 100.0;

    public const double LaunchThrottleOn = 0.05;

    public const double LaunchMinReaction = 0.1;

    public const double LaunchMovingKmh = 1.0;

    public const double LaunchMovedBeforeKmh = 3.0;

    public const double LaunchMaxAccel = 15.0;

    public const double LaunchJumpPenaltySeconds = 5.0;

    public const double LaunchBogThrottle = 0.8;

    public const double LaunchBogSeconds = 3.0;

    public const double LaunchSeconds = 15.0;

    public const double LaunchRestartStillKmh = 3.0;

    /// <summary>
    /// The three half windows differ: 0.15 for ground speed, 0.35 for longitudinal acceleration and
    /// 0.25 for lateral acceleration.
    /// </summary>
    public const double GroundSpeedHalfWindow = 0.15;

    public const double GroundSpeedJumpMetres = 4.0;

    public const double GroundSpeedJumpRate = 100.0;

    public const double GroundSpeedClockGap = 0.5;

    public const double GroundAccelLongHalfWindow = 0.35;

    public const double GroundAccelLatHalfWindow = 0.25;

    public const double GroundAccelCheckG = 0.3;

    public const double GroundAccelCheckSeconds = 5.0;

    public const double GroundAccelMinCorrelation = 0.7;

    public const double GroundAccelMaxScale = 1.25;

    /// <summary>
    /// Each Early figure below is smaller than its Settled partner: corners 6 and 18, power samples
    /// 2000 and 6000, braking samples 5000 and 15000, runs 2 and 5, starts 5 and 10.
    /// </summary>
    public const int ProfileNewestRuns = 50;

    public const int ProfileCornersEarly = 6;

    public const int ProfileCornersSettled = 18;

    public const int ProfilePowerSamplesEarly = 2000;

    public const int ProfilePowerBandsEarly = 3;

    public const int ProfilePowerSamplesSettled = 6000;

    public const int ProfileBrakingSamplesEarly = 5000;

    public const int ProfileBrakingSamplesSettled = 15000;

    public const int ProfileRunsEarly = 2;

    public const int ProfileRunsSettled = 5;

    public const int ProfileStartsEarly = 5;

    public const int ProfileStartsSettled = 10;

    public const int ProfileBinMinSamples = 30;

    public const double ProfilePowerCellKmh = 10.0;

    public const double ProfileBrakingCellKmh = 20.0;

    public const double ProfileBrakingCellPedal = 0.2;

    public const double ProfileFullThrottle = 0.95;

    public const double ProfilePowerMinKmh = 20.0;

    public const double ProfileBrakingPedal = 0.1;

    public const double ProfileBrakingMaxThrottle = 0.1;

    public const double ProfileBrakingMinKmh = 30.0;

    public const double ProfileAccelWindow = 0.1;

    public const double ProfileBandFallG = 0.05;

    public const double ProfileLockDifferenceG = 0.05;

    /// <summary>
    /// Written as 1.0 / 3.0 so the compiler folds it to a double near 0.3333. With integer
    /// literals, 1 / 3 would fold to 0 before any conversion to double.
    /// </summary>
    public const double ProfileBestStartsShare = 1.0 / 3.0;

    public const double ProfileLaunchLinkR = 0.3;

    /// <summary>
    /// SpinAboveUsual equals SpinCompareAbove at 0.08, and SpinAccelBelowG equals SpinCompareAccelG
    /// at 0.05. They are kept as separate constants.
    /// </summary>
    public const double SpinAboveUsual = 0.08;

    public const double SpinMinSeconds = 0.3;

    public const double SpinAccelBelowG = 0.05;

    public const double SpinCellShare = 0.5;

    /// <summary>
    /// SpinSlideRiseDeg, SlideRiseDeg and SlipScaleSlideDeg are all 3.0 degrees, yet each can be
    /// tuned alone.
    /// </summary>
    public const double SpinSlideRiseDeg = 3.0;

    public const double SpinCompareAbove = 0.08;

    public const double SpinCompareAccelG = 0.05;

    public const double LockedMinMetres = 5.0;

    public const double LaunchShortMetres = 30.0;

    public const double LaunchAboutRightSeconds = 0.1;

    /// <summary>
    /// LaunchBogRpm and LaunchRevsHighRpm are both 500.0 rpm. They remain separate values.
    /// </summary>
    public const double LaunchBogRpm = 500.0;

    public const double LaunchSpinPoints = 0.1;

    public const double LaunchExcessKmh = 8.0;

    public const double LaunchReactionSeconds = 0.15;

    public const double LaunchShiftKmh = 8.0;

    public const double LaunchRevsHighRpm = 500.0;

    public const double LaunchLimiterShare = 0.01;

    public const double LaunchLimiterSeconds = 0.3;

    public const double LaunchTrendSeconds = 0.1;

    public const double LaunchKeepsShare = 0.5;

    public const double LiveLaunchGraceSeconds = 5.0;

    public const double LiveLaunchWorkEvery = 0.2;

    public const double SectionMinMetres = 1.0;

    /// <summary>
    /// SectionCount is 4 and SectionCountShort is 2, both int. SectionShortStageMetres and
    /// SectionMinRunMetres that follow are in metres.
    /// </summary>
    public const int SectionCount = 4;

    public const int SectionCountShort = 2;

    public const double SectionShortStageMetres = 2000.0;

    public const double SectionMinRunMetres = 500.0;
}
