using Solvitro.Core.Llm;
using Solvitro.Core.Speech;

namespace Solvitro.Core.Models;

/// <summary>
/// Mutable, plain-data app configuration.
///
/// Everything the pipeline needs is captured here so the Core is driven entirely by Settings (never
/// hard-coded): the model folder and the individual file paths, the capture device, the speaker
/// identifier's threshold/retention, and the hardware-dependent thread/provider tunables.
///
/// The model files are the transducer (encoder, decoder, joiner, tokens) plus the
/// speaker-embedding extractor and, optionally, the Whisper refinement model. Paths are relative to
/// <see cref="ModelsRoot"/> unless absolute.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// These two values are the only refiner names the settings define. RefinerEngine below
    /// defaults to RefinerWhisper.
    /// </summary>
    public const string RefinerWhisper = "whisper";
    public const string RefinerParakeet = "parakeet";

    /// <summary>Capture-device id of the selected input; unset = OS default.</summary>
    public string? SelectedInputDeviceId { get; set; }

    /// <summary>Capture the system's audio output instead of the microphone.</summary>
    public bool UseDeviceAudio { get; set; }

    /// <summary>
    /// Software gain applied to the captured signal before ASR — the way to compensate for a mic the OS
    /// level can't fix. Default 1.0 (unity).
    /// </summary>
    public double InputGain { get; set; } = 1.0;

    /// <summary>
    /// AGC: boost quiet speech so a low or distant voice reaches the recognizer at a usable level. Off by
    /// default.
    /// </summary>
    public bool NormalizeGain { get; set; }

    /// <summary>
    /// The primary speaker's voiceprint — a mean unit-norm embedding from an enrollment. Null until
    /// enrolled. Only a centroid is stored — never raw audio.
    /// </summary>
    public float[]? MeVoiceprint { get; set; }

    /// <summary>Dimension of <see cref="MeVoiceprint"/>.</summary>
    public int MeVoiceprintDim { get; set; }

    /// <summary>
    /// Experimental: refine the live transcript with a Whisper pass at endpoints — cleaner text,
    /// proper punctuation/casing — for one Whisper inference per segment. Off by default.
    /// </summary>
    public bool UseWhisperRefinement { get; set; }

    /// <summary>
    /// GTCRN speech denoise (experimental): a causal 16 kHz mic enhancer placed before the feature
    /// extractor, for noisy environments (fan/AC/keys). Off by default.
    /// </summary>
    public bool UseSpeechDenoise { get; set; }

    /// <summary>Drop segments reclassified as non-speech (cough/laugh/noise).</summary>
    public bool FilterNonSpeech { get; set; } = true;

    /// <summary>Which LLM backend the assist pipeline routes to.</summary>
    public LlmProvider LlmProvider { get; set; }

    /// <summary>Default Anthropic model.</summary>
    public string LlmModel { get; set; } = "claude-opus-4-8";

    /// <summary>OpenAI model (sent verbatim).</summary>
    public string OpenAiModel { get; set; } = "gpt-4o";

    /// <summary>Gemini model.</summary>
    public string GeminiModel { get; set; } = "gemini-3.8-flash";

    /// <summary>Local Ollama model tag (sent verbatim).</summary>
    public string OllamaModel { get; set; } = "llama3.2";

    /// <summary>Ollama endpoint.</summary>
    public string OllamaBaseUrl { get; set; } = OllamaServer.DefaultBaseUrl;

    /// <summary>LM Studio model id (whatever is loaded/selected in LM Studio; sent verbatim).</summary>
    public string LmStudioModel { get; set; } = string.Empty;

    /// <summary>LM Studio OpenAI-compatible endpoint.</summary>
    public string LmStudioBaseUrl { get; set; } = "http://localhost:1234";

    /// <summary>Free-form model id for a custom OpenAI-compatible endpoint (sent verbatim).</summary>
    public string CustomModel { get; set; } = string.Empty;

    /// <summary>Endpoint base URL for the custom OpenAI-compatible endpoint.</summary>
    public string CustomBaseUrl { get; set; } = string.Empty;

    /// <summary>Per-turn output token cap.</summary>
    public int LlmMaxTokens { get; set; } = 2048;

    /// <summary>Low-effort thinking hint for the model.</summary>
    public bool LlmLowEffort { get; set; } = true;

    /// <summary>Active UI theme.</summary>
    public ThemeMode ThemeMode { get; set; }

    /// <summary>Collapse/expand state of the sessions list.</summary>
    public bool SessionsCollapsed { get; set; }

    /// <summary>State of the transcript section.</summary>
    public bool TranscriptCollapsed { get; set; }

    /// <summary>Last main window placement.</summary>
    public WindowPlacement MainWindowPlacement { get; set; }

    /// <summary>
    /// What the app is for — selects which assistant is loaded. Switching modes in the app seeds the
    /// shell and prompt per <c>ModeProfile.For</c>.
    /// </summary>
    public AppMode Mode { get; set; }

    /// <summary>Set once the guided tour has been shown.</summary>
    public bool GuidedTourDone { get; set; }

    /// <summary>Whether the window is pinned.</summary>
    public bool IsPinned { get; set; }

    /// <summary>How many recent transcript segments the assist request may include as backdrop context.</summary>
    public int DefaultContextCount { get; set; } = 10;

    /// <summary>
    /// Free-form conversation context composed into the prompt together with <see cref="Resume"/>,
    /// <see cref="JobDescription"/>, and <see cref="PreparedNotes"/>.
    /// </summary>
    public string ConversationContext { get; set; } = string.Empty;

    /// <summary>The candidate's résumé/CV as text.</summary>
    public string Resume { get; set; } = string.Empty;

    /// <summary>The job description as text.</summary>
    public string JobDescription { get; set; } = string.Empty;

    /// <summary>
    /// Free-form notes the candidate typed (interests, achievements, things to emphasize).
    /// </summary>
    public string PreparedNotes { get; set; } = string.Empty;

    /// <summary>Saved prompt templates, seeded with the shipped defaults.</summary>
    public List<PromptTemplate> PromptTemplates { get; set; } = [.. DefaultPrompts.All];

    /// <summary>Delete session directories that ended with no transcript and no answers (default on).</summary>
    public bool DiscardEmptySessions { get; set; } = true;

    /// <summary>Show the floating meeting pill while the main window is minimized. Default on.</summary>
    public bool FloatPillWhenMinimized { get; set; } = true;

    /// <summary>Where the floating meeting pill sits.</summary>
    public WindowPlacement PillPlacement { get; set; }

    /// <summary>
    /// Days to keep recorded session audio, then auto-pruned at startup. 0 = forever.
    /// </summary>
    public int AudioRetentionDays { get; set; } = 30;

    /// <summary>Whether recorded session audio is kept.</summary>
    public bool KeepSessionAudio { get; set; } = false;

    /// <summary>
    /// Multiplier applied to transcript, notes, answers, prompts, and context-panel text only — never
    /// to chrome. Persisted globally.
    /// </summary>
    public double ReadingTextScale { get; set; } = 1.0;

    /// <summary>Protected Anthropic API key (base64).</summary>
    public string? ProtectedApiKeyBase64 { get; set; }

    /// <summary>Protected OpenAI API key (base64).</summary>
    public string? ProtectedOpenAiKeyBase64 { get; set; }

    /// <summary>Protected Gemini API key (base64).</summary>
    public string? ProtectedGeminiKeyBase64 { get; set; }

    /// <summary>Protected key for the custom OpenAI-compatible endpoint (base64).</summary>
    public string? ProtectedCustomKeyBase64 { get; set; }

    // --- Speaker identification ---
    public double SimilarityThreshold { get; set; } = 0.65;
    /// <summary>
    /// Seconds of speech a segment needs before it may be learned from.
    /// </summary>
    public double MinLearnSeconds { get; set; } = 1.0;
    /// <summary>
    /// Extra similarity the primary speaker's voiceprint must win by, on top of
    /// SimilarityThreshold. For example, 0.65 plus 0.10 means a match needs at least 0.75.
    /// </summary>
    public double MeSimilarityMargin { get; set; } = 0.10;
    /// <summary>
    /// Segments from the same speaker that are separated by no more than this many seconds are
    /// merged.
    /// </summary>
    public double MergeGapSeconds { get; set; } = 1.5;
    /// <summary>
    /// Maximum number of speaker embeddings kept. It is a count, not seconds.
    /// </summary>
    public int EmbeddingRetention { get; set; } = 400;

    // --- Paths (relative to ModelsRoot) ---
    public string ModelsRoot { get; set; } = "models";
    /// <summary>
    /// The transducer needs all four files (encoder, decoder, joiner, tokens). A rooted path is
    /// used as is; anything else is resolved under ModelsRoot.
    /// </summary>
    public string EncoderPath { get; set; } = "asr/encoder.onnx";
    public string DecoderPath { get; set; } = "asr/decoder.onnx";
    public string JoinerPath { get; set; } = "asr/joiner.onnx";
    public string TokensPath { get; set; } = "asr/tokens.txt";
    public string SpeakerModelPath { get; set; } = "speaker/embedding.onnx";

    // --- Refinement ASR engine: RefinerWhisper or RefinerParakeet ---
    public string RefinerEngine { get; set; } = RefinerWhisper;

    // --- Whisper refinement model ---
    public string WhisperEncoderPath { get; set; } = "whisper/encoder.onnx";
    /// <summary>
    /// Whisper has no joiner, unlike the transducer and Parakeet sets.
    /// </summary>
    public string WhisperDecoderPath { get; set; } = "whisper/decoder.onnx";
    public string WhisperTokensPath { get; set; } = "whisper/tokens.txt";

    // --- Parakeet-TDT refinement model (int8) ---
    public string ParakeetEncoderPath { get; set; } = "parakeet/encoder.int8.onnx";
    /// <summary>
    /// These are used only when RefinerEngine selects Parakeet.
    /// </summary>
    public string ParakeetDecoderPath { get; set; } = "parakeet/decoder.int8.onnx";
    public string ParakeetJoinerPath { get; set; } = "parakeet/joiner.int8.onnx";
    public string ParakeetTokensPath { get; set; } = "parakeet/tokens.txt";

    // --- Punctuation/capitalization restoration ---
    /// <summary>Punctuate and capitalize the transcript (on by default).</summary>
    public bool UsePunctuation { get; set; } = true;

    /// <summary>Punctuation/capitalization model (relative to ModelsRoot or absolute).</summary>
    public string PunctuationModelPath { get; set; } = "punct/model.onnx";

    /// <summary>The model's <c>bpe.vocab</c>.</summary>
    public string PunctuationVocabPath { get; set; } = "punct/bpe.vocab";

    // --- GTCRN speech-denoise model ---
    public string DenoiseModelPath { get; set; } = "denoise/gtcrn.onnx";

    // --- Hardware-dependent tunables ---
    public int NumThreads { get; set; } = 2;
    /// <summary>
    /// This is passed to the ONNX runtime as its execution provider name. "cpu" needs no extra
    /// hardware.
    /// </summary>
    public string Provider { get; set; } = ExecutionProviderProbe.Cpu;
    /// <summary>
    /// Seconds of trailing silence that end a segment. A lower value gives shorter segments, and
    /// with them more frequent refinement and assist runs.
    /// </summary>
    public double EndpointTrailingSilence { get; set; } = 0.8;

    /// <summary>
    /// MaxActivePaths is the beam width for this method.
    /// </summary>
    public string DecodingMethod { get; set; } = TranscriptionPresets.BeamSearch;
    public int MaxActivePaths { get; set; } = 4;

    /// <summary>
    /// When true, full-precision models are preferred over quantized ones.
    /// </summary>
    public bool UseFullPrecision { get; set; } = true;

    // --- Session / UX state ---

    /// <summary>Draft answers automatically.</summary>
    public bool AutoAnswer { get; set; }

    /// <summary>Generate notes automatically from the session.</summary>
    public bool AutoNotes { get; set; } = true;
}
