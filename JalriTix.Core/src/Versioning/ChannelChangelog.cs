using System.Text.Json;

namespace JalriTix.Core.Versioning;

/// <summary>
/// One channel's release history, published beside its feed: the versions its installers offer, each
/// with the changes they bring. The newest entry is the installer offered. Format is explicit so this
/// client can refuse one it does not understand.
/// </summary>
public sealed class ChannelChangelog
{
    public const int FormatVersion = 1;

    /// <summary>
    /// The per-channel file name published beside that channel's feed, and read by a client for the
    /// channel it follows.
    /// </summary>
    public static string FileName(string channel) => "changelog." + channel + ".json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    public int Format { get; set; } = FormatVersion;
    public string Channel { get; set; } = "";
    public List<ChangelogEntry> Versions { get; set; } = new();

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Null when the text is not a history this client understands, so the caller falls back to
    /// the copy it already holds rather than showing none.</summary>
    public static ChannelChangelog? FromJson(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var parsed = JsonSerializer.Deserialize<ChannelChangelog>(text, Json);

            // A file on some other shape is not this channel's history. Showing it as if it were would
            // be worse than showing nothing.
            if (parsed?.Versions is null || string.IsNullOrWhiteSpace(parsed.Channel)) return null;
            if (parsed.Format > FormatVersion) return null;

            // Drop an entry this client cannot order rather than failing on all of them: one odd version
            // in an otherwise readable history should not cost the user the history.
            parsed.Versions = parsed.Versions
                .Where(v => v is not null && SemVersion.TryParse(v.Version, out _))
                .Select(v =>
                {
                    v.Groups ??= new();
                    foreach (var g in v.Groups) g.Items ??= new();
                    return v;
                })
                .ToList();

            return parsed;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The history a channel will publish for a release: the entries it already offers (or the ones it
    /// seeds with, the first time a channel has no history of its own), newest first, the release written
    /// in its place when that version is already listed.
    /// </summary>
    public static ChannelChangelog ForRelease(
        string channel, ChangelogEntry release, ChannelChangelog? published, IEnumerable<ChangelogEntry> seed)
    {
        var kept = (published?.Versions ?? seed.ToList())
            .Where(v => !SemVersion.Parse(v.Version).Equals(SemVersion.Parse(release.Version)));

        var versions = kept.Append(release).OrderByDescending(v => SemVersion.Parse(v.Version)).ToList();
        return new ChannelChangelog { Channel = channel, Versions = versions };
    }
}
