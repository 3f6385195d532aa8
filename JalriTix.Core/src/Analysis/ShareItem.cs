namespace JalriTix.Core.Analysis;

/// <summary>
/// One line of a share: its number, time, whether the time is estimated, what it is and where,
/// and its distance and position on the road.
/// </summary>
public sealed record ShareItem(
    int Number, double Seconds, bool Estimated,
    string What, string Where, double Metres, double X, double Z);
