namespace JalriTix.Core.Speech;

/// <summary>What a system voice was asked to say a line in, read from its settings.</summary>
public sealed record SpeechOptions(string VoiceId, double Rate, double Volume);
