using System.Collections.Generic;

namespace JalriTix.Core.Setups;

/// <summary>
/// One family’s suggestion for a setup answer.
/// </summary>
/// <param name="Points">Defaults to 2.</param>
public sealed record SetupCandidate(
    string Family,
    SetupRaise Want,
    int Steps,
    string Why,
    string Article,
    IReadOnlyList<string>? Surfaces = null,
    IReadOnlyList<string>? Drives = null,
    int Points = 2,
    string? Corners = null);

/// <summary>One place in the car’s setup. <see cref="AsksCorners"/> — whether the area also asks for the corner.</summary>
public sealed record SetupArea(string Id, string Name, bool AsksCorners);
/// <param name="NoRule">When set, explains why there is no rule for the answer.</param>
/// <param name="Phase">The balance phase (turn-in / mid / drive-off) the fix sits in.</param>
/// <param name="Slides">The conditional slides the answer carries.</param>
public sealed record SetupAnswer(
    string Id,
    string Area,
    string Text,
    string DrivingArticle,
    IReadOnlyList<SetupCandidate> Candidates,
    string? NoRule = null,
    string? Phase = null,
    string? Slides = null);

/// <summary>
/// Where a family earns its way back. <see cref="Answer"/> is the answer the family should be
/// searched under.
/// </summary>
public sealed record SetupSideEffect(
    string Family,
    SetupRaise Want,
    string Answer,
    int Points,
    string Article);

/// <summary>
/// A setup family's effect along the balance axis.
/// <see cref="Phases"/> — which car phases the shift is in (turn-in / mid / drive-off).
/// </summary>
public sealed record SetupBalance(
    string Family,
    SetupRaise Want,
    string Shift,
    IReadOnlyList<string> Phases,
    string Article);
