namespace JalriTix.Core.Speech;

public static class SpokenText
{
    public static string Say(string shown) => throw new NotImplementedException("PLACEHOLDER");
    public static string SayName(string name) => throw new NotImplementedException("PLACEHOLDER");
    public static string Time(double seconds) => throw new NotImplementedException("PLACEHOLDER");
}
