namespace JalriTix.Core.Analysis;

public static partial class Habits
{
    private static bool Possible(string cause, CornerReading c, ChannelsSent channels) => throw new NotImplementedException("PLACEHOLDER");
}
