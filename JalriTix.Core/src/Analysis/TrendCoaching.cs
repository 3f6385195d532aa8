/*
 * Holds coaching output as lists of parts and flattens them into plain text.
 */
namespace JalriTix.Core.Analysis;

public sealed record TrendCoaching(
    IReadOnlyList<IReadOnlyList<CoachPart>> Paragraphs,
    IReadOnlyList<CoachPart> NextRun,
    IReadOnlyList<CoachPoint> Points)
{
    /// <summary>
    /// Each paragraph becomes one line, the next-run parts with their prefix always form the last
    /// line, and Points is not included.
    /// </summary>
    public string Text => string.Join("\n", Paragraphs
        .Append(NextRun.Prepend(new CoachPart("Next run: ")).ToList())
        .Select(p => string.Concat(p.Select(x => x.Text))));
}
