namespace JalriTix.Core.Analysis;

/// <summary>
/// How the setup check's notice is dismissed: each finding has its own key, the game and the finding's
/// id, so dismissing one finding leaves the others showing. A dismissal is kept only while its finding
/// is still current.
/// </summary>
public static class ControlsNotice
{
	// The key a dismissal is stored under: the game and the finding's id.
	public static string Key(string game, string id) => game + ":" + id;

	// Drop the dismissed findings from each game's result. The dismissals returned are only those on a
	// current finding, so one whose finding is gone is not kept.
	public static (List<string> Keep, List<ControlsResult> Open) Apply(
		IReadOnlyList<ControlsResult> results, IEnumerable<string> dismissed)
	{
		var Current = results.SelectMany(R => R.Findings.Select(F => Key(R.Game, F.Id))).ToHashSet();
		var Dismissal = dismissed.Where(Current.Contains).Distinct().ToList();
		var Dismissing = Dismissal.ToHashSet();
		var Open = results.Select(R => R with
		{
			Findings = R.Findings.Where(F => !Dismissing.Contains(Key(R.Game, F.Id))).ToList(),
		}).ToList();
		return (Dismissal, Open);
	}
}
