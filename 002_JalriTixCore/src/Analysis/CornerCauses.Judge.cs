namespace JalriTix.Core.Analysis;

public static partial class CornerCauses
{
    public static (string? Cause, IReadOnlyList<string> Signs) Judge(CornerFacts f, Context x) => throw new NotImplementedException("PLACEHOLDER");
}
