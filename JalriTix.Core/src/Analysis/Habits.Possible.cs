namespace JalriTix.Core.Analysis;

public static partial class Habits
{
    /// <summary>
    /// Whether this judged corner could have shown the cause with the channels the game sent: the
    /// denominator of the cause, each with its own. Locked wheels need the wheel-slip reading of the
    /// braking (and no handbrake, which locks them on purpose); too hard on the power needs the slide
    /// channel or a wheelspin comparison; too slow needs a standard for the grade; a late throttle
    /// needs road to use it before the next corner.
    /// </summary>
    private static bool Possible(string cause, CornerReading c, ChannelsSent channels) => cause switch
    {
        CornerCauses.BrakeLocked => c.Facts.BrakingSlip is not null && c.Facts.Handbrake != true,
        CornerCauses.TooHard => channels.Slide || c.Spin is not null,
        CornerCauses.TooSlow => c.StandardG is not null,
        CornerCauses.Late => !c.Linked,
        _ => true,
    };
}
