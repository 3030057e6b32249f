/*
 * Feeds SherpaRecognizer synthesized speech in 100 ms frames. It must raise growing partial
 * transcripts and exactly two finalized utterances, with ordered times and mostly correct words. A
 * missing model file must make construction throw FileNotFoundException.
 */
using System.Collections.Concurrent;
using Solvitro.Core.Models;
using Solvitro.Core.Speech;

namespace Solvitro.Tests.Speech;

public class SherpaRecognizerTests
{
    private const string First = "i think the project will be finished next week";
    private const string Second = "can you call me back when you have a moment";

    /// <summary>
    /// The four paths are passed in the order ModelFiles returns them, with one thread on cpu, 0.8
    /// s of trailing silence and modified_beam_search.
    /// </summary>
    private static SherpaRecognizerOptions Options(string[] files) =>
        new(files[0], files[1], files[2], files[3], 1, "cpu", EndpointTrailingSilence: 0.8, "modified_beam_search");

    [Test]
    public void TwoSpokenPhrases_GiveGrowingPartialsThenTwoUtterances()
    {
        using var recognizer = new SherpaRecognizer(Options(SpokenAudio.ModelFiles("encoder.onnx", "decoder.onnx", "joiner.onnx", "tokens.txt")));
        var partials = new ConcurrentQueue<string>();
        var finals = new BlockingCollection<FinalizedUtterance>();
        recognizer.PartialTranscript += (_, text) => partials.Enqueue(text);
        recognizer.UtteranceFinalized += (_, utterance) => finals.Add(utterance);
        recognizer.Start();

        // Silence alone (past the 2.4 s no-text rule) finalises nothing; each phrase ends at its trailing second of silence.
        float[] audio =
        [
            .. SpokenAudio.Silence(2.6),
            .. SpokenAudio.Say("en-us+m3", First),
            .. SpokenAudio.Silence(1),
            .. SpokenAudio.Say("en-us+m3", Second),
            .. SpokenAudio.Silence(1),
        ];
        var t0 = DateTimeOffset.Now;
        // 1600 samples is 100 ms at 16 kHz. Each frame is stamped t0 plus its offset, so utterance
        // times share t0's clock.
        for (int at = 0; at < audio.Length; at += 1600)
        {
            var frame = audio[at..Math.Min(at + 1600, audio.Length)];
            recognizer.AcceptSamples(frame, frame.Length, t0.AddSeconds(at / 16000.0));
        }

        var got = new List<FinalizedUtterance>();
        while (got.Count < 2 && finals.TryTake(out var utterance, TimeSpan.FromSeconds(30))) got.Add(utterance);
        if (finals.TryTake(out var extra, TimeSpan.FromMilliseconds(300))) got.Add(extra);

        Assert.That(got, Has.Count.EqualTo(2));
        Assert.That(partials.Count(p => p.Length > 0), Is.GreaterThan(2), "partial text grows while the phrase is spoken");
        // The 2.6 s of leading silence puts the first phrase after t0 plus 2.4 s, so nothing may
        // start before that.
        Assert.That(got[0].StartTime, Is.GreaterThanOrEqualTo(t0.AddSeconds(2.4)));
        Assert.That(got[1].StartTime, Is.GreaterThanOrEqualTo(got[0].EndTime));
        // Recognition quality is pocketsphinx's: most words of each phrase, not all, come back.
        Assert.That(got[0].Text.Split(' ').Intersect(First.Split(' ')).Count(), Is.GreaterThanOrEqualTo(4), got[0].Text);
        Assert.That(got[1].Text.Split(' ').Intersect(Second.Split(' ')).Count(), Is.GreaterThanOrEqualTo(4), got[1].Text);
    }

    [Test]
    public void MissingModelFile_FailsTheLoad()
    {
        var files = SpokenAudio.ModelFiles("encoder.onnx", "decoder.onnx", "joiner.onnx", "tokens.txt");
        File.Delete(files[2]);
        Assert.Throws<FileNotFoundException>(() => new SherpaRecognizer(Options(files)));
    }
}
