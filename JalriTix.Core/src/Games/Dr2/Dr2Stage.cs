namespace JalriTix.Core.Games.Dr2;

/// <summary>One DiRT Rally 2 stage, known by its track length and start position.</summary>
public sealed record Dr2Stage(int Id, string Name, string Location, string Surface, double Length, double StartZ);

/// <summary>
/// One DiRT Rally 2 car, known by its engine rates and gear count. The two flags are the car table's
/// own columns; nothing reads them.
/// </summary>
public sealed record Dr2Car(int Id, string Name, string Class, string Drive, string Gearbox, bool Flag1, bool Flag2,
    double MaxEngineRate, double IdleEngineRate, int Gears);
