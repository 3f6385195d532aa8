namespace JalriTix.Core.Analysis;

/// <summary>
/// One line from the aggregation: this corner cost you this long, and here is what each
/// half of it looked like.
/// </summary>
public sealed record Finding(
    int ZoneIndex,
    string Code,
    double Seconds,
    string Title,
    string Detail,
    string[] OtherCodes,
    string Article,
    bool Estimated = false,
    string? Cause = null,
    string? Evidence = null)
{
    /// <summary>
    /// Row this line scores against in the baseline database. A cause is its own row;
    /// everything else keeps the measurement code it was always scored under.
    /// </summary>
    public string Row => Cause is null ? Code : CornerCauses.RowOf(Cause);
}
