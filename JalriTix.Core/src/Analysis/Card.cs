// Card - what a profile has learned so far, and how much it still needs before a learned fact is ready. The numbers
// stay on the cards as facts underneath, never as the sentence.
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis {
    /// <summary>How much there is to go on: the runs, and the corners, starts and samples gathered from them.</summary>
    public sealed record ProfileBasis(int Runs, int Corners = 0, int Starts = 0, int Samples = 0);

    /// <summary>One learned fact and where it stands: ready with its value, or still being learned with the count still
    /// needed and what of.</summary>
    public sealed record Learned<T>(string State, T? Value, ProfileBasis Basis, int StillNeeded, string NeededOf) where T : class {
        public bool Ready => State != "learning";
        /// <summary><c>"not enough runs yet: 3 more runs"</c> while it is still being learned, <c>null</c> once ready.
        /// The noun pluralizes on the count itself rather than shipping a plural twice over.</summary>
        public string? NotYet => Ready ? null : $"not enough runs yet: {StillNeeded} more {(StillNeeded == 1 ? Singular(NeededOf) : NeededOf)}";
        static string Singular(string what) => what switch {
            "runs" => "run", "corners" => "corner", "starts" => "start", "slip bands" => "slip band",
            "full-throttle samples" => "full-throttle sample", "braking samples" => "braking sample", _ => what,
        };
    }
}
