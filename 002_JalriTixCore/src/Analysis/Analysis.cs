using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JalriTix.Core.Analysis
{
    /// <summary>Controls summary for one game, built from a number of runs.</summary>
    public sealed record ControlsResult(
        string Game,
        string GameName,
        int Runs,
        string From,
        IReadOnlyList<ControlFinding> Findings,
        string Line);

    /// <summary>One finding about how a game was steered.</summary>
    public sealed record ControlFinding(
        string Id,
        int Percent,
        string Measured,
        string Check,
        string Short);

    /// <summary>Throttle, brake and steering summary of one run.</summary>
    public sealed record RunControls(
        string RunId,
        double? ThrottleMax,
        double? ThrottleMin,
        double ThrottleAboveSeconds,
        double? BrakeMax,
        double? BrakeMin,
        int BrakePresses,
        double? SteeringRest,
        double SteeringSeconds);
}
