using System.Text.Json.Serialization;

namespace JalriTix.Core.Setups;

public sealed record SetupAdvice(
	IReadOnlyList<string> Answers,
	IReadOnlyDictionary<string, string> Corners,
	string State,
	SetupChange Change,
	SetupChange Backup,
	IReadOnlyList<SetupAnswerText> Helps,
	IReadOnlyList<SetupAnswerText> Worse,
	IReadOnlyList<SetupAnswerText> Later,
	IReadOnlyList<SetupAnswerText> Opposite,
	bool SetupRecorded,
	IReadOnlyList<string> DrivingArticles,
	string? Mirror = null,
	string? Measured = null);

/// <summary>
/// One reply as it is kept on disk, with the time it was picked.
/// </summary>
public sealed class SetupHelpRecord
{
	public string Symptom { get; set; } = "";
	// Every answer, in order. A single symptom string was enough when
	// a reply was one question with one answer.
	public List<string> Answers { get; set; } = new();
	public Dictionary<string, string> Corners { get; set; } = new();
	public DateTime PickedUtc { get; set; }
	public SetupAdvice? Advice { get; set; }

	public IReadOnlyList<string> Ticked() =>
		Answers.Count > 0 ? Answers
		: Symptom.Length > 0 ? new List<string> { Symptom }
		: new List<string>();
}
