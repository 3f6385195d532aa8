namespace JalriTix.Core.Games.Acr;

/// <summary>
/// What one OCR-read setup or event screen contained.
/// </summary>
/// <param name="Page">Header of the page, e.g. "SETUP BRAKES". Empty when nothing matched.</param>
/// <param name="Values">Setting key to value as shown.</param>
/// <param name="Labels">Setting key to the label it was read under.</param>
/// <param name="Facts">What the screen said of the event: setup name, weather, start time, surface.</param>
public sealed record AcrScreen(
    string Page,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyDictionary<string, string> Labels,
    IReadOnlyDictionary<string, string> Facts)
{
    /// <summary>Nothing read.</summary>
    public static AcrScreen None { get; } = new("", new Dictionary<string, string>(),
        new Dictionary<string, string>(), new Dictionary<string, string>());
}
