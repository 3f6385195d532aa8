namespace JalriTix.Core.Speech;

/// <summary>Raised when no installed voice can be given a line to say.</summary>
public sealed class SpeechUnavailableException : Exception
{
    public SpeechUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>A line to be read out at launch. Only this assembly can create one.</summary>
public sealed class LiveLaunchLine
{
    internal LiveLaunchLine(string said) => Said = said;

    public string Said { get; }
}
