using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using JalriTix.Core.Analysis;

namespace JalriTix.Core.Speech;

/// <summary>Shown text turned into what the voice says: clock times, units and names in words.</summary>
public static class SpokenText
{
    static readonly Regex Clock = new(@"\b(\d+):(\d\d(?:\.\d+)?)\b");
    static readonly Regex Measure = new(@"(\d+(?:\.\d+)?)\s?(km/h|kmh|kph|mph|km|mi|m|ft|s|%|°)(?![\p{L}/])");
    static readonly Regex Letters = new(@"^\p{Lu}{2,3}$");
    static readonly Regex Mixed = new(@"(?<=\p{L})(?=\d)|(?<=\d)(?=\p{L})");
    static readonly string[] Roman = ["I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X"];

    /// <summary>The shown text as it is said: "3:12.4" as minutes and seconds, "0.4 s", "85 km/h",
    /// "30%" and "12°" with their units in words.</summary>
    public static string Say(string shown)
    {
        var said = Clock.Replace(shown, m => Time(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 60
            + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));
        return Measure.Replace(said, m =>
        {
            var one = m.Groups[1].Value == "1";
            var unit = m.Groups[2].Value switch
            {
                "s" => one ? "second" : "seconds",
                "%" => "percent",
                "°" => one ? "degree" : "degrees",
                var label => Units.SpokenName(label, one),
            };
            return m.Groups[1].Value + " " + unit;
        });
    }

    /// <summary>A place or car name made plain for the voice: accents dropped, letter groups such as
    /// "GT4" spelled out, "Mk II" as "Mark 2".</summary>
    public static string SayName(string name)
    {
        var plain = new string(name.Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        var words = new List<string>();
        foreach (var word in plain.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var roman = Array.IndexOf(Roman, word);
            if (word is "Mk" or "Mk." or "MK")
                words.Add("Mark");
            else if (roman >= 0 && words.Count > 0)
                words.Add((roman + 1).ToString(CultureInfo.InvariantCulture));
            else
                words.AddRange(Mixed.Split(word).Select(w => Letters.IsMatch(w) ? string.Join(' ', w.ToCharArray()) : w));
        }
        return string.Join(' ', words);
    }

    /// <summary>A stage time in words, to the tenth: "3 minutes 12.4 seconds".</summary>
    public static string Time(double seconds)
    {
        var tenths = Math.Round(seconds * 10, MidpointRounding.AwayFromZero) / 10;
        var minutes = (int)Math.Floor(tenths / 60);
        var rest = Math.Round(tenths - minutes * 60, 1);
        var secs = rest.ToString("0.#", CultureInfo.InvariantCulture) + (rest == 1 ? " second" : " seconds");
        var mins = minutes + (minutes == 1 ? " minute" : " minutes");
        return minutes == 0 ? secs : rest == 0 ? mins : mins + " " + secs;
    }
}
