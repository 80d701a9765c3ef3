using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace BotPane.Services;

/// <summary>
/// Reads text aloud with Windows speech synthesis. A new reading stops the one before.
/// </summary>
public static class ReadAloudService
{
    static readonly MediaPlayer Player = new();

    /// <summary>The display names of the installed voices.</summary>
    public static IReadOnlyList<string> Voices => SpeechSynthesizer.AllVoices.Select(voice => voice.DisplayName).ToList();

    /// <summary>
    /// voice is a display name (the default voice when unknown); interrupt plays the reading as
    /// communications audio, so Windows pauses or ducks other sound while it lasts.
    /// </summary>
    public static void Speak(string text, string? voice, bool interrupt)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            _ = SpeakAsync(text, voice, interrupt);
        }
    }

    static async Task SpeakAsync(string text, string? voice, bool interrupt)
    {
        try
        {
            using var synthesizer = new SpeechSynthesizer();
            if (SpeechSynthesizer.AllVoices.FirstOrDefault(item => item.DisplayName == voice) is { } chosen)
            {
                synthesizer.Voice = chosen;
            }

            var stream = await synthesizer.SynthesizeTextToStreamAsync(text);
            Player.Pause();
            Player.AudioCategory = interrupt ? MediaPlayerAudioCategory.Communications : MediaPlayerAudioCategory.Speech;
            Player.Source = MediaSource.CreateFromStream(stream, stream.ContentType);
            Player.Play();
        }
        catch (Exception)
        {
            // Reading aloud is best effort; a missing voice or audio device must not break the chat.
        }
    }
}
