namespace JalriTix.Core.Versioning;

using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

/// <summary>The changelog items of one entry under one group heading.</summary>
public sealed class ChangelogGroup
{
    public string Name { get; set; } = "";

    public List<string> Items { get; set; } = [];
}

/// <summary>One changelog entry: a version, its date, and its groups.</summary>
public sealed class ChangelogEntry
{
    [JsonIgnore]
    public int ItemCount => Groups.Sum(g => g.Items.Count);

    public string ToMarkdown()
    {
        var sb = new System.Text.StringBuilder();

        foreach (var g in Groups.Where(g => g.Items.Count > 0))
        {
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }

            sb.Append("### ").Append(g.Name).Append('\n');

            foreach (var item in g.Items)
            {
                sb.Append("- ").Append(item).Append('\n');
            }
        }

        return sb.ToString();
    }

    public string Version { get; set; } = "";

    public string Date { get; set; } = "";

    public List<ChangelogGroup> Groups { get; set; } = [];
}

/// <summary>
/// The changelog: its entries in the order they are written, and what in it does not follow the expected layout.
/// </summary>
public sealed partial class Changelog
{
    public List<ChangelogEntry> Entries { get; } = [];

    /// <summary>What is wrong with it, if anything. Empty when it parsed.</summary>
    public List<string> Problems { get; } = [];

    public static readonly string[] GroupNames = ["New", "Improved", "Fixed", "Removed"];

    [GeneratedRegex(@"^##\s+\[?(?<v>[0-9][^\]\s]*)\]?\s+[-–]\s+(?<d>\d{4}-\d{2}-\d{2})\s*$")]
    private static partial Regex VersionHeading();

    [GeneratedRegex(@"^###\s+(?<g>.+?)\s*$")]
    private static partial Regex GroupHeading();

    [GeneratedRegex(@"^[-*]\s+(?<t>.*)$")]
    private static partial Regex Item();

    public static Changelog Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>Parses the changelog's source, noting each line that does not follow the expected layout.</summary>
    public static Changelog Parse(string text)
    {
        var changelog = new Changelog();
        ChangelogEntry? entry = null;
        ChangelogGroup? group = null;
        string? lastItemGroup = null;
        var lines = text.Replace("\r\n", "\n").Split('\n');

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd();

            if (line.Length == 0)
            {
                lastItemGroup = null;

                continue; // A blank line ends any run of an item's continuation lines.
            }

            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                var match = VersionHeading().Match(line);

                if (!match.Success)
                {
                    changelog.Problems.Add($"line {i + 1}: a version heading must read '## 1.2.3 - YYYY-MM-DD'");
                    entry = null;

                    continue;
                }

                entry = new ChangelogEntry { Version = match.Groups["v"].Value, Date = match.Groups["d"].Value };

                if (!SemVersion.TryParse(entry.Version, out _))
                {
                    changelog.Problems.Add($"line {i + 1}: '{entry.Version}' is not a semantic version");
                }

                changelog.Entries.Add(entry);
                group = null;

                continue;
            }

            if (entry is null)
            {
                continue; // Anything before the first version heading, or under one that did not parse, is skipped.
            }

            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                var name = GroupHeading().Match(line).Groups["g"].Value;
                var known = GroupNames.FirstOrDefault(g => g.Equals(name, StringComparison.OrdinalIgnoreCase));

                if (known is null)
                {
                    changelog.Problems.Add($"line {i + 1}: '{name}' is not one of {string.Join(", ", GroupNames)}");
                    group = null;

                    continue;
                }

                group = entry.Groups.FirstOrDefault(g => g.Name == known);

                if (group is null)
                {
                    entry.Groups.Add(group = new ChangelogGroup { Name = known });
                }

                continue;
            }

            var item = Item().Match(line);

            if (item.Success)
            {
                if (group is null)
                {
                    changelog.Problems.Add($"line {i + 1}: an item under {entry.Version} is not under New, Improved, Fixed or Removed");

                    continue;
                }

                group.Items.Add(item.Groups["t"].Value.Trim());
                lastItemGroup = group.Name;

                continue;
            }

            // An item's continuation: an indented line that follows one without a blank line between them. It joins
            // the item above it rather than starting a new one.
            if (char.IsWhiteSpace(lines[i][0]) && group is not null && lastItemGroup == group.Name && group.Items.Count > 0)
            {
                group.Items[^1] += " " + line.Trim();

                continue;
            }

            changelog.Problems.Add($"line {i + 1}: under {entry.Version}, expected a '### Group' heading or a '- item'");
        }

        return changelog;
    }

    /// <summary>The entry for a version, or null when the changelog does not record it.</summary>
    public ChangelogEntry? Find(string version)
    {
        if (!SemVersion.TryParse(version, out var wanted))
        {
            return null;
        }

        return Entries.FirstOrDefault(e => SemVersion.TryParse(e.Version, out var v) && v.Equals(wanted) && v.Build == wanted.Build);
    }

    /// <summary>The entries up to and including a version, newest first; every entry when the version does not parse.</summary>
    public List<ChangelogEntry> UpTo(string version)
    {
        var wanted = SemVersion.TryParse(version, out var v) ? v : null;

        return Entries
            .Where(e => SemVersion.TryParse(e.Version, out var ev) && (wanted is null || ev <= wanted))
            .OrderByDescending(e => SemVersion.Parse(e.Version))
            .ToList();
    }
}
