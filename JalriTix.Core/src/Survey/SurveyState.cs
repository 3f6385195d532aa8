namespace JalriTix.Core.Survey;

/// <summary>The saved answers, the "not now" count, and what is still owed to the server.
///
/// The revision changes whenever what is owed changes, so that the outcome of a send is only recorded
/// against the state it was made from.</summary>
public sealed record SurveyState
{
    public SurveyAnswers Answers { get; init; } = new();
    public bool Saved { get; init; }
    public bool Send { get; init; }
    public string? InstallId { get; init; }
    public int NotNow { get; init; }
    public DateTime? NotNowUtc { get; init; }
    public SurveyPending Pending { get; init; } = SurveyPending.None;
    public int Revision { get; init; }
    public int Failures { get; init; }
}
