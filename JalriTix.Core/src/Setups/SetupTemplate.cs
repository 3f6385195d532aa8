/*
 * Declares a fixed catalogue: eight sections of setup fields, each with a title and summary, and
 * five named lists of condition values. Each field key takes the form "section.name", as in
 * "tyres.frontPressure" or "gear.final", and is unique across all sections. The hints are free
 * text and are not checked by anything in this file, so a value is whatever string the author
 * types. Article names repeat across fields: all four Tires fields share "setup-tyres", and both
 * Steering fields share "rig-controls". Section order and field order within a section are the
 * order shown here.
 */
namespace JalriTix.Core.Setups;

/// <summary>
/// The sections an author can write under, and what can go in each. Every field has a key the setup's values are stored
/// under, a label, a hint on how to write the value and the article that explains the setting.
/// </summary>
public static class SetupTemplate
{
    /// <summary>The sections in the order they are normally written and read.</summary>
    public static readonly IReadOnlyList<SetupSection> Sections =
    [
        new("Tires", "What the car stands on decides how much grip every other setting has to work with.",
        [
            new SetupField("tyres.compound", "Compound", "As named in the game, e.g. Soft, Medium, Hard, Wet, Snow", "setup-tyres"),
            new SetupField("tyres.spares", "Spare wheels", "Number carried", "setup-tyres"),
            new SetupField("tyres.frontPressure", "Front tire pressure", "As shown in the game, e.g. 26.0 psi", "setup-tyres"),
            new SetupField("tyres.rearPressure", "Rear tire pressure", "As shown in the game", "setup-tyres"),
        ]),
        new("Alignment", "The angles the wheels sit at: turn-in, stability and how much of the tire touches the road.",
        [
            new SetupField("align.frontToe", "Front toe", "Degrees. Negative is toe-out", "setup-toe"),
            new SetupField("align.frontCamber", "Front camber", "Degrees. Negative leans the top of the wheel inwards", "setup-camber"),
            new SetupField("align.rearToe", "Rear toe", "Degrees. Positive is toe-in", "setup-toe"),
            new SetupField("align.rearCamber", "Rear camber", "Degrees", "setup-camber"),
        ]),
        new("Brakes", "How hard the car stops and which end does the work.",
        [
            new SetupField("brakes.bias", "Brake bias", "Share to the front, e.g. 62%", "setup-brake-bias"),
            new SetupField("brakes.force", "Braking force", "As shown in the game", "setup-brake-force"),
            new SetupField("brakes.handbrake", "Handbrake force", "If the car offers it", "setup-brake-force"),
        ]),
        new("Steering", "Two different numbers that are easy to mix up: how far the wheel in your hands turns, and how far the car's front wheels turn.",
        [
            new SetupField("steer.rotation", "Steering wheel rotation", "Lock to lock, in degrees, as set in your wheel's software or by the game, e.g. 540°", "rig-controls"),
            new SetupField("steer.lock", "Front wheel lock", "How far the car's front wheels turn at full lock, each way, e.g. 34°. Part of the car's setup in some games", "rig-controls"),
        ]),
        new("Differentials", "How the driven wheels share torque: traction on exit and stability on entry.",
        [
            new SetupField("diff.frontDrive", "Front LSD driving lock", "Lock under power", "setup-diff-lsd"),
            new SetupField("diff.frontBrake", "Front LSD braking lock", "Lock off the throttle", "setup-diff-lsd"),
            new SetupField("diff.frontPreload", "Front LSD preload", "Lock that is always present", "setup-diff-lsd"),
            new SetupField("diff.rearDrive", "Rear LSD driving lock", "Lock under power", "setup-diff-lsd"),
            new SetupField("diff.rearBrake", "Rear LSD braking lock", "Lock off the throttle", "setup-diff-lsd"),
            new SetupField("diff.rearPreload", "Rear LSD preload", "Lock that is always present", "setup-diff-lsd"),
            new SetupField("diff.centre", "Center differential", "Torque split or lock, as the game shows it (4WD only)", "setup-diff-centre"),
        ]),
        new("Gearing", "Acceleration against top speed, and where the engine sits in its power band.",
        [
            new SetupField("gear.1", "1st gear", "Ratio", "setup-gearing"),
            new SetupField("gear.2", "2nd gear", "Ratio", "setup-gearing"),
            new SetupField("gear.3", "3rd gear", "Ratio", "setup-gearing"),
            new SetupField("gear.4", "4th gear", "Ratio", "setup-gearing"),
            new SetupField("gear.5", "5th gear", "Ratio", "setup-gearing"),
            new SetupField("gear.6", "6th gear", "Ratio, if fitted", "setup-gearing"),
            new SetupField("gear.final", "Final drive", "Ratio", "setup-gearing"),
        ]),
        new("Springs", "How high the car sits and how much it moves on its suspension.",
        [
            new SetupField("spring.frontHeight", "Front ride height", "As shown in the game", "setup-ride-height"),
            new SetupField("spring.rearHeight", "Rear ride height", "As shown in the game", "setup-ride-height"),
            new SetupField("spring.frontRate", "Front spring rate", "Stiffness", "setup-springs"),
            new SetupField("spring.rearRate", "Rear spring rate", "Stiffness", "setup-springs"),
            new SetupField("spring.frontArb", "Front anti-roll bar", "Stiffness", "setup-anti-roll-bars"),
            new SetupField("spring.rearArb", "Rear anti-roll bar", "Stiffness", "setup-anti-roll-bars"),
        ]),
        new("Dampers", "How quickly the suspension is allowed to move: body control and bump absorption.",
        [
            new SetupField("damp.frontSlowBump", "Front slow bump", "Compression in body movements", "setup-dampers"),
            new SetupField("damp.frontFastBump", "Front fast bump", "Compression over sharp bumps", "setup-fast-damping"),
            new SetupField("damp.frontDivision", "Front bump zone division", "Where slow becomes fast", "setup-fast-damping"),
            new SetupField("damp.frontSlowRebound", "Front slow rebound", "Extension in body movements", "setup-dampers"),
            new SetupField("damp.frontFastRebound", "Front fast rebound", "Extension after sharp bumps", "setup-fast-damping"),
            new SetupField("damp.rearSlowBump", "Rear slow bump", "Compression in body movements", "setup-dampers"),
            new SetupField("damp.rearFastBump", "Rear fast bump", "Compression over sharp bumps", "setup-fast-damping"),
            new SetupField("damp.rearDivision", "Rear bump zone division", "Where slow becomes fast", "setup-fast-damping"),
            new SetupField("damp.rearSlowRebound", "Rear slow rebound", "Extension in body movements", "setup-dampers"),
            new SetupField("damp.rearFastRebound", "Rear fast rebound", "Extension after sharp bumps", "setup-fast-damping"),
        ]),
    ];

