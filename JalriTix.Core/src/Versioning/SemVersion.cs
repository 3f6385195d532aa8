using System.Text.RegularExpressions;

namespace JalriTix.Core.Versioning;

/// <summary>
/// A version as JalriTix writes and compares them: SemVer 2.0.0 (docs/VERSIONING.md, The form).
///
/// Parsing accepts anything SemVer 2.0.0 allows, so the ordering rules this class implements are
/// checked against the specification rather than against this project's own habits; the policy on
/// what may be released is a separate question, answered by <see cref="PolicyProblem"/>.
///
/// Build metadata is carried on the value but never takes part in ordering or equality, which is what
/// SemVer 2.0.0 item 10 says.
/// </summary>
public sealed partial class SemVersion : IComparable<SemVersion>, IEquatable<SemVersion>
{
    /// <summary>
    /// The SemVer 2.0.0 grammar for a whole version string, anchored by its own start and end markers.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-((?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*))*))?(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$")]
    private static partial Regex Grammar();

    /// <summary>
    /// The form JalriTix releases are in: MAJOR.MINOR.PATCH, optionally followed by -alpha.N, and
    /// no build metadata. A valid SemVersion that this rejects may still be parsed, which is the point
    /// of keeping the two apart.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(-alpha\.[1-9]\d*)?$")]
    private static partial Regex Policy();

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    /// <summary>Pre-release identifiers in order, empty for a full release.</summary>
    public IReadOnlyList<string> PreRelease { get; }

    public string Build { get; }

    private SemVersion(int major, int minor, int patch, string[] pre, string build)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = pre;
        Build = build;
    }

    public bool IsPreRelease => PreRelease.Count > 0;

    /// <summary>Parses any SemVer 2.0.0 version. False, and <paramref name="version"/> null, when it is not one.</summary>
    public static bool TryParse(string? text, out SemVersion version)
    {
        version = null!;
        if (text is null) return false;

        var match = Grammar().Match(text.Trim());
        if (!match.Success) return false;

        if (!int.TryParse(match.Groups[1].Value, out var major)
            || !int.TryParse(match.Groups[2].Value, out var minor)
            || !int.TryParse(match.Groups[3].Value, out var patch))
        {
            return false;
        }

        var pre = match.Groups[4].Success
            ? match.Groups[4].Value.Split('.')
            : Array.Empty<string>();

        version = new SemVersion(
            major, minor, patch, pre, match.Groups[5].Success ? match.Groups[5].Value : "");
        return true;
    }

    public static SemVersion Parse(string? text) =>
        TryParse(text, out var v) ? v : throw new FormatException($"'{text}' is not a semantic version.");

    /// <summary>
    /// Why <paramref name="text"/> cannot be released, or null when it can (docs/VERSIONING.md, The form).
    /// </summary>
    public static string? PolicyProblem(string? text)
    {
        if (!TryParse(text, out var v))
        {
            return $"'{text}' is not a valid semantic version (SemVer 2.0.0): expected MAJOR.MINOR.PATCH, "
                   + "for example 0.2.0 or 0.2.0-alpha.1.";
        }
        if (v.Build.Length > 0)
            return $"'{text}' carries build metadata (+{v.Build}). Released versions never do.";

        if (!Policy().IsMatch(text!.Trim()))
        {
            return $"'{text}' is not in the form JalriTix releases: MAJOR.MINOR.PATCH, optionally "
                   + "followed by -alpha.N with N from 1 (see docs/VERSIONING.md).";
        }
        return null;
    }

    /// <summary>
    /// SemVer 2.0.0 precedence: by major, minor, then patch; a version with a pre-release identifier
    /// is lower than the same core version without one; pre-release identifiers are compared in
    /// order, numeric ones as numbers and lower than alphanumeric ones.
    /// </summary>
    public int CompareTo(SemVersion? other)
    {
        if (other is null) return 1;

        var order = Major.CompareTo(other.Major);
        if (order == 0) order = Minor.CompareTo(other.Minor);
        if (order == 0) order = Patch.CompareTo(other.Patch);
        if (order != 0) return order;

        if (!IsPreRelease || !other.IsPreRelease) return (IsPreRelease ? 0 : 1) - (other.IsPreRelease ? 0 : 1);

        for (var i = 0; i < Math.Min(PreRelease.Count, other.PreRelease.Count); i++)
        {
            order = CompareIdentifier(PreRelease[i], other.PreRelease[i]);
            if (order != 0) return order;
        }

        // A longer pre-release with an equal prefix is the greater one.
        return PreRelease.Count.CompareTo(other.PreRelease.Count);
    }

    private static int CompareIdentifier(string a, string b)
    {
        var aNum = a.All(char.IsAsciiDigit);
        var bNum = b.All(char.IsAsciiDigit);
        if (aNum && bNum)
        {
            // The grammar keeps numeric identifiers free of leading zeros, so numeric order is their
            // length and then their digits.
            return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
        }
        if (aNum != bNum) return aNum ? -1 : 1;
        return string.CompareOrdinal(a, b);
    }

    public bool Equals(SemVersion? other) => other is not null && CompareTo(other) == 0;

    public override bool Equals(object? obj) => obj is SemVersion v && Equals(v);

    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, string.Join('.', PreRelease));

    public static bool operator >(SemVersion a, SemVersion b) => a.CompareTo(b) > 0;
    public static bool operator <(SemVersion a, SemVersion b) => a.CompareTo(b) < 0;
    public static bool operator >=(SemVersion a, SemVersion b) => a.CompareTo(b) >= 0;
    public static bool operator <=(SemVersion a, SemVersion b) => a.CompareTo(b) <= 0;

    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}"
        + (IsPreRelease ? "-" + string.Join('.', PreRelease) : "")
        + (Build.Length > 0 ? "+" + Build : "");
}
