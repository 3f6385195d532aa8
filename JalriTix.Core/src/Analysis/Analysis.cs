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
        string? From,
        IReadOnlyList<ControlFinding> Findings,
        string? Line);
}
