using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalriTix.Core.Text;

/// <summary>
/// The app's own copy is written in American spelling in the source, and shown in British spelling
/// here when <see cref="British"/> is true. The choice can follow the operator's region
/// (<see cref="ResolveBritish"/>).
///
/// <para>Words are written once, unmarked, and converted here through the lists in the embedded
/// <c>Text/spelling.json</c>: everything else reads <see cref="British"/> and stays untouched.</para>
/// </summary>
public static partial class Spelling
{
    private static readonly Dictionary<string, string> Words;
    private static readonly Dictionary<string, Dictionary<string, string>> Ambiguous;

    /// <summary>
    /// The three answers the language setting gives. Exact lower-case tokens, the spelling of the
    /// config file.
    /// </summary>
    public const string Auto = "auto";
    public const string AmericanChoice = "american";
    public const string BritishChoice = "british";

    /// <summary>
    /// Regions whose recommendation is American spelling. Every other region spells in the British
    /// style.
    /// </summary>
    public static readonly IReadOnlySet<string> AmericanRegions = new HashSet<string>(
        ["US", "PR", "GU", "VI", "AS", "MP", "UM"], StringComparer.OrdinalIgnoreCase);

    private static bool _british;

    // The word list is embedded, so the deployed DLL and a source checkout hold the same data and
    // nothing can forget to copy a file beside the binaries.
    static Spelling()
    {
        using var stream = typeof(Spelling).Assembly.GetManifestResourceStream("JalriTix.Core.Text.spelling.json")
                           ?? throw new InvalidOperationException("The spelling word list is not embedded.");
        using var doc = JsonDocument.Parse(stream);

        var words = doc.RootElement.GetProperty("words");
        Words = words.EnumerateObject()
                     .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal);

        var ambiguous = doc.RootElement.GetProperty("ambiguous");
        Ambiguous = ambiguous.EnumerateObject().ToDictionary(p => p.Name,
            p => p.Value.EnumerateObject()
                  .ToDictionary(m => m.Name, m => m.Value.GetString()!, StringComparer.Ordinal),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Normalises a stored or typed language choice to one of the three answers, so a corrupted or
    /// unknown value falls back to <c>auto</c>.
    /// </summary>
    public static string Choice(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        AmericanChoice => AmericanChoice,
        BritishChoice => BritishChoice,
        _ => Auto,
    };

    /// <summary>
    /// The canonical token for a language choice, or null when it is not one: kept apart from
    /// <see cref="Choice"/> so a typo in a configuration file is caught rather than silently becoming
    /// <c>auto</c>.
    /// </summary>
    public static string? Known(string? value)
    {
        var token = value?.Trim().ToLowerInvariant();
        return token is Auto or AmericanChoice or BritishChoice ? value!.Trim().ToLowerInvariant() : null;
    }

    /// <summary>
    /// True when a code names a region whose recommendation is American spelling. Used to resolve the
    /// <c>auto</c> choice from the operator's region.
    /// </summary>
    public static bool RegionIsAmerican(string? twoLetterRegion) =>
        twoLetterRegion is not null && AmericanRegions.Contains(twoLetterRegion);

    /// <summary>
    /// Whether British spelling is in force for a language choice, given the operator's region: an
    /// explicit choice wins, <c>auto</c> follows the region.
    /// </summary>
    public static bool ResolveBritish(string? choice, string? twoLetterRegion) => Choice(choice) switch
    {
        AmericanChoice => false,
        BritishChoice => true,
        _ => !RegionIsAmerican(twoLetterRegion),
    };

    /// <summary>The token naming a spelling.</summary>
    public static string Name(bool british) => british ? BritishChoice : AmericanChoice;

    /// <summary>The resolved picture of a language setting and a region.</summary>
    public static SpellingStatus Status(string? setting, string? twoLetterRegion, string? regionName) => new(
        Choice(setting), Name(ResolveBritish(setting, twoLetterRegion)),
        regionName ?? "", Name(!RegionIsAmerican(twoLetterRegion)));

    /// <summary>
    /// Overrides the spelling in use: while set, its answer is what <see cref="British"/> returns.
    /// </summary>
    public static Func<bool>? Source { get; set; }

    /// <summary>
    /// Whether British spelling is in force: the <see cref="Source"/> override's answer when one is
    /// set, otherwise the value last assigned here (American until then).
    /// </summary>
    public static bool British
    {
        get => Source?.Invoke() ?? _british;
        set => _british = value;
    }

    /// <summary>Spells one sentence per <see cref="British"/>; the shortcut every display site uses.</summary>
    public static string Show(string text) => Spell(text, British);

    /// <summary>
    /// Converts the source's American spelling to British, word by word: the embedded word list, and
    /// the <c>word^variant</c> markers for a word with more than one British form, looked up in the
    /// ambiguous table. Letter case is kept (a capitalised word stays capitalised, an all-capitals word
    /// stays all capitals), and a source word the lists do not know comes back unchanged, so a new word
    /// can only fail to convert, never garble. Markers are removed in either spelling.
    /// </summary>
    public static string Spell(string text, bool british)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // No marker means no British branch runs, and the replacement returns the match untouched:
        // answer the common case without building that closure.
        if (!british && !text.Contains('^')) return text;

        return Word().Replace(text, m =>
        {
            var word = m.Groups[1].Value;
            var lower = word.ToLowerInvariant();

            if (m.Groups[2].Success)
            {
                // The marker keys the marked word's own British form.
                if (!Ambiguous.TryGetValue(lower, out var forms)) return word;
                return british && forms.TryGetValue(m.Groups[2].Value, out var markedForm)
                    ? KeepCase(word, markedForm)
                    : word;
            }

            if (!british) return m.Value;
            if (!Words.TryGetValue(lower, out var form)) return m.Value;
            return KeepCase(word, form);
        });
    }

    /// <summary>Spells a source string in American spelling, with its markers removed.</summary>
    public static string American(string text) => Spell(text, false);

    /// <summary>Applies the written word's case to the replacement: upper preserved whole, otherwise first-letter.</summary>
    public static string KeepCase(string written, string form) =>
        written.Length > 1 && written == written.ToUpperInvariant()
            ? form.ToUpperInvariant()
            : char.IsUpper(written[0])
                ? char.ToUpperInvariant(form[0]) + form[1..]
                : form;

    [GeneratedRegex(@"(?<![A-Za-z])([A-Za-z]+)(?:\^([a-z]+))?(?![A-Za-z])")]
    private static partial Regex Word();
}

/// <summary>The resolved picture of the language setting and the region's recommendation.</summary>
public sealed record SpellingStatus(string Choice, string Spelling, string Region, string RegionSpelling);
