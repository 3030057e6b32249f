using Solvitro.Core.Models;

namespace Solvitro.Core.Speech;

public interface IStreamingRecognizer : IDisposable
{
    /// <summary>
    /// Live text that may still change before the utterance is finalized.
    /// </summary>
    event EventHandler<string>? PartialTranscript;
    /// <summary>
    /// Carries a finished utterance, after which earlier partial text is superseded.
    /// </summary>
    event EventHandler<FinalizedUtterance>? UtteranceFinalized;
    /// <summary>
    /// Reports recognizer errors as an event instead of throwing to the caller.
    /// </summary>
    event EventHandler<Exception>? Failed;

    void Start();
    void Stop();

    /// <summary>
    /// Adds more mono float PCM. <paramref name="capturedAt"/> is the wall-clock instant at which
    /// <paramref name="samples"/>[0] was captured.
    /// </summary>
    void AcceptSamples(float[] samples, int count, DateTimeOffset capturedAt);
}
