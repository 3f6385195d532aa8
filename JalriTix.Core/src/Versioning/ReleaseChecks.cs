using System.Text.Json;

namespace JalriTix.Core.Versioning;

/// <summary>
/// The release workflow's decisions, in one place so they can be tested.
/// </summary>
public static class ReleaseChecks
{
    /// <summary>
    /// The versions the packages in a channel's feed carry, each once. An installer file is not listed
    /// separately, because its file name repeats the package's own version.
    /// </summary>
    public static List<string> FeedVersions(string? feedJson)
    {
        if (string.IsNullOrWhiteSpace(feedJson)) return new();
        try
        {
            using var doc = JsonDocument.Parse(feedJson);
            if (!doc.RootElement.TryGetProperty("Assets", out var assets)
                || assets.ValueKind != JsonValueKind.Array)
            {
                return new();
            }
            return assets.EnumerateArray()
                .Select(a => a.TryGetProperty("Version", out var v) ? v.GetString() : null)
                .Where(v => v is not null)
                .Select(v => v!)
                .Distinct()
                .ToList();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Why a release must not publish, or an empty list when it may.
    ///
    /// `feedVersions` are the versions the channel already publishes; the new one must be higher than
    /// the newest of them, so a re-stage of the same version cannot go out.
    /// </summary>
    public static List<string> Problems(
        string version, string channel, IEnumerable<string> feedVersions, Changelog changelog)
    {
        var problems = new List<string>();

        var formProblem = SemVersion.PolicyProblem(version);
        if (formProblem is not null)
        {
            problems.Add(formProblem);
            return problems;
        }

        var proposed = SemVersion.Parse(version);
        var newest = Newest(feedVersions);

        if (channel == ReleaseChannels.Testers)
        {
            // The channel is retired from 1.0.0: no pre-release, nothing below 1.0.0, and nothing after
            // its last release, which reached 1.0.0 or higher.
            if (proposed.IsPreRelease)
            {
                problems.Add(version + " is a tester version, and the tester channel is retired from "
                             + "1.0.0 (docs/VERSIONING.md, Channels): a tag v<version>-... is never "
                             + "released. Stage it as staging-v<MAJOR.MINOR.PATCH> and release "
                             + "it as v<MAJOR.MINOR.PATCH>.");
            }
            else if (proposed < ReleaseChannels.FirstFullRelease)
            {
                problems.Add(version + " is below 1.0.0. From 1.0.0 every released version is 1.0.0 or "
                             + "higher (docs/VERSIONING.md, The form).");
            }
            else if (newest is not null && newest >= ReleaseChannels.FirstFullRelease)
            {
                problems.Add($"The tester channel already had its last release, {newest}, which moved "
                             + "its copies to Stable. It gets no more releases (docs/VERSIONING.md, "
                             + "Channels).");
            }

            if (problems.Count > 0) return problems;
        }
        else
        {
            if (proposed.IsPreRelease)
            {
                problems.Add(version + " carries a pre-release suffix. From 1.0.0 no released version has "
                             + "one, and a staging build carries the exact version it will be released "
                             + "as (docs/VERSIONING.md, The form).");
            }
            else if (proposed < ReleaseChannels.FirstFullRelease)
            {
                problems.Add(version + " is below 1.0.0. From 1.0.0 every staging and stable version is "
                             + "1.0.0 or higher (docs/VERSIONING.md, The form).");
            }
            if (problems.Count > 0) return problems;
        }

        if (newest is not null && proposed <= newest)
        {
            problems.Add($"{version} is not higher than {newest}, which is already in the {channel} "
                         + "feed. Pick the next version (see docs/VERSIONING.md).");
        }

        if (changelog.Problems.Count > 0)
            problems.Add("CHANGELOG.md is not in the expected shape: " + string.Join("; ", changelog.Problems));

        var find = changelog.Find(version);
        if (find is null)
        {
            problems.Add($"CHANGELOG.md has no entry for {version}. Add '## {version} - YYYY-MM-DD' with "
                         + "its changes.");
        }
        else if (find.ItemCount == 0)
        {
            problems.Add($"The CHANGELOG.md entry for {version} has no items. Every release needs at "
                         + "least one.");
        }

        return problems;
    }

    /// <summary>
    /// True when `version` is a full release of 1.0.0 or higher and the tester channel has not yet had
    /// a release of 1.0.0 or higher, so its testers would otherwise be left without a successor.
    /// </summary>
    public static bool TesterBridgeNeeded(string version, IEnumerable<string> testerFeedVersions)
    {
        if (!SemVersion.TryParse(version, out var proposed)) return false;
        if (proposed.IsPreRelease) return false;
        if (proposed < ReleaseChannels.FirstFullRelease) return false;

        var testersNewest = Newest(testerFeedVersions);
        return testersNewest is null || testersNewest < ReleaseChannels.FirstFullRelease;
    }

    /// <summary>
    /// The highest of a channel's versions in semantic-version order, with anything that is not one
    /// ignored; null when there is none.
    /// </summary>
    private static SemVersion? Newest(IEnumerable<string> versions) =>
        versions.Select(f => SemVersion.TryParse(f, out var v) ? v : null)
                .Where(f => f is not null)
                .OrderByDescending(f => f)
                .FirstOrDefault();
}
