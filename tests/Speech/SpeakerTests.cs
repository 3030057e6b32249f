/*
 * Checks speaker identification end to end: synthesized speech in two voices goes through the ONNX
 * embedder into a SpeakerRegistry. Both lines spoken in one voice must land on the same profile,
 * and the other voice must get a second profile. A tenth of a second of silence must yield no
 * embedding at all.
 */
using Solvitro.Core.Models;
using Solvitro.Core.Speech;

namespace Solvitro.Tests.Speech;

public class SpeakerTests
{
    [Test]
    public void OneVoiceTwice_IsOneSpeaker_AnotherVoiceIsAnother()
    {
        using var embedder = new SherpaSpeakerEmbedder(SpokenAudio.ModelFiles("embedding.onnx")[0], 1, "cpu");
        var registry = new SpeakerRegistry();
        var settings = new AppSettings();
        // Duration in seconds is the sample count over the 16 kHz rate, so 48000 samples give 3.0.
        // It is passed with the default settings' similarity threshold and MinLearnSeconds.
        SpeakerProfile Assign(float[] audio) => registry.Assign(
            embedder.Compute(audio, 16000), audio.Length / 16000.0, settings.SimilarityThreshold, settings.MinLearnSeconds);

        var first = Assign(SpokenAudio.Say("en-us+m3", "the weather is nice today and we should go for a walk"));
        var again = Assign(SpokenAudio.Say("en-us+m3", "please send me the report before the meeting tomorrow"));
        var other = Assign(SpokenAudio.Say("en-us+f3", "i think the project will be finished next week"));

        Assert.That(again, Is.SameAs(first));
        Assert.That(other, Is.Not.SameAs(first));
        Assert.That(registry.Speakers, Has.Count.EqualTo(2));
        Assert.That(embedder.Compute(SpokenAudio.Silence(0.1), 16000), Is.Empty, "too little audio gives no embedding");
    }
}
