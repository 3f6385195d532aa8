/*
 * Gathers slip identifiers as lower-case, hyphenated string constants, one per outcome or reason,
 * so every reader shares one spelling. Changing a value changes the text itself, while renaming a
 * member does not.
 */
namespace JalriTix.Core.Analysis;

public static class SlipIds
{
    public const string Available = "available";

    public const string LessExact = "less-exact";

    public const string NotAvailable = "not-available";

    public const string NoWheelSpeeds = "no-wheel-speeds";

    public const string WheelsAllZero = "wheels-all-zero";

    public const string WheelsEqualSpeed = "wheels-equal-speed";

    public const string CalibrationFailed = "calibration-failed";

    public const string FreeWheelsOff = "free-wheels-off";

    public const string NoSlideAngle = "no-slide-angle";

    public const string ScaleFromCoasting = "scale-from-coasting";

    public const string Air = "air";

    public const string Handbrake = "handbrake";

    public const string GearChange = "gear-change";

    public const string Clutch = "clutch";

    public const string Pause = "pause";

    public const string Reset = "reset";

    public const string Incident = "incident";

    /// <summary>
    /// The value is left-foot, which is not a form of the member name BothPedals. Code that works
    /// with the text must use that string.
    /// </summary>
    public const string BothPedals = "left-foot";

    public const string ScaleFree = "free-rolling";

    public const string ScaleClutch = "clutch-in";

    public const string ScaleCoasting = "coasting";

    public const string ScaleAsSent = "as-sent";

    public const string Front = "front";

    public const string Rear = "rear";

    public const string Both = "both";

    public const string DrivetrainMismatch = "drivetrain-mismatch";

    /// <summary>
    /// Unlike the short ids around it, this value is a whole hyphenated phrase.
    /// </summary>
    public const string RearNoHandbrake = "cannot-be-told-from-the-handbrake";
}
