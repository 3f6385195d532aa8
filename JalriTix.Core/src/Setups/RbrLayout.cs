namespace JalriTix.Core.Setups;

/// <summary>One setup value's range: minimum, maximum and optional step.</summary>
public sealed record SetupRange(double Min, double Max, double? Step);

public sealed record RbrLimitFields(string Min, string Max, string? Step, double Scale, double StepScale);
