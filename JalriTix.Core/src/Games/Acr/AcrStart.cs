namespace JalriTix.Core.Games.Acr;

/// <summary>Values of the graphics page's status field.</summary>
public static class AcrStart
{
    public const int Off = 0;
    public const int Replay = 1;
    public const int Driving = 2;
    public const int Paused = 3;
}
