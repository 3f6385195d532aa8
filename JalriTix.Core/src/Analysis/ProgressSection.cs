using System.Collections.Generic;

namespace JalriTix.Core.Analysis;

/// <summary>
/// A rendered block of progress lines for one range of runs, split into
/// lines that got better, got worse, stayed steady, or had too little data.
/// </summary>
/// <param name="Runs">The number of runs that make up this block.</param>
/// <param name="NowRuns">The number of runs played in the current range.</param>
/// <param name="TooFew">The note shown when there are too few runs.</param>
/// <param name="Heading">The heading shown above this block.</param>
/// <param name="Next">The position against the next checkpoint; see <see cref="ProgressNext"/>.</param>
/// <param name="Better">Lines that got better.</param>
/// <param name="Worse">Lines that got worse.</param>
/// <param name="Steady">Lines that stayed steady.</param>
/// <param name="TooLittle">Lines with too little data to judge.</param>
public sealed record ProgressSection(int Runs, int NowRuns, string TooFew, string Heading, ProgressNext Next, IReadOnlyList<ProgressLine> Better, IReadOnlyList<ProgressLine> Worse, IReadOnlyList<ProgressLine> Steady, IReadOnlyList<ProgressLine> TooLittle);
