using System.Collections.Generic;

namespace JalriTix.Core.Analysis
{
  /// <summary>
  /// One corner, named.
  /// </summary>
  /// 
  /// <param name="ZoneIndex">the corner's position in the zone list</param>
  /// <param name="Metres">its distance along the line</param>
  /// <param name="LeftOut">why it counts for nothing, or <c>null</c> when judged</param>
  public sealed record CornerReading(int ZoneIndex, string Name, string Severity, int Direction, double Metres, 
    CornerFacts Facts, string Cause, string LeftOut, bool Linked, double Seconds, IReadOnlyList<string> Signs, 
    double HeldG, double? StandardG, double? UsualSlowestKmh = null, double? StandardExitKmh = null,
    string Evidence = null,
    ExitSpin Spin = null)
  {
    public bool Judged => LeftOut == null;
  }
}
