/*
 * Speaks a list of text pieces with options, asynchronously, and stops when the cancellation token
 * is cancelled.
 */
namespace JalriTix.Core.Speech;

public interface ISpeechOutput
{
    Task SpeakAsync(IReadOnlyList<string> pieces, SpeechOptions options, CancellationToken cancel);
}
