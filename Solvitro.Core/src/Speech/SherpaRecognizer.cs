using System.Threading.Channels;
using Solvitro.Core.Models;
using SherpaOnnx;

namespace Solvitro.Core.Speech;

/// <summary>
/// Streaming ASR via sherpa-onnx's OnlineRecognizer. Fed from the capture thread;
/// decodes on its own task. Emits interim hypotheses per result change and a
/// finalized utterance (with its audio window) at each endpoint.
/// </summary>
public sealed class SherpaRecognizer : IStreamingRecognizer
{
    /// <summary>
    /// Shared by the feature config, every AcceptWaveform call and the sample-to-time arithmetic
    /// below, so all must agree on 16 kHz.
    /// </summary>
    public const int SampleRate = 16000;

    /// <summary>Raw frame as captured, with its capture timestamp.</summary>
    private readonly record struct TimedFrame(float[] Samples, DateTimeOffset CapturedAt);

    private readonly OnlineRecognizer _recognizer;
    private readonly OnlineStream _stream;
    private readonly ISpeechDenoiser? _denoiser;
    private readonly bool _filterNonSpeech;
    private CancellationTokenSource? _cts;
    private Task? _decodeTask;

    /// <summary>
    /// Holds up to 4096 frames. When full, the oldest frame is dropped so the capture thread never
    /// blocks. Audio is lost if decoding falls behind, and TryWrite still succeeds while the
    /// channel is open.
    /// </summary>
    private readonly Channel<TimedFrame> _audio = Channel.CreateBounded<TimedFrame>(
        new BoundedChannelOptions(4096) { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
    public SherpaRecognizer(SherpaRecognizerOptions options, ISpeechDenoiser? denoiser = null)
    {
        _denoiser = denoiser;
        _filterNonSpeech = options.FilterNonSpeech;
        var config = new OnlineRecognizerConfig();
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder = options.EncoderPath;
        config.ModelConfig.Transducer.Decoder = options.DecoderPath;
        config.ModelConfig.Transducer.Joiner = options.JoinerPath;
        config.ModelConfig.Tokens = options.TokensPath;
        config.ModelConfig.NumThreads = options.NumThreads;
        config.ModelConfig.Provider = options.Provider;
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = options.DecodingMethod;
        // A zero or negative beam width falls back to 4.
        config.MaxActivePaths = options.MaxActivePaths > 0 ? options.MaxActivePaths : 4;
        config.EnableEndpoint = 1;
        config.Rule2MinTrailingSilence = (float)options.EndpointTrailingSilence;
        // Rule 1 ends an utterance after 2.4 s of trailing silence even with no decoded text. Rule
        // 3 forces an endpoint once an utterance reaches 20 s.
        config.Rule1MinTrailingSilence = 2.4f;
        config.Rule3MinUtteranceLength = 20.0f;

        _recognizer = new OnlineRecognizer(config);
        _stream = _recognizer.CreateStream();
    }

    public event EventHandler<string>? PartialTranscript;
    public event EventHandler<FinalizedUtterance>? UtteranceFinalized;
    public event EventHandler<Exception>? Failed;

    public void Start()
    {
        // Calling this again is a no-op. Because _decodeTask stays set, Start after Stop does not
        // restart decoding.
        if (_decodeTask is not null) return;
        _cts = new CancellationTokenSource();
        _decodeTask = Task.Run(() => DecodeLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // Completing the writer makes WaitToReadAsync return false so the loop breaks. Cancel also
        // ends a loop blocked in a delay or wait.
        _audio.Writer.TryComplete();
        _cts?.Cancel();
    }

    public void AcceptSamples(float[] samples, int count, DateTimeOffset capturedAt)
    {
        if (count <= 0) return;
        // Copied because the caller may reuse its buffer once this returns, while the frame is
        // decoded later on another task.
        var copy = new float[count];
        Array.Copy(samples, copy, count);
        _audio.Writer.TryWrite(new TimedFrame(copy, capturedAt));
    }

    private async Task DecodeLoopAsync(CancellationToken ct)
    {
        var utteranceAudio = new List<float>();
        var utteranceStart = default(DateTimeOffset);
        var lastPartial = string.Empty;
        // fedUntil: end (real-time) of all audio fed into the recognizer, including
        // silence fill. speechEnd: end of the last captured audio, used as the
        // utterance's end time. Advancing fedUntil with silence (SilenceFill) lets
        // the decoder reach its trailing-silence endpoint while the speaker pauses.
        var fedUntil = default(DateTimeOffset);
        var speechEnd = default(DateTimeOffset);
        Task<bool>? pendingWait = null;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Decode freshly captured audio immediately. Only when the queue
                // is empty does the loop wait for more audio or, mid-utterance,
                // pad the real-time gap with silence.
                if (_audio.Reader.TryRead(out var item))
                {
                    var floats = item.Samples;
                    // Frame end time is capture time plus its duration. For example, 1600 samples
                    // at 16000 Hz add 0.1 s.
                    var end = item.CapturedAt + TimeSpan.FromSeconds(floats.Length / (double)SampleRate);
                    // Only the first frame after a reset stamps the utterance start.
                    if (utteranceAudio.Count == 0) utteranceStart = item.CapturedAt;
                    if (_denoiser is null)
                    {
                        _stream.AcceptWaveform(SampleRate, floats);
                    }
                    else
                    {
                        var cleaned = _denoiser.Process(floats);
                        // The denoiser can return no samples for a frame, and nothing is fed then.
                        if (cleaned.Length > 0) _stream.AcceptWaveform(SampleRate, cleaned);
                    }
                    // The utterance window keeps the raw frames even when the denoised copy is
                    // what gets decoded.
                    utteranceAudio.AddRange(floats);               // un-denoised original, kept for per-speaker verification
                    fedUntil = end;
                    speechEnd = end;
                    HandleResult();
                    continue;
                }

                // Re-arm the pending-read wait only once it has actually
                // completed, so a poll that times out reuses the same
                // WaitToReadAsync task instead of registering a new one.
                pendingWait ??= _audio.Reader.WaitToReadAsync(ct).AsTask();
                if (utteranceAudio.Count > 0)
                {
                    // wait briefly for more audio; if none arrives, fill the
                    // real-time gap with silence (capped by SilenceFill.MaxChunk)
                    // so the decoder hits its trailing-silence endpoint in wall time.
                    var finished = await Task.WhenAny(pendingWait, Task.Delay(SilenceFill.IdleAfter, ct)).ConfigureAwait(false);
                    if (finished != pendingWait)
                    {
                        var gapSamples = SilenceFill.SamplesToFeed(fedUntil, DateTimeOffset.Now, utteranceOpen: true, SampleRate);
                        // Nothing is fed until the gap exceeds the margin. The same pendingWait is
                        // reused on the next pass.
                        if (gapSamples <= 0) continue;
                        _stream.AcceptWaveform(SampleRate, new float[gapSamples]);
                        // The fill advances fedUntil but never speechEnd. For example, 4000
                        // samples move it 0.25 s.
                        fedUntil += TimeSpan.FromSeconds(gapSamples / (double)SampleRate);
                        HandleResult();
                        continue;
                    }
                }

                // Reached when the queue is empty and no utterance is open, or when audio arrived
                // during the idle wait.
                bool ok = await pendingWait.ConfigureAwait(false);
                pendingWait = null;
                if (!ok) break; // channel completed
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Completing the writer makes later AcceptSamples calls drop their frames instead of
            // queueing them unread.
            _audio.Writer.TryComplete();
            Failed?.Invoke(this, ex);
        }

        void HandleResult()
        {
            // Every ready chunk is drained before reading the result, so the hypothesis covers all
            // audio fed so far.
            while (_recognizer.IsReady(_stream))
                _recognizer.Decode(_stream);

            var text = _recognizer.GetResult(_stream).Text;
            if (text != lastPartial)
            {
                lastPartial = text;
                // A lone filler ("uhh") or a non-speech phantom mid-decode should
                // not flicker as a transient speaker block, then vanish on
                // endpoint. Send an empty string to clear the UI bubble instead.
                var isPhantom = _filterNonSpeech
                    && !string.IsNullOrWhiteSpace(text)
                    && (NonSpeechFilter.IsTrivialFiller(text) || NonSpeechFilter.IsLikelyNonSpeech(text, System.Runtime.InteropServices.CollectionsMarshal.AsSpan(utteranceAudio)));
                PartialTranscript?.Invoke(this, isPhantom ? string.Empty : text);
            }

            if (!_recognizer.IsEndpoint(_stream)) return;

            var finalText = _recognizer.GetResult(_stream).Text;
            // End of the last captured audio, not of any silence fill.
            var utteranceEnd = speechEnd;
            // An endpoint with blank text, or with no captured audio, emits nothing but still
            // resets below.
            if (!string.IsNullOrWhiteSpace(finalText) && utteranceAudio.Count > 0)
            {
                // Drop shape-based non-speech phantoms at the
                // emission layer. Reset() below runs regardless so the
                // recognizer doesn't hold stale state.
                if (!_filterNonSpeech || !NonSpeechFilter.IsLikelyNonSpeech(finalText, System.Runtime.InteropServices.CollectionsMarshal.AsSpan(utteranceAudio)))
                {
                var utterance = new FinalizedUtterance(
                    finalText.Trim(),
                    utteranceStart == default ? utteranceEnd : utteranceStart,
                    utteranceEnd,
                    // copy — the list is cleared/reused for the next utterance below.
                    [.. utteranceAudio],
                    SampleRate);
                UtteranceFinalized?.Invoke(this, utterance);
                }
            }
            // These resets run on every endpoint so the next utterance starts with empty
            // recognizer, denoiser and buffer state.
            _recognizer.Reset(_stream);
            _denoiser?.Reset();
            utteranceAudio.Clear();
            lastPartial = string.Empty;
            utteranceStart = default;
            // Always clears the interim bubble, even when the utterance was filtered out.
            PartialTranscript?.Invoke(this, string.Empty);
        }
    }

    public void Dispose()
    {
        Stop();
        bool finished;
        // Waits up to 5 s for the loop to exit. A faulted or cancelled task means it is no longer
        // running, so this counts as finished.
        try { finished = _decodeTask is null || _decodeTask.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { finished = true; }
        // Native handles are only released once the decode loop no longer uses them.
        if (finished)
        {
            _stream.Dispose();
            _recognizer.Dispose();
            _denoiser?.Dispose();
        }
        _cts?.Dispose();
    }
}
