using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriTix.Core.Survey;

/// <summary>A person's survey answers. Pure data and rules, with no file or network.</summary>
public sealed record SurveyAnswers
{
    public List<string> Games { get; init; } = [];
    public string OtherGame { get; init; } = "";
    public string Controls { get; init; } = "";
    public List<string> Screens { get; init; } = [];
    public string Experience { get; init; } = "";

    /// <summary>Keep only values which appear in <see cref="SurveyOptions"/>, in their order there, and
    /// tidy the free text. This is the gate between a saved file which hand-editing may have changed and
    /// what is sent.</summary>
    public SurveyAnswers Clean()
    {
        var games = Pick("games", Games);
        var other = string.Join(' ', (OtherGame ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        other = new string(other.Where(c => !char.IsControl(c)).ToArray());
        if (other.Length > SurveyOptions.OtherMax)
            other = other[..SurveyOptions.OtherMax].TrimEnd();
        return new SurveyAnswers
        {
            Games = games,
            OtherGame = games.Contains("other") ? other : "",
            Controls = Pick("controls", Controls),
            Screens = Pick("screens", Screens),
            Experience = Pick("experience", Experience)
        };
    }

    [JsonIgnore]
    public bool Any => Games.Count > 0 || Screens.Count > 0 || Controls.Length > 0 || Experience.Length > 0;

    /// <summary>True when SENDING the two would tell the survey exactly the same. Values which cleaning
    /// drops do not make the two differ.</summary>
    public bool SameAs(SurveyAnswers other)
    {
        var a = Clean();
        var b = other.Clean();
        return a.Games.SequenceEqual(b.Games)
            && a.Screens.SequenceEqual(b.Screens)
            && a.OtherGame == b.OtherGame
            && a.Controls == b.Controls
            && a.Experience == b.Experience;
    }

    internal static List<string> Pick(string key, IEnumerable<string>? chosen)
    {
        var asked = chosen?.ToHashSet(StringComparer.Ordinal) ?? [];
        return SurveyOptions.Question(key).Options.Select(o => o.Id).Where(asked.Contains).ToList();
    }

    internal static string Pick(string key, string chosen)
        => SurveyOptions.Question(key).Options.Any(o => o.Id == chosen) ? chosen : "";
}
