/*
 * Four results of a speak request. Started is declared first, so it is the default value.
 */
namespace JalriTix.Core.Speech;

public enum SpeakResult
{
    Started,
    Stopped,
    Stage,
    NoRun,
}
