using Solvitro.Core.Models;

namespace Solvitro.ViewModels;

/// <summary>
/// The slice of the app the guided tour reads and drives: voice profile, training run, practice session, the line
/// buffer, the assistant.
/// </summary>
public interface IGuidedTourHost
{
    /// <summary>Now, from the injected clock.</summary>
    DateTimeOffset Now { get; }

    bool HasVoiceProfile { get; }
    bool IsTrainingVoice { get; }
    /// <summary>Progress line while training, empty otherwise.</summary>
    string VoiceTrainingStatus { get; }
    /// <summary>
    /// Progress is read back through IsTrainingVoice and VoiceTrainingStatus rather than returned.
    /// </summary>
    void StartVoiceTraining();

    void StartPracticeSession();

    bool IsCapturing { get; }
    /// <summary>True when the active practice session's source is the device output rather than the microphone.</summary>
    bool PracticeUsesDeviceAudio { get; }
    /// <summary>
    /// After this, PracticeUsesDeviceAudio should read true so the tour can move past the PlayOther
    /// step.
    /// </summary>
    void SwitchPracticeToDeviceAudio();

    /// <summary>Every buffered line that ends at or after <paramref name="since"/>.</summary>
    IReadOnlyList<TourLine> LinesSince(DateTimeOffset since);

    /// <summary>Speak a phrase through the platform speaker.</summary>
    Task<bool> SpeakAsync(string text);

    bool HasAssistant { get; }
    /// <summary>Run the assistant over the last thing said.</summary>
    void AnswerLastQuestion();
    /// <summary>
    /// The tour polls this and AssistantAnswer, since AnswerLastQuestion returns nothing to await.
    /// </summary>
    bool IsAssistantBusy { get; }
    string AssistantAnswer { get; }
    void OpenAssistantSettings();

    /// <summary>Wind the practice session down, keeping it as a normal session only on request.</summary>
    void FinishPracticeSession(bool keep);

    /// <summary>
    /// Called once the tour reaches Done so it is not offered again.
    /// </summary>
    void MarkTourDone();
}
