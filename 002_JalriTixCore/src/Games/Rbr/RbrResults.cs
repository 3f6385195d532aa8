namespace JalriTix.Core.Games.Rbr;

public static class RbrResults
{
    public static IReadOnlyDictionary<string, double> ParseSetup(string lspText) => throw new NotImplementedException("PLACEHOLDER");
}
