using System.Linq;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;
using JalriTix.Core.Speech;

namespace JalriTix.Win;

/// <summary>
/// Speaks the callout through the Windows speech voices.
///
/// The callout is synthesised to a stream and played through a MediaPlayer that
/// takes no media commands.
/// </summary>
public sealed class WindowsSpeech : ISpeechOutput
{
    /// <summary>A voice in the list the Windows screen offers.</summary>
    /// <param name="Id">What the synthesiser answers to: speech selects by this alone.</param>
    /// <param name="Name">What the person reads in the list.</param>
    /// <param name="Language">A tag such as "en-AU".</param>
    /// <param name="Gender">Whether the voice calls itself male or female.</param>
    public sealed record Voice(string Id, string Name, string Language, string Gender);

    public const string NoVoices = "No Windows voice is installed. Add one in Windows Settings, under Time & language, Speech, then come back here.";

    /// <summary>
    /// Every voice Windows has installed, ordered by language and then name.
    /// Empty rather than a fault when the list cannot be read.
    /// </summary>
    public static IReadOnlyList<Voice> Voices()
    {
        try
        {
            return SpeechSynthesizer.AllVoices
                .Select(v => new Voice(v.Id, v.DisplayName, v.Language, v.Gender.ToString()))
                .OrderBy(v => v.Language, StringComparer.OrdinalIgnoreCase)
                .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>The voice a new install speaks with, or null when none is installed.</summary>
    public static string? DefaultVoiceId
    {
        get
        {
            try { return SpeechSynthesizer.DefaultVoice?.Id; }
            catch (Exception) { return null; }
        }
    }

    public async Task SpeakAsync(IReadOnlyList<string> pieces, SpeechOptions options, CancellationToken cancel)
    {
        VoiceInformation voice;
        try
        {
            voice = SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Id == options.VoiceId)
                ?? SpeechSynthesizer.DefaultVoice!;
        }
        catch (Exception e)
        {
            throw new SpeechUnavailableException("Windows speech is not available on this PC.", e);
        }
        if (voice == null)
            throw new SpeechUnavailableException(NoVoices, null);

        SpeechSynthesisStream stream;
        using (var synth = new SpeechSynthesizer())
        {
            try
            {
                synth.Voice = voice;
                synth.Options.SpeakingRate = Math.Clamp(options.Rate, 0.5, 3.0);
                synth.Options.AudioVolume = Math.Clamp(options.Volume, 0.0, 1.0);
                stream = await synth.SynthesizeSsmlToStreamAsync(Ssml(pieces, voice.Language)).AsTask(cancel);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SpeechUnavailableException("Windows could not make the speech: " + e.Message, e);
            }
        }

        using (stream)
        using (var player = new MediaPlayer())
        {
            player.AutoPlay = false;
            player.AudioCategory = MediaPlayerAudioCategory.Speech;
            // This player takes no media keys.
            player.CommandManager.IsEnabled = false;

            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            player.MediaEnded += (_, _) => done.TrySetResult();
            player.MediaFailed += (_, e) => done.TrySetException(new SpeechUnavailableException(
                "The speech could not be played" + (string.IsNullOrWhiteSpace(e.ErrorMessage) ? "." : ": " + e.ErrorMessage), null));

            using var source = Windows.Media.Core.MediaSource.CreateFromStream(stream, stream.ContentType);
            player.Source = source;
            using (cancel.Register(() => done.TrySetCanceled(cancel)))
            {
                player.Play();
                try { await done.Task; }
                finally { player.Pause(); player.Source = null; }
            }
        }
    }

    /// <summary>
    /// One SSML document for the callout, with a pause between its pieces.
    /// </summary>
    private static string Ssml(IReadOnlyList<string> pieces, string language)
    {
        var body = string.Join("<break time='600ms'/>", pieces.Select(System.Security.SecurityElement.Escape));
        return "<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='" +
            System.Security.SecurityElement.Escape(language) + "'>" + body + "</speak>";
    }
}
