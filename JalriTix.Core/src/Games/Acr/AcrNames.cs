using System.Globalization;
using System.Text.RegularExpressions;

namespace JalriTix.Core.Games.Acr;

/// <summary>
/// Display names for the game's car and track keys. Keys are prettified word by word rather
/// than looked up, so new content needs nothing here.
/// </summary>
public static class AcrNames
{
    public static string Car(string model) => Pretty(model);

    /// <summary>The series a car belongs to, taken from its name (“Rally2”, “WRC”, “Group B”);
    /// empty when the name carries none.</summary>
    public static string CarClass(string car)
    {
        var match = Regex.Match(car, @"\b(Rally[1-5]|WRC2?|R[245]|S1600|Group ?[AB4])\b", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return "";
        }
        var word = match.Value;
        return word.StartsWith("rally", StringComparison.OrdinalIgnoreCase) ? "Rally" + word[5..]
            : word.StartsWith("group", StringComparison.OrdinalIgnoreCase) ? "Group " + word[^1..].ToUpperInvariant()
            : word.ToUpperInvariant();
    }

    /// <summary>The road surface of a stage, guessed from its key; empty when unknown.</summary>
    public static string Surface(string trackOrStageKey)
    {
        var key = trackOrStageKey.ToLowerInvariant();
        return key.Contains("alsace") ? "Tarmac"
            : key.Contains("wales") || key.Contains("weles") || key.Contains("hafren") ||
              key.Contains("sweet lamb") || key.Contains("sweet_lamb") ? "Gravel"
            : key.Contains("greece") || key.Contains("elatia") || key.Contains("acropolis") ? "Gravel"
            : "";
    }

    /// <summary>
    /// Display names for a track and its configuration. Where the configuration adds nothing,
    /// the track's name is returned alone, in the second place.
    /// </summary>
    public static (string Stage, string Configuration) Stage(string? track, string? configuration)
    {
        var stage = Pretty(track);
        var cfg = Pretty(configuration);
        return cfg.Length == 0 || string.Equals(cfg, stage, StringComparison.OrdinalIgnoreCase)
            ? ("", stage.Length > 0 ? stage : "Unknown stage")
            : (stage, cfg);
    }

    public static string StageKey(string track, string configuration) =>
        "acr:" + track.Trim().ToLowerInvariant() + (configuration.Trim().Length > 0 ? ":" + configuration.Trim().ToLowerInvariant() : "");

    /// <summary>Acronyms and name-particles are handled here rather than shown as odd
    /// title-cased fragments.</summary>
    static readonly Dictionary<string, string> Fixed = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wrc"] = "WRC", ["wrc2"] = "WRC2", ["n"] = "N", ["gt"] = "GT", ["gti"] = "GTi",
        ["rs"] = "RS", ["rs2"] = "RS2", ["evo"] = "Evo", ["sti"] = "STI", ["wrx"] = "WRX",
        ["ss"] = "SS", ["hf"] = "HF", ["ii"] = "II", ["iii"] = "III", ["iv"] = "IV", ["vi"] = "VI",
        ["of"] = "of", ["de"] = "de", ["la"] = "la", ["le"] = "le", ["du"] = "du", ["del"] = "del",
        ["di"] = "di", ["ks"] = "", ["acr"] = "",

        ["bmw"] = "BMW", ["gr"] = "GR", ["r5"] = "R5", ["r2"] = "R2", ["s1"] = "S1",
    };

    public static string Pretty(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }
        var words = raw.Trim().Replace('-', ' ').Replace('_', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Word).Where(w => w.Length > 0).ToList();
        if (words.Count == 0)
        {
            return raw.Trim();
        }
        words[0] = char.ToUpperInvariant(words[0][0]) + words[0][1..];
        return string.Join(' ', words);
    }

    static string Word(string word)
    {
        if (Fixed.TryGetValue(word, out var proper))
        {
            return proper;
        }
        // Words already in mixed case are left alone.
        if (word.Any(char.IsUpper) && word.Any(char.IsLower))
        {
            return word;
        }
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.ToLowerInvariant());
    }
}
