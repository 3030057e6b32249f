// Stand-in for sherpa-onnx's .NET binding: the streaming recognizer, whose words come from pocketsphinx.
namespace SherpaOnnx;

public class FeatureConfig
{
    public int SampleRate { get; set; } = 16000;
    public int FeatureDim { get; set; } = 80;
}

public class OnlineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public class OnlineModelConfig
{
    public OnlineTransducerModelConfig Transducer { get; set; } = new();
    public string Tokens { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public class OnlineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; set; } = new();
    public OnlineModelConfig ModelConfig { get; set; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
    public int MaxActivePaths { get; set; } = 4;
    public int EnableEndpoint { get; set; }
    public float Rule1MinTrailingSilence { get; set; } = 2.4f;
    public float Rule2MinTrailingSilence { get; set; } = 1.2f;
    public float Rule3MinUtteranceLength { get; set; } = 20f;
}

public class OnlineRecognizerResult
{
    public string Text { get; init; } = "";
}

/// <summary>
/// Audio waiting to be decoded, plus the state of the utterance it belongs to. Recognizers and the speaker
/// embedding extractor each read the parts they need.
/// </summary>
public class OnlineStream : IDisposable
{
    /// <summary>One decode step: 100 ms of 16 kHz audio.</summary>
    internal const int Chunk = 1600;
    internal readonly List<float> Samples = [];
    internal int Decoded;
    internal bool Finished;
    // Recognizer state for the current utterance.
    internal string Text = "";
    internal bool Closed;
    internal int UtteranceSamples;
    internal int TrailingSilenceSamples;
    internal double NoiseFloor = 0.01;

    public void AcceptWaveform(int sampleRate, float[] samples) => Samples.AddRange(Audio16k.From(sampleRate, samples));

    public void InputFinished() => Finished = true;

    internal int Pending => Samples.Count - Decoded;

    public void Dispose() => GC.SuppressFinalize(this);
}

/// <summary>
/// Streaming recognition through pocketsphinx. Endpoints follow the config's rules, measured on the energy of the
/// audio decoded so far in the current utterance.
/// </summary>
public class OnlineRecognizer : IDisposable
{
    /// <summary>A 10 ms frame counts as silence when its RMS stays under this, or under 3× the running noise floor.</summary>
    private const double SilenceRms = 0.01;
    private const int Frame = 160;

    private readonly OnlineRecognizerConfig _config;
    private readonly PocketSphinx _decoder;

    public OnlineRecognizer(OnlineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        ModelFiles.Require(model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner, model.Tokens);
        _config = config;
        _decoder = new PocketSphinx();
    }

    public OnlineStream CreateStream() => new();

    public bool IsReady(OnlineStream stream) => stream.Pending >= OnlineStream.Chunk || (stream.Finished && stream.Pending > 0);

    public void Decode(OnlineStream stream)
    {
        int count = Math.Min(stream.Pending, OnlineStream.Chunk);
        if (count == 0) return;
        var chunk = stream.Samples.GetRange(stream.Decoded, count).ToArray();
        stream.Decoded += count;
        stream.Text = _decoder.Feed(stream, chunk).Trim();
        stream.UtteranceSamples += count;
        for (int start = 0; start < count; start += Frame)
        {
            int n = Math.Min(Frame, count - start);
            double sum = 0;
            for (int i = start; i < start + n; i++) sum += chunk[i] * chunk[i];
            double rms = Math.Sqrt(sum / n);
            // The floor follows quiet frames down at once and loud ones up slowly.
            stream.NoiseFloor = rms < stream.NoiseFloor ? rms : stream.NoiseFloor + (rms - stream.NoiseFloor) * 0.001;
            bool silent = rms < SilenceRms || rms < 3 * stream.NoiseFloor;
            stream.TrailingSilenceSamples = silent ? stream.TrailingSilenceSamples + n : 0;
        }
        // Drop what every step has consumed, so a long session doesn't keep its audio.
        if (stream.Decoded >= 16 * OnlineStream.Chunk)
        {
            stream.Samples.RemoveRange(0, stream.Decoded);
            stream.Decoded = 0;
        }
    }

    public OnlineRecognizerResult GetResult(OnlineStream stream) => new() { Text = stream.Text };

    /// <summary>
    /// True once the utterance meets an endpoint rule. The utterance is then closed, and GetResult gives pocketsphinx's
    /// final hypothesis from its full passes over it instead of the running one.
    /// </summary>
    public bool IsEndpoint(OnlineStream stream)
    {
        if (_config.EnableEndpoint == 0) return false;
        if (stream.Closed) return true;
        double rate = Audio16k.Rate;
        double trailing = stream.TrailingSilenceSamples / rate;
        bool endpoint = (stream.Text.Length > 0 && trailing >= _config.Rule2MinTrailingSilence)
            || (stream.Text.Length == 0 && trailing >= _config.Rule1MinTrailingSilence)
            || stream.UtteranceSamples / rate >= _config.Rule3MinUtteranceLength;
        if (endpoint && stream.Text.Length > 0)
        {
            stream.Text = _decoder.End(stream).Trim();
            stream.Closed = true;
        }
        return endpoint;
    }

    /// <summary>Ends the current utterance; the next decoded audio starts a new one.</summary>
    public void Reset(OnlineStream stream)
    {
        _decoder.End(stream);
        stream.Closed = false;
        stream.Text = "";
        stream.UtteranceSamples = 0;
        stream.TrailingSilenceSamples = 0;
    }

    public void Dispose()
    {
        _decoder.Dispose();
        GC.SuppressFinalize(this);
    }
}
