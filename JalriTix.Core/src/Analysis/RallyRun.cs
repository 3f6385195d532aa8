using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// One run of a rally with its review and the title of its focus.
public sealed record RallyRun(RunMeta Meta, SoloReview Review, string FocusTitle);
