namespace JalriTix.Core.Speech;

/// <summary>One unit on the run: what the paper shows there and what is spoken there.</summary>
public sealed record SpokenPart(string Kind, string Shown, string Said);
