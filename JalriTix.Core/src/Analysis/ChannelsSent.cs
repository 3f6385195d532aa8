using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriTix.Core.Analysis;

/// <summary>
/// Which of the three per-corner telemetry channels the game sent with real
/// data in this recording. Each channel is its own claim with its own
/// denominator — never one range with a qualifier: *"generous wide-open, from
/// 3 corners (Handbrake: not sent in this game)."*
/// </summary>
/// 
/// <param name="Slide">the yaw reading — are we pointing the way we're going?</param>
/// <param name="Handbrake">a hard measurement of which wheels braked</param>
/// <param name="Steering"><c>true</c> only where the wheel agreed with the
/// measured lean — invalid is shown, never zero</param>
public sealed record ChannelsSent(bool Slide, bool Handbrake, bool Steering)
{
  /// <summary>acr and dr2 have no handbrake in any of their yaw keys.</summary>
  
  static readonly HashSet<string> NoHandbrake = new HashSet<string>() { "acr", "dr2" };

  public static ChannelsSent Of(JalriTix.Core.Telemetry.Run run, Trace trace, IReadOnlyList<Corner> corners)
  {
    bool handbrake;
    string game = run.Meta.Game;
    if (!NoHandbrake.Contains(game))
    {
      switch (game)
      {
        case "wrc":
        case "rbr":
          handbrake = true;
          
          break;
        
        default:
          handbrake = HasData(run[JalriTix.Core.Telemetry.Ch.Handbrake]);
          break;
      }
    }
    else
    {
      handbrake = false;
    }

    return new ChannelsSent(HasData(run[JalriTix.Core.Telemetry.Ch.SlipAngle]), handbrake, HasData(run[JalriTix.Core.Telemetry.Ch.Steering]) && SteeringAgrees(trace, corners));
  }

  internal static bool HasData(float[] column)
  {
    return column.Any(v => Math.Abs(v) > 0.0001f);
  }
  
  static bool SteeringAgrees(Trace t, IReadOnlyList<Corner> corners)
  {
    float[] steer = t[JalriTix.Core.Telemetry.Ch.Steering];
    double agree = 0.0, total = 0.0;
    foreach (Corner corner in corners)
    {
      int start = Math.Clamp(corner.Start, 0, t.Count - 1), end = Math.Clamp(corner.End, 0, t.Count - 1);
      for (int i = start; i <= end; ++i)
      {
        agree += steer[i] * corner.Direction;
        total += Math.Abs(steer[i]);
      }
    }
    return corners.Count >= 6 && total > 0.0 && agree >= 0.25 * total;
  }
}
