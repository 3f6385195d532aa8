namespace JalriTix.Core.Analysis;

public static partial class LaunchCoach
{
    public static LaunchReading? Judge(LaunchFacts f, double? slipLoss, Learned<LaunchLevel>? level, string game,
        string surface, UnitSystem unit) => throw new NotImplementedException("PLACEHOLDER");
}
