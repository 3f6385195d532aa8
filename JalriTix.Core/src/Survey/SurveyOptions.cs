namespace JalriTix.Core.Survey;

/// <summary>One answer on a setup question: a stored id and the label its card shows.</summary>
public sealed record SurveyOption(string Id, string Label);

/// <summary>One question: its key, its prompt, whether it's many-choice, and its fixed answers.</summary>
public sealed record SurveyQuestion(string Key, string Label, bool Many, IReadOnlyList<SurveyOption> Options);

/// <summary>
/// The setup questions, as plain data. Nothing here reads the machine or asks anything of the user.
/// </summary>
public static class SurveyOptions
{
    public static SurveyQuestion Question(string key) => Questions.First(q => q.Key == key);

    /// <summary>How long a typed answer may be, so an open field can't run away with the screen.</summary>
    public const int OtherMax = 60;

    public static readonly IReadOnlyList<SurveyQuestion> Questions =
    [
        new("games", "Games", true, new SurveyOption[]
        { new("wrc", "EA SPORTS WRC"), new("dr2", "DiRT Rally 2.0"), new("rbr", "Richard Burns Rally"),
          new("acr", "Assetto Corsa Rally"), new("other", "Something else") }),
        new("controls", "Controls", false, new SurveyOption[] { new("wheel", "Wheel and pedals"), new("controller", "Controller") }),
        new("screens", "Screens", true, new SurveyOption[]
        { new("one", "One monitor"), new("triple", "Triple monitors"), new("vr", "VR headset"), new("tv", "TV") }),
        new("experience", "Experience", false, new SurveyOption[]
        { new("new", "New to rally sims"), new("months", "A few months"), new("year", "A year or more"), new("years", "Several years") }),
    ];
}
