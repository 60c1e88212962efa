/*
 * Declares cancellable async transcription of an audio stream in a given language, plus the
 * installed model's name.
 */
namespace MdExplorer.Features.Services.Speech;

public interface ISpeechToTextService
{
    string InstalledModelName { get; }
    Task<Transcription> TranscribeAsync(
        Stream wav16k,
        string language,
        CancellationToken ct = default
    );
}
