namespace JalriTix.Core.Analysis;

/// <summary>A band of the stage, either a corner with its braking and exit road or a straight between
/// corners. Indices are into the resampled trace; both ends inclusive.</summary>
public sealed record Zone(int Index, string Kind, string Name, int Start, int End, Corner? Corner);
