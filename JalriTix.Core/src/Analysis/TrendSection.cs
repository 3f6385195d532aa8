namespace JalriTix.Core.Analysis;

/// <summary>
/// One little written block: a heading, a couple of lines where the driver
/// goes faster or slower, and the whole report read aloud. It is not a
/// table, and not a list of numbers: it is what somebody standing in the
/// bike park is saying about the run.
/// </summary>
/// <param name="Runs">How many runs the section is built from.</param>
/// <param name="NowRuns">How many of those runs fall in the current window.</param>
/// <param name="Heading">Where this lands in the whole run.</param>
/// <param name="TimeLine">The same thing, but as split times.</param>
/// <param name="TimeChange">How the time moved, e.g. “0.2s down (3.18 → 2.98)”.
/// Null when there is no time to divide.</param>
/// <param name="BetterTitle">The heading over the block of improvements.</param>
/// <param name="Better">Where the driver went quicker.</param>
/// <param name="WorseTitle">The heading over the other block.</param>
/// <param name="Worse">Where they went slower. Empty when there is not one.</param>
/// <param name="KeepsComingUp">Where the same corner has stood out in every
/// window.</param>
/// <param name="KeepsComingUpCause">Why it keeps coming up, when the cause
/// can be read.</param>
/// <param name="TroubleSpots">Where the run complains rather than times, in a
/// block of their own. Empty when there are none.</param>
/// <param name="LeftOut">Where the run cost time and the practice has to go
/// now.</param>
/// <param name="LeftOutRuns">How many runs the left-out spot is drawn from.</param>
/// <param name="NoChange">Where the runs are no different from one another,
/// said quietly rather than left out.</param>
/// <param name="FocusLine">The same thing again, told as something to do
/// tomorrow rather than something that happened.</param>
/// <param name="Spoken">The whole thing, as it is read aloud.</param>
/// <param name="RunIds">The runs this section is built from, so a cached read
/// can be discarded when the session changes under it.</param>
/// <param name="Coaching">The coaching carried by the flagged jumps. None
/// when none are flagged.</param>
/// <param name="LeftOutAttempts">The count of attempts at the left-out spot.</param>
/// <param name="Spots">The individual spots the section refers to.</param>
public sealed record TrendSection(int Runs,
                                  int NowRuns,
                                  string Heading,
                                  string TimeLine,
                                  string TimeChange,
                                  string BetterTitle,
                                  IReadOnlyList<TrendItem> Better,
                                  string WorseTitle,
                                  IReadOnlyList<TrendItem> Worse,
                                  string KeepsComingUp,
                                  string KeepsComingUpCause,
                                  IReadOnlyList<TrendItem> TroubleSpots,
                                  string LeftOut,
                                  int LeftOutRuns,
                                  string NoChange,
                                  string FocusLine,
                                  string Spoken,
                                  IReadOnlyList<string> RunIds,
                                  TrendCoaching? Coaching = null,
                                  int LeftOutAttempts = 0,
                                  IReadOnlyList<TrendSpot>? Spots = null);
