using System.Globalization;

using JalriTix.Core.Analysis;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Speech;

public sealed record SpokenDebriefText(
    string RunId,
    IReadOnlyList<SpokenPart> Parts)
{
    public string Said => string.Join("\n", Parts.Select(p => p.Said));
}

public static class SpokenDebrief
{
    public const string Sample = "This is how your debrief will sound after each run.";

    /// <summary>
    /// The spoken debrief: the headline, then the launch note when there is one. The full
    /// length adds the work-next focus and the first two coaching paragraphs. Advice for
    /// the next run comes last.
    /// </summary>
    public static SpokenDebriefText Compose(RunMeta meta, WorkNext? workNext,
        TrendCoaching? coaching, SpokenLength length, string? launch = null)
    {
        var headline = HeadlineWords(meta);
        var parts = new List<SpokenPart> { new("headline", headline.said, headline.spoken) };
        bool full = length == SpokenLength.Full;
        if (!string.IsNullOrWhiteSpace(launch))
        {
            parts.Add(Part("launch", launch));
        }

        if (full && workNext?.Focus is { } focus
            && !(focus.Id == "launch" && !string.IsNullOrWhiteSpace(launch)))
        {
            string shown = string.IsNullOrWhiteSpace(focus.Spoken)
                ? focus.Says.FirstOrDefault() ?? focus.Title
                : focus.Spoken;
            if (!string.IsNullOrWhiteSpace(shown))
            {
                parts.Add(Part("work-next", shown));
            }
        }

        // For Full, the first coaching paragraph is what is going well and the second what
        // needs work. The light version does not read them.
        if (full && coaching != null)
        {
            for (int i = 0; i < coaching.Paragraphs.Count && i < 2; i++)
            {
                string text = Plain(coaching.Paragraphs[i]);
                if (text.Length > 0)
                {
                    parts.Add(Part(i == 0 ? "going-well" : "needs-work", text));
                }
            }
        }

        string? nextTry = coaching is { NextRun.Count: > 0 }
            ? Plain(coaching.NextRun)
            : workNext?.Focus?.Try;
        if (!string.IsNullOrWhiteSpace(nextTry))
        {
            parts.Add(Part("next-run", "Next run: " + nextTry));
        }

        return new SpokenDebriefText(meta.Id, parts);
    }

    /// <summary>The headline as shown: place, car and the result line.</summary>
    public static string Headline(RunMeta meta) => HeadlineWords(meta).said;

    /// <summary>
    /// The headline as shown and as spoken, where the spoken one has the place and car
    /// names written out for the voice.
    /// </summary>
    public static (string said, string spoken) HeadlineWords(RunMeta meta)
    {
        List<string> place = new[] { meta.Location, meta.Stage }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        string car = meta.Car.Trim();
        string said = Place(place, car) + " " + Result(meta);
        string spoken = Place(place.Select(SpokenText.SayName), SpokenText.SayName(car)) + " " + SpokenText.Say(Result(meta));
        return (said.Trim(), spoken.Trim());
    }

    private static string Result(RunMeta meta)
    {
        if (!meta.Finished)
        {
            return "You did not finish.";
        }

        double total = meta.TimeSeconds + Math.Max(0, meta.PenaltySeconds);
        string text = "You finished in " + Clock(total) + ".";
        if (meta.PenaltySeconds > 0)
        {
            text += " That includes a "
                + meta.PenaltySeconds.ToString(meta.PenaltySeconds % 1 == 0 ? "0" : "0.0", CultureInfo.InvariantCulture)
                + " second penalty.";
        }
        return text;
    }

    /// <summary>M:SS.t, tenths rounded half-up.</summary>
    private static string Clock(double seconds)
    {
        double s = Math.Round(seconds * 10, MidpointRounding.AwayFromZero) / 10;
        int m = (int)Math.Floor(s / 60);
        double rest = s - m * 60;
        return m + ":" + rest.ToString("00.0", CultureInfo.InvariantCulture);
    }

    private static string Plain(IEnumerable<CoachPart> parts)
        => string.Concat(parts.Select(p => p.Text)).Trim();

    private static SpokenPart Part(string kind, string shown) => new(kind, shown, SpokenText.Say(shown));

    internal static string Place(IEnumerable<string> place, string car)
    {
        string where = string.Join(", ", place);
        if (where == "" && car == "") return "";
        if (where == "") return "In the " + car + ".";
        return car == "" ? where + "." : where + ", in the " + car + ".";
    }
}
