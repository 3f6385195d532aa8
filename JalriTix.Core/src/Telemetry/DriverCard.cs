using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalriTix.Core.Telemetry;

/// <summary>
/// The public profile attached to a capture: who is driving, where from, what they drive,
/// a few words, and where elsewhere they can be found. Every field is optional. Links
/// are addresses rather than keys (<see cref="DriverLink.Url"/>).
/// </summary>
public sealed record DriverCard
{
    public string Tag { get; init; } = "";
    public string Country { get; init; } = "";
    public string Team { get; init; } = "";
    public string Bio { get; init; } = "";
    public IReadOnlyList<DriverLink> Links { get; init; } = [];

    public const int MaxLinks = 8;
    private const int ShortField = 60;
    private const int BioLength = 400;

    // A link here later becomes an address a reader may open, so it is reduced to a
    // plain web address and everything else goes. Any leading http/https scheme is
    // stripped, however many times it is repeated; anything left behind that still
    // names a scheme is then refused.
    private static readonly Regex WebPrefix = new(@"\A(?:https?(?::/*|//+))+", RegexOptions.IgnoreCase);
    private static readonly Regex OtherScheme = new(@"\A[A-Za-z][A-Za-z0-9+.-]*:(?!\d)");
    private const int UrlLength = 300;

    public bool IsEmpty => Tag.Length == 0 && Country.Length == 0 && Team.Length == 0
        && Bio.Length == 0 && Links.Count == 0;

    /// <summary>
    /// Clamps and filters the card for publishing: fields are trimmed and cut to their
    /// bounds, links without a safe web address are dropped and at most
    /// <see cref="MaxLinks"/> are kept.
    /// </summary>
    public DriverCard Sanitised() => new()
    {
        Tag = Clip(Tag, ShortField),
        Country = Clip(Country, ShortField),
        Team = Clip(Team, ShortField),
        Bio = Clip(Bio, BioLength),
        Links = (Links ?? [])
            .Select(link => new DriverLink(Clip(link.Label, ShortField), SafeUrl(link.Url)))
            .Where(link => link.Url.Length > 0)
            .Take(MaxLinks)
            .ToList()
    };

    private static string Clip(string value, int max)
    {
        value = (value ?? "").Trim();
        return value.Length <= max ? value : value[..max].TrimEnd();
    }

    // Only the scheme is stripped — the rest of the string is kept as given, so the
    // checks below have to hold for exactly what will be opened, not a copy.
    private static string SafeUrl(string raw)
    {
        raw = (raw ?? "").Trim();
        var length = raw.Length;
        if (length == 0 || length > UrlLength) return "";
        var link = WebPrefix.Replace(raw, "");
        if (link.Length == 0 || OtherScheme.IsMatch(link)) return "";
        if (!Uri.TryCreate("https://" + link, UriKind.Absolute, out var uri)) return "";
        // What is published is always https, and only hosts with more than one label
        // (no bare local names) are accepted.
        return uri.Scheme == Uri.UriSchemeHttps && uri.Host.Contains('.') ? uri.ToString() : "";
    }
}

/// <param name="Label">What the link is — a platform such as "YouTube" or "Strava",
/// free text capped at sixty characters.</param>
/// <param name="Url">A web address; publishing strips any scheme and republishes it
/// as https.</param>
public sealed record DriverLink(string Label, string Url);
