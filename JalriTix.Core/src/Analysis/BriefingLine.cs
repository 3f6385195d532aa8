using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

// One line of a pre-stage briefing: its kind, what it is about, and the words to say.
public sealed record BriefingLine(string Kind, string Label, string Text);
