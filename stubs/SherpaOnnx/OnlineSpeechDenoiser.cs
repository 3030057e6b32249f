// Stand-in for sherpa-onnx's .NET binding: speech denoising, as a small noise gate.
namespace SherpaOnnx;

public class OfflineSpeechDenoiserGtcrnModelConfig
{
    public string Model { get; set; } = "";
}

public class OfflineSpeechDenoiserModelConfig
{
    public OfflineSpeechDenoiserGtcrnModelConfig Gtcrn { get; set; } = new();
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public class OnlineSpeechDenoiserConfig
{
    public OfflineSpeechDenoiserModelConfig Model { get; set; } = new();
}

public class DenoisedAudio : IDisposable
{
    public float[]? Samples { get; init; }
    public int SampleRate { get; init; }

    public void Dispose() => GC.SuppressFinalize(this);
}

/// <summary>
/// A noise gate: each 10 ms block whose level stays within 6 dB of a running noise-floor estimate is turned down
/// by 20 dB; louder blocks pass. The gain moves sample by sample across a block, so no clicks are added.
/// </summary>
public class OnlineSpeechDenoiser : IDisposable
{
    private const int Block = 160;
    private const float Closed = 0.1f;
    private double _floor = -1;
    private float _gain = 1;

    public OnlineSpeechDenoiser(OnlineSpeechDenoiserConfig config) => ModelFiles.Require(config.Model.Gtcrn.Model);

    public DenoisedAudio Run(float[] samples, int sampleRate)
    {
        var audio = Audio16k.From(sampleRate, samples);
        for (int start = 0; start < audio.Length; start += Block)
        {
            int n = Math.Min(Block, audio.Length - start);
            double sum = 0;
            for (int i = start; i < start + n; i++) sum += audio[i] * audio[i];
            double rms = Math.Sqrt(sum / n);
            // The floor drops to any quieter block at once and creeps up under louder ones (about 5 s to follow).
            _floor = _floor < 0 || rms < _floor ? rms : _floor + (rms - _floor) * 0.002;
            float target = rms < 2 * _floor + 1e-4 ? Closed : 1f;
            for (int i = 0; i < n; i++) audio[start + i] *= _gain + (target - _gain) * (i + 1) / n;
            _gain = target;
        }
        return new DenoisedAudio { Samples = audio, SampleRate = Audio16k.Rate };
    }

    /// <summary>Forgets the noise floor; the next audio estimates it afresh.</summary>
    public void Reset()
    {
        _floor = -1;
        _gain = 1;
    }

    public void Dispose() => GC.SuppressFinalize(this);
}
