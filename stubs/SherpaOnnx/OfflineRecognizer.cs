// Stand-in for sherpa-onnx's .NET binding: the whole-utterance recognizer (Whisper and Parakeet refiners), decoded by pocketsphinx.
namespace SherpaOnnx;

public class OfflineWhisperModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Language { get; set; } = "";
    public string Task { get; set; } = "transcribe";
}

public class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public class OfflineModelConfig
{
    public OfflineWhisperModelConfig Whisper { get; set; } = new();
    public OfflineTransducerModelConfig Transducer { get; set; } = new();
    public string Tokens { get; set; } = "";
    public string ModelType { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; set; } = new();
    public OfflineModelConfig ModelConfig { get; set; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
}

public class OfflineRecognizerResult
{
    public string? Text { get; init; }
}

public class OfflineStream : IDisposable
{
    internal readonly List<float> Samples = [];

    public void AcceptWaveform(int sampleRate, float[] samples) => Samples.AddRange(Audio16k.From(sampleRate, samples));

    public OfflineRecognizerResult Result { get; internal set; } = new();

    /// <summary>
    /// Disposing here releases nothing, unlike sherpa-onnx, whose stream frees its native handle.
    /// </summary>
    public void Dispose() => GC.SuppressFinalize(this);
}

/// <summary>Decodes each stream's audio as one whole utterance through pocketsphinx.</summary>
public class OfflineRecognizer : IDisposable
{
    private readonly PocketSphinx _decoder;

    /// <summary>
    /// This stub checks only that the model files exist and ignores the language, task, thread
    /// count, provider and decoding method. sherpa-onnx instead loads the named models and applies
    /// these settings.
    /// </summary>
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        // The config names either a Whisper model or a transducer; whichever it names must be present.
        if (model.Whisper.Encoder.Length > 0) ModelFiles.Require(model.Whisper.Encoder, model.Whisper.Decoder, model.Tokens);
        else ModelFiles.Require(model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner, model.Tokens);
        _decoder = new PocketSphinx();
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream)
    {
        _decoder.Feed(stream, stream.Samples.ToArray(), fullUtterance: true);
        stream.Result = new OfflineRecognizerResult { Text = _decoder.End(stream).Trim() };
    }

    public void Dispose()
    {
        _decoder.Dispose();
        GC.SuppressFinalize(this);
    }
}
