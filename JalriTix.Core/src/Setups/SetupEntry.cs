namespace JalriTix.Core.Setups;

// ═══════════════════════════════════════════════════════════════════════════════
// One entry in the setup-control catalogue: the control, where it lives, and
// its range/step, with the sources that back them.
// ═══════════════════════════════════════════════════════════════════════════════
public sealed record SetupEntry(
    string Game,                      // Game key ("RBR", "PCN2", ...)
    string Key,                       // Stable machine key
    string Label,                     // The game's printed label
    string Tab,                       // Setup-menu tab the control lives on
    string Unit,                      // A small fixed vocabulary, never a memory value
    string Family,                    // Inventory family (SetupFamilies.All)
    SetupRaise Raise,                 // The raise rule
    SetupLimitSource RangeSource,     // Where the min/max come from
    SetupLimitSource StepSource,      // Where the step comes from
    IReadOnlyList<string> Sources,    // Basis lines
    string Why = "",                  // The plain-English "what this setting does"
    RbrLimitFields? Rbr = null);

// ═══════════════════════════════════════════════════════════════════════════════
// The shared language for classifying a setup row on an export or sheet:
// the inventory's family names, so every control is classified the same way
// everywhere it appears.
// ═══════════════════════════════════════════════════════════════════════════════
public static class SetupFamilies
{
    public const string BrakeBias          = "brake bias";
    public const string BrakePressure      = "brake pressure";
    public const string Handbrake          = "handbrake strength";
    public const string FrontArb           = "front anti-roll bar";
    public const string RearArb            = "rear anti-roll bar";
    public const string FrontSpring        = "front spring";
    public const string RearSpring         = "rear spring";
    public const string FrontHeight        = "front ride height";
    public const string RearHeight         = "rear ride height";
    public const string FrontSlowBump      = "front slow bump";
    public const string FrontFastBump      = "front fast bump";
    public const string RearSlowBump       = "rear slow bump";
    public const string RearFastBump       = "rear fast bump";
    public const string FrontSlowRebound   = "front slow rebound";
    public const string FrontFastRebound   = "front fast rebound";
    public const string RearSlowRebound    = "rear slow rebound";
    public const string RearFastRebound    = "rear fast rebound";
    public const string FrontCamber        = "front camber";
    public const string RearCamber         = "rear camber";
    public const string FrontToe           = "front toe";
    public const string RearToe            = "rear toe";
    public const string FrontDiffPreload   = "front differential preload";
    public const string FrontDiffDrive     = "front differential drive locking";
    public const string FrontDiffCoast     = "front differential coast locking";
    public const string RearDiffPreload    = "rear differential preload";
    public const string RearDiffDrive      = "rear differential drive locking";
    public const string RearDiffCoast      = "rear differential coast locking";
    public const string CentreDiffPreload  = "center differential preload";
    public const string CentreDiffDrive    = "center differential drive locking";
    public const string CentreDiffCoast    = "center differential coast locking";
    public const string CentreDiffSplit    = "center differential torque split";
    public const string FinalDrive         = "final drive";

    public static string Gear(int n) => "gear " + n;

    public const string FrontTirePressure  = "front tire pressure";
    public const string RearTirePressure   = "rear tire pressure";

    public const string WheelRotation  = "steering wheel rotation";
    public const string WheelLock      = "front wheel lock";
    public const string FrontBumpDivision = "front bump division";
    public const string RearBumpDivision  = "rear bump division";

    // Block-selecting physics-file fields: the index of the preset block to
    // load rather than a value on a shared scale.
    public const string TireCompound     = "tire compound";
    public const string FrontBrakeParts  = "front brake parts";
    public const string RearBrakeParts   = "rear brake parts";
    public const string FrontDiffRamps   = "front differential ramps";
    public const string RearDiffRamps    = "rear differential ramps";

    public const string FrontDiffPlates    = "front differential plates";
    public const string RearDiffPlates     = "rear differential plates";
    public const string CentreViscous      = "center viscous coupling";
    public const string FrontStrutPlatform = "front strut platform";
    public const string RearStrutPlatform  = "rear strut platform";

    // The gear set block: six gears plus the final drive.
    public const string GearSet            = "gear set";

    // The starting set of families.
    public static readonly IReadOnlyList<string> Starting =
    [
        BrakeBias, BrakePressure, Handbrake,
        FrontArb, RearArb,
        FrontSpring, RearSpring,
        FrontHeight, RearHeight,
        FrontSlowBump, FrontFastBump, RearSlowBump, RearFastBump,
        FrontSlowRebound, FrontFastRebound, RearSlowRebound, RearFastRebound,
        FrontCamber, RearCamber, FrontToe, RearToe,
        FrontDiffPreload, FrontDiffDrive, FrontDiffCoast,
        RearDiffPreload, RearDiffDrive, RearDiffCoast,
        CentreDiffPreload, CentreDiffDrive, CentreDiffCoast, CentreDiffSplit,
        FinalDrive,
        Gear(1), Gear(2), Gear(3), Gear(4), Gear(5), Gear(6),
        FrontTirePressure, RearTirePressure,
        WheelRotation, WheelLock
    ];

    // The families added on top of the starting set.
    public static readonly IReadOnlyList<string> Added =
    [
        FrontBumpDivision, RearBumpDivision,
        TireCompound, FrontBrakeParts, RearBrakeParts,
        FrontDiffRamps, RearDiffRamps, FrontDiffPlates, RearDiffPlates,
        CentreViscous, FrontStrutPlatform, RearStrutPlatform,
        GearSet
    ];

    // The full set: the starting families followed by the added ones.
    public static readonly IReadOnlyList<string> All = [.. Starting, .. Added];
}
