/*
 * Immutable record holding a profile's statistics summary, with per-car and per-location lists and
 * optional progress and personal-best sections, shaped for System.Text.Json serialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalriTix.Core.Online;

/// <summary>
/// The last two parameters default to null, and their JsonIgnore attributes leave those properties
/// out of the written JSON whenever they are null.
/// </summary>
public sealed record ProfileStatsSummary(
    int Version,
    string AppVersion,
    long GeneratedAt,
    int DifferentStages,
    long? FirstRunAt,
    long? LatestRunAt,
    ProfileStatsRecent Last30Days,
    IReadOnlyList<ProfileStatsCar> Cars,
    IReadOnlyList<ProfileStatsLocation> Locations,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ProfileStatsProgress>? Progress = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ProfileStatsBests? PersonalBests = null);