    /// <summary>Picklists for the conditions a setup is meant for.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> ConditionOptions = new Dictionary<string, string[]>
    {
        ["season"] = ["Spring", "Summer", "Autumn", "Winter"],
        ["timeOfDay"] = ["Sunrise", "Morning", "Midday", "Afternoon", "Sunset", "Dusk", "Night"],
        ["weather"] = ["Clear", "Cloudy", "Overcast", "Light rain", "Heavy rain", "Light snow", "Heavy snow", "Fog"],
        ["surface"] = ["Tarmac", "Gravel", "Snow", "Ice", "Mixed"],
        ["surfaceState"] = ["Dry", "Damp", "Wet", "Snow-covered", "Icy"],
    };
}

/// <summary>
/// A record, so two fields compare equal when all four strings match. Key is the identifier a value
/// is stored under. Article is not unique and names a shared explanation, so it cannot be used to
/// tell fields apart. Hint is guidance text only and places no limit on what the value may be.
/// </summary>
public sealed record SetupField(string Key, string Label, string Hint, string Article);
/// <summary>
/// Record equality compares Fields by reference, so two sections built from separate lists with
/// identical fields are not equal. The field order in the list is the order the section presents
/// them.
/// </summary>
public sealed record SetupSection(string Title, string Summary, IReadOnlyList<SetupField> Fields);
