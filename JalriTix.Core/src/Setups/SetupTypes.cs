namespace JalriTix.Core.Setups;

/// <summary>
/// The car and session a setup is built for: the surface, the drive type, the corner
/// values, and optionally the families the car belongs to.
/// </summary>
public sealed record SetupContext(
	string           Surface,
	string           Drive,
	IReadOnlyDictionary<string, string> Corners,
	IReadOnlyDictionary<string, string>? Families = null);

/// <summary>
/// A setup style's rules: its areas, its answer catalogue, its side effects, and
/// optionally its balance entries.
/// </summary>
public sealed record SetupRuleSet(
	IReadOnlyList<SetupArea>       Areas,
	IReadOnlyList<SetupAnswer>     Answers,
	IReadOnlyList<SetupSideEffect> SideEffects,
	IReadOnlyList<SetupBalance>?   Balance = null)
{
	/// <summary>Looks up an answer by its id, or null when the style has no such id.</summary>
	public SetupAnswer? Find(string id) => Answers.FirstOrDefault(a => a.Id == id);
}

/// <summary>
/// One change a setup calls for: the family and key to set, the tab and label it is shown
/// under, the direction and number of steps, the values it moves from and to, and the
/// reasoning behind it. Side names the wheel it is for, empty when the change is not per wheel.
/// </summary>
public sealed record SetupChange(
	string Family,
	string Key,
	string Tab,
	string Label,
	string Direction,
	int    Steps,
	string From,
	string To,
	bool   About,
	string Why,
	string Article,
	string Line,
	string Side = "");

/// <summary>
/// One answer's wording, keyed by the answer's id.
/// </summary>
public sealed record SetupAnswerText(string Id, string Text);
