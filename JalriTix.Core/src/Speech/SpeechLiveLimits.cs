/*
 * Delay limits as ints. The default of 6 lies inside the range from 2 to 30.
 */
namespace JalriTix.Core.Speech;

public static class SpeechLiveLimits
{
    public const int MinDelay = 2;

    public const int MaxDelay = 30;

    public const int DefaultDelay = 6;
}
