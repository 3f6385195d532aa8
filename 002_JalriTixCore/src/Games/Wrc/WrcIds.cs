namespace JalriTix.Core.Games.Wrc;

public sealed class WrcIds
{
    public static WrcIds Empty { get; } = new();
    public static string DefaultTelemetryDirectory => throw new NotImplementedException("PLACEHOLDER");
    public string Location(int id) => throw new NotImplementedException("PLACEHOLDER");
    public string Route(int id) => throw new NotImplementedException("PLACEHOLDER");
    public string Vehicle(int id) => throw new NotImplementedException("PLACEHOLDER");
    public string VehicleClass(int id) => throw new NotImplementedException("PLACEHOLDER");
    public string GameMode(int id) => throw new NotImplementedException("PLACEHOLDER");
    public string ResultStatus(int id) => throw new NotImplementedException("PLACEHOLDER");
}
