using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Setups;

/// <summary>
/// A setup you have kept or brought in: the setup values plus a small header saying what it is for and who wrote it.
/// </summary>
public sealed class SavedSetup
{
    /// <summary>Short, filename safe identifier.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    /// <summary>Name the author gives it, such as `Flintstone muddy base`.</summary>
    public string Name { get; set; } = "";

    /// <summary>Game the values are written for, so a setup for the wrong game is not applied by accident.</summary>
    public string Game { get; set; } = "";

    /// <summary>Car, when the setup is for one.</summary>
    public string Car { get; set; } = "";

    /// <summary>Class of car, which is usually what an author can advise on.</summary>
    public string CarClass { get; set; } = "";

    /// <summary>Who wrote it.</summary>
    public string Author { get; set; } = "";

    /// <summary>One line on what the setup gives you and where it does that.</summary>
    public string Purpose { get; set; } = "";

    /// <summary>Set each time the setup is saved.</summary>
    public DateTime SavedUtc { get; set; } = DateTime.UtcNow;

    /// <inheritdoc cref="CarSetup.Values"/>
    public Dictionary<string, string> Values { get; set; } = new();

    /// <inheritdoc cref="CarSetup.Notes"/>
    public string Notes { get; set; } = "";

    public CarSetup ToCarSetup() => new() { Name = Name, Values = new Dictionary<string, string>(Values), Notes = Notes };
}
