namespace Solvitro.Core.Speech;

/// <summary>Streaming ASR configuration subset needed to construct the recognizer.</summary>
public sealed record SherpaRecognizerOptions(
    /// <summary>Transducer encoder model.</summary>
    string EncoderPath,
    /// <summary>Transducer decoder model.</summary>
    string DecoderPath,
    /// <summary>Transducer joiner model.</summary>
    string JoinerPath,
    string TokensPath,
    int NumThreads,
    string Provider,
    /// <summary>Rule-2 trailing silence — how long pause ends an utterance.</summary>
    double EndpointTrailingSilence,
    string DecodingMethod,
    /// <summary>
    /// Reject utterances matching non-speech heuristics
    /// (<see cref="NonSpeechFilter.IsLikelyNonSpeech"/>) instead of emitting them as speech.
    /// </summary>
    bool FilterNonSpeech = true,
    /// <summary>Beam width for <c>modified_beam_search</c> only (sherpa-onnx default 4).</summary>
    int MaxActivePaths = 4);
