/*
 * Immutable records holding profile statistics: stage tallies per car and per location, recent
 * totals, per-game progress with measures comparing now against before, and counts of best
 * combinations.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace JalriTix.Core.Online;

public sealed record ProfileStatsCar(string Game, string Car, int Stages, long Meters, long Seconds);
public sealed record ProfileStatsLocation(string Game, string Location, int Stages);
public sealed record ProfileStatsRecent(int Stages, long Meters);
/// <summary>
/// Every numeric field here is nullable, so either period may lack a value.
/// </summary>
public sealed record ProfileStatsMeasure(string Id, string Verdict, double? Now, int? NowOf, double? Before, int? BeforeOf);
public sealed record ProfileStatsProgress(
    string Game, int NowRuns, int BeforeRuns,
    IReadOnlyList<ProfileStatsMeasure> Measures);
public sealed record ProfileStatsBests(int Combinations, int BeatenLast30Days);
